/*
 * Keeps a plain list of handlers keyed by command code and an optional parameter. Add appends with
 * no duplicate check, Remove drops entries by command and parameter, and Clear empties the list.
 * The list is a public field, so code that dispatches packets can read it directly.
 */
using System;
using System.Collections.Generic;

namespace Helpers.Protocol
{
    /// <summary>
    /// 解包事件响应
    /// </summary>
    public class GenericPacketEvent
    {
        /// <summary>
        /// 发送者
        /// </summary>
        public object Sender = null;

        /// <summary>
        /// 指令码 cmd
        /// </summary>
        public int Cmd = 0;

        /// <summary>
        /// 参数
        /// </summary>
        public object Params = null;//param

        /// <summary>
        /// 上传数据处理方法
        /// </summary>
        public PacketHandler Handler = null;
    }

    /// <summary>
    /// 解包事件管理
    /// </summary>
    public class GenericPacketHandler
    {
        public List<GenericPacketEvent> Events = new List<GenericPacketEvent>();

        public GenericPacketHandler()
        { }

        /// <summary>
        /// 添加解包事件
        /// </summary>
        /// <param name="handler">解包事件</param>
        public void Add(GenericPacketEvent handler)
        {
            Events.Add(handler);
        }

        /// <summary>
        /// 删除解包事件
        /// </summary>
        /// <param name="cmd">指令码</param>
        /// <param name="index">参数</param>
        public void Remove(byte cmd, object index)
        {
            // The loop runs over a snapshot, so items can be removed from Events during the loop.
            // Every matching entry is removed, not only the first.
            foreach (GenericPacketEvent item in
               Events.ToArray())
            {
                if (item.Cmd == cmd)
                {
                    if (index != null)
                    {
                        // Both values go through Convert.ToUInt16, so different numeric types
                        // compare by value. An entry whose Params is null counts as 0.
                        ushort index1 = Convert.ToUInt16(index);
                        ushort index2 = Convert.ToUInt16(item.Params);
                        if (index1 == index2)
                        {
                            Events.Remove(item);
                        }
                    }
                    else if (item.Params == null)
                    {
                        Events.Remove(item);
                    }
                }
            }
        }

        /// <summary>
        /// 清除
        /// </summary>
        public void Clear()
        {
            Events.Clear();
        }
    }
}
