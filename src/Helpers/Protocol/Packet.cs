using System;

namespace Helpers.Protocol
{
    /// <summary>
    /// 协议单元属性
    /// </summary>
    public class Packet
    {
        /// <summary>
        /// 需要应答
        /// </summary>
        public NeedAck Ack = NeedAck.Ack;

        /// <summary>
        /// 数据报文类型
        /// </summary>
        public PacketType Type = PacketType.Request;

        /// <summary>
        /// 序列号
        /// </summary>
        public byte Index = 0;

        /// <summary>
        /// 源地址
        /// </summary>
        public byte Sender = 0;

        /// <summary>
        /// 目的地址
        /// </summary>
        public byte Reciever = 0;

        /// <summary>
        /// 控制位
        /// </summary>
        public byte Ctrl = 0;

        /// <summary>
        /// 指令码
        /// </summary>
        public byte Cmd = 0;

        /// <summary>
        /// 数据长度
        /// </summary>
        public byte Length = 0;

        /// <summary>
        /// 校验和
        /// </summary>
        public ushort CheckSum = 0;

        /// <summary>
        /// 数据(最大255字节)
        /// </summary>
        public byte[] RawData = new byte[255];

        /// <summary>
        /// 版本
        /// </summary>
        public byte Version = 0;

        /// <summary>
        /// 重试次数
        /// </summary>
        public int Retry;

        /// <summary>
        /// 超时时间
        /// </summary>
        public int Timeout;

        /// <summary>
        /// 响应处理
        /// </summary>
        public PacketHandler Handler;
    }
}
