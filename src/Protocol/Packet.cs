/*
 * Holds one protocol frame: its decoded header fields, the raw frame bytes in Data, and
 * per-request acknowledgement, retry, timeout and response-handler settings.
 */
using System;
namespace Protocol
{
    public class Packet
    {
        public byte Index = 0;
        public byte Sender = 0;
        public byte Reciever = 0;
        public byte Ctrl = 0;
        public byte Cmd = 0;
        public byte Length = 0;
        public UInt16 CheckSum = 0;
        public byte[] Data = new byte[255];

        public byte Version = 0;
        public Ack Ack = Ack.NEED_ACK;
        public PacketType Type = PacketType.REQUEST;

        public int Retry;
        public int Timeout;
        public PacketHandler Handler;
    }
}
