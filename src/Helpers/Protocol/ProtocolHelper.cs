/*
 * Builds and parses frames for a small serial link protocol. Each frame is the header byte 0xa5, a
 * total length byte, then index, sender, receiver, control and command bytes, an optional payload,
 * and a big-endian XMODEM CRC over everything before it. The two CreatPacket overloads fill a
 * Packet the caller owns and return false instead of throwing. FastUnpack checks one frame in a
 * received buffer and returns 0 or an UnpackStatus code. Analyzer turns a filled Packet into a log
 * line.
 */
using System;
using LinkUtils;

namespace Helpers.Protocol
{
    /// <summary>
    /// 协议处理
    /// </summary>
    public static class ProtocolHelper
    {
        /// <summary>
        /// 协议版本
        /// </summary>
        public const uint PacketVersion = 0;
        /// <summary>
        /// 控制域长度 9Byte
        /// (序列号索引1 + 长度1 + 物理层2 + 控制2 + 指令1 + CRC2)
        /// </summary>
        public const uint PacketControlFieldLength = 9;
        /// <summary>
        /// 最大UAVLink包长度 255Byte
        /// </summary>
        public const uint PacketLengthMax = 255;
        /// <summary>
        /// 最大UAVLink数据长度 (PacketLengthMax - PacketControlFieldLength) Byte
        /// </summary>
        public const uint PacketDataLengthMax = 246;
        /// <summary>
        /// 包头
        /// </summary>
        public const byte PacketHeader = 0xa5;

        /// <summary>
        /// 硬件主版本字数
        /// </summary>
        public const byte HardwareMajorLength = 16;

        /// <summary>
        /// 硬件副版本字数
        /// </summary>
        public const byte HardwareMinorLength = 16;

        /// <summary>
        /// 序列号字数
        /// </summary>
        public const byte SerialNumberLength = 10;

        /// <summary>
        /// 创建无数据包
        /// </summary>
        /// <param name="sender">源地址</param>
        /// <param name="receiver">目的地址</param>
        /// <param name="index">序列号</param>
        /// <param name="cmd">指令码</param>
        /// <param name="ack">是否应答</param>
        /// <param name="packet">协议对象</param>
        /// <returns></returns>
        public static bool CreatPacket(byte sender, byte receiver, byte index, byte cmd, NeedAck ack, ref Packet packet)
        {
            try
            {
                ushort cksum;
                byte ctrl = 0;
                // While the frame is built, Length serves as the write cursor into RawData. At the
                // end it is replaced by the real frame length.
                packet.Length = 0;

                packet.RawData[packet.Length++] = PacketHeader;
                packet.RawData[packet.Length++] = (byte)PacketControlFieldLength;
                packet.RawData[packet.Length++] = index;
                packet.RawData[packet.Length++] = sender;
                packet.RawData[packet.Length++] = receiver;
                // The version sits in the top two bits of the control byte, and bit 1 marks a
                // packet that wants no reply. Bit 0 stays clear because this is a request.
                ctrl = (byte)(PacketVersion << 6);
                if (ack == NeedAck.NotAck)
                    ctrl |= 0x02;

                packet.RawData[packet.Length++] = ctrl;
                packet.RawData[packet.Length++] = cmd;

                // The CRC covers the first 9 - 2 = 7 bytes, header through command. It is then
                // appended high byte first at positions 7 and 8.
                cksum = Crc.CalcXmodemCrc(packet.RawData, packet.RawData[1] - 2);

                packet.RawData[packet.Length++] = (byte)((cksum >> 8) & 0xff);
                packet.RawData[packet.Length++] = (byte)(cksum & 0xff);

                packet.Index = index;
                packet.Sender = sender;
                packet.Reciever = receiver;
                packet.Type = PacketType.Request;
                packet.Ack = ack;
                packet.Cmd = cmd;
                packet.CheckSum = cksum;
                packet.Length = packet.RawData[1];
            }
            catch
            {
                // Any exception, such as one from a null packet, is reported as false and not
                // passed on.
                return false;
            }
            return true;
        }

        /// <summary>
        /// 创建数据包
        /// </summary>
        /// <param name="sender">源地址</param>
        /// <param name="receiver">目的地址</param>
        /// <param name="index">序列号</param>
        /// <param name="cmd">指令码</param>
        /// <param name="data">要打包的数据</param>
        ///<param name="offset">数据从何处开始</param> 
        ///<param name="length">数据长度</param> 
        /// <param name="ack">是否应答</param>
        /// <param name="packet">协议对象</param>
        /// <returns></returns>
        public static bool CreatPacket(byte sender, byte receiver, byte index, byte cmd, byte[] data, long offset, long length, NeedAck ack, ref Packet packet)
        {
            if (offset + length > data.Length)
                return false;

            try
            {
                ushort cksum;
                byte ctrl = 0;
                packet.Length = 0;

                packet.RawData[packet.Length++] = PacketHeader;
                // The length byte is left as 0 here. It is filled in once the payload size is
                // known, before the CRC is computed.
                packet.RawData[packet.Length++] = 0;
                packet.RawData[packet.Length++] = index;
                packet.RawData[packet.Length++] = sender;
                packet.RawData[packet.Length++] = receiver;
                ctrl = (byte)(PacketVersion << 6);
                if (ack == NeedAck.NotAck)
                    ctrl |= 0x02;

                packet.RawData[packet.Length++] = ctrl;
                packet.RawData[packet.Length++] = cmd;

                // The 246-byte limit keeps 9 + length within one byte and within the 255-byte
                // RawData. This check runs after the header bytes are written, so when it returns
                // false, RawData and Length have already been partly overwritten.
                if (length > PacketDataLengthMax)
                    return false;

                if (length > 0)
                    Buffer.BlockCopy(data, (int)offset, packet.RawData, Field.Data, (int)length);

                // Example: a 4-byte payload gives a length byte of 13. The CRC then covers 11
                // bytes, and its two bytes land at positions 7+4 = 11 and 8+4 = 12.
                packet.RawData[1] = (byte)(PacketControlFieldLength + length);
                cksum = Crc.CalcXmodemCrc(packet.RawData, packet.RawData[1] - 2);
                packet.RawData[packet.Length++ + length] = (byte)((cksum >> 8) & 0xff);
                packet.RawData[packet.Length++ + length] = (byte)(cksum & 0xff);

                packet.Index = index;
                packet.Sender = sender;
                packet.Reciever = receiver;
                packet.Type = PacketType.Request;
                packet.Ack = ack;
                packet.Cmd = cmd;
                packet.CheckSum = cksum;
                packet.Length = packet.RawData[1];
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 快速解包
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="offset">偏移量</param>
        /// <param name="packet">协议数据包对象</param>
        /// <returns></returns>
        public static int FastUnpack(byte[] data, long offset, ref Packet packet)
        {
            int header;
            int len;
            int version;

            ushort packetChecksum;

            ushort calcChecksum;

            // Fewer than 9 bytes after offset cannot hold even an empty frame, so the caller is
            // told to read more.
            if ((data.Length - offset < PacketControlFieldLength))
            {
                //数据不够一包  继续读
                return (int)UnpackStatus.NotEnough;
            }

            try
            {
                header = data[offset];
                len = data[offset + 1];
                version = (byte)(data[offset + Field.Ctrl] >> 6);

                // The frame length comes from the length byte. A frame that runs past the end of
                // data is reported as ErrorLength.
                if (offset + len > data.Length)
                {
                    //数据不足，继续读
                    return (int)UnpackStatus.ErrorLength;
                }

                //包头，长度，版本号
                if (header == PacketHeader && len <= PacketLengthMax && version == 0)
                {
                    // The stored CRC is the last two bytes of the frame, high byte first. For a
                    // 13-byte frame at offset 0, it is bytes 11 and 12, checked against the CRC of
                    // bytes 0 to 10.
                    packetChecksum = (ushort)((data[offset + len - 2] << 8) | data[offset + len - 1]);
                    calcChecksum = Crc.CalcXmodemCrc(data, offset, len - 2);
                    if (calcChecksum == packetChecksum)
                    {
                        long index = offset + 1;
                        packet.Length = data[index++];
                        packet.Index = data[index++];
                        packet.Sender = data[index++];
                        packet.Reciever = data[index++];
                        packet.Ctrl = data[index++];
                        packet.Cmd = data[index++];
                        packet.CheckSum = packetChecksum;

                        // The whole verified frame, header included, is copied to the start of
                        // RawData. Payload positions therefore match those used when building.
                        Buffer.BlockCopy(data, (int)offset, packet.RawData, 0, (int)packet.Length);
                        // Bit 0 of the control byte marks a reply, bit 1 marks a packet that wants
                        // no reply, and the top two bits give the version.
                        packet.Type = ((packet.Ctrl & 0x01) == 0x01) ? PacketType.Ack : PacketType.Request;
                        packet.Ack = ((packet.Ctrl & 0x02) == 0x02) ? NeedAck.NotAck : NeedAck.Ack;
                        packet.Version = (byte)(packet.Ctrl >> 6);
                        return 0;
                    }
                    else
                    {
                        return (int)UnpackStatus.ErrorCrc;
                    }
                }
                else
                {
                    return (int)UnpackStatus.ErrorHeader;
                }

            }
            catch
            {
                // Any exception while reading, such as an index outside data, is reported as not
                // enough data.
                return (int)UnpackStatus.NotEnough;
            }
        }

        /// <summary>
        /// Prints sender, receiver, command and checksum in hex and index and length in decimal,
        /// then lists the payload. A Length of 11 prints the two bytes from Field.Data, and a
        /// 9-byte frame prints null.
        /// </summary>
        public static string Analyzer(Packet packet)
        {
            string packetstr = "发送:" + packet.Sender.ToString("X2");
            packetstr += " 接收:" + packet.Reciever.ToString("X2");
            packetstr += " 序号:" + packet.Index.ToString();
            packetstr += " 长度:" + packet.Length.ToString();
            packetstr += " 指令:" + packet.Cmd.ToString("X2");
            packetstr += " 校验:" + packet.CheckSum.ToString("X4");
            packetstr += " 数据:";
            if (packet.Length - (int)PacketControlFieldLength != 0)
            {
                for (int i = 0; i < (packet.Length - (int)PacketControlFieldLength); i++)
                {
                    packetstr += packet.RawData[Field.Data + i].ToString("X2") + " ";
                }
            }
            else
            {
                packetstr += "null";
            }
            return packetstr;
        }
    }
}
