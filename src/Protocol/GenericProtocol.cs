/*
 * Keeps a list of pending packet listeners, each keyed by a command code and an optional packet
 * index, with calls to add one, remove matching ones or clear all.
 */
using System;
using System.Collections.Generic;

namespace Protocol
{
    public class GenericPacketEvent
    {
        public object  Sender = null;                 /* 发生者 */
        public int     Cmd = 0;                       /* 命令码 */
        public object  Index = null;                  /* 包序索引 当指定时应为正序 不指定为NULL */
        public PacketHandler Handler = null;          /* 回调 */
    }

    public class GenericPacketHandler
    {
        public List<GenericPacketEvent> Events = new List<GenericPacketEvent>(); /* 事件队列 */

        /* 添加监听事件 */
        public void Add(GenericPacketEvent handler)
        {
            Events.Add(handler);
        }

        /* 移除监听事件 */
        public void Remove(byte cmd,object index)
        {
            // A copy is iterated so entries can be removed inside the loop; every match is
            // removed, not only the first.
            foreach(var  e in Events.ToArray())
            {
                if(e.Cmd == cmd)
                {
                    // With an index, only listeners with an equal index, compared as UInt16,
                    // match; without one, only listeners with no index do. Convert.ToUInt16 turns
                    // a null Index into 0, and the null test then excludes it.
                    if(index != null)
                    {
                        UInt16 i_src = Convert.ToUInt16(index);
                        UInt16 i_dst = Convert.ToUInt16(e.Index);
                        if( e.Index != null && i_src == i_dst)
                        {
                            Events.Remove(e);
                        }
                    }
                    else if(e.Index == null)
                    {
                        Events.Remove(e);
                    }
                }
            }
        }

        /* 清除事件 */
        public void Clear()
        {
            Events.Clear();
        }
    }
}
