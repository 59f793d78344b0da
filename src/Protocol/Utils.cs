/*
 * Builds and parses the framed packets used by the protocol. A frame is a header byte, total
 * length, index, sender, receiver, control and command, then optional data. It ends in a two-byte
 * CRC stored high byte first, computed over everything before it. The nine non-data bytes are the
 * control field length. The CreatPacket overloads write a frame into Packet.Data and copy its
 * fields, UnPacket checks a frame in a buffer and fills a Packet, and Analyzer turns a filled
 * Packet into one text line.
 */
using System;
using LinkUtils;

namespace Protocol
{
    public static class Utils
    {
        /// <summary>
        /// Expected in the top two bits of the control byte; the builders leave those bits zero.
        /// </summary>
        public const UInt32 PACKET_VERSION = 0x00;
        public const UInt32 PACKET_CTRL_FIELD_LEN = 9;
        public const UInt32 DEFAULT_MAX_PACKET_LEN = 255;
        /// <summary>
        /// At most 246 data bytes: 255 minus the nine control bytes.
        /// </summary>
        public const UInt32 DEFAULT_MAX_DATA_FIELD_LEN = DEFAULT_MAX_PACKET_LEN - PACKET_CTRL_FIELD_LEN;

        public const Byte PACKET_HEADER = 0xA5;
        public const Byte HW_MAJ_LENGTH = 16;
        public const Byte SN_LENGTH = 10;

        /// <summary>
        /// 创建默认数据包
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="receiver"></param>
        /// <param name="index"></param>
        /// <param name="cmd"></param>
        /// <param name="ack"></param>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static bool CreatPacket(Byte sender, Byte receiver, Byte index, Byte cmd, Ack ack, ref Packet packet)
        {
            UInt16 crc;
            Byte ctrl = 0;

            // Length serves as the write cursor while the frame is built and is set to the frame
            // length at the end.
            packet.Length = 0;

            packet.Data[packet.Length++] = PACKET_HEADER;

            packet.Data[packet.Length++] = (byte)PACKET_CTRL_FIELD_LEN;

            packet.Data[packet.Length++] = index;

            packet.Data[packet.Length++] = sender;

            packet.Data[packet.Length++] = receiver;

            ctrl = 0;
            if (ack == Ack.NO_ACK)
            {
                // Bit 1 of the control byte marks a frame that expects no acknowledgement.
                ctrl |= 0x02;
            }
            packet.Data[packet.Length++] = ctrl;

            packet.Data[packet.Length++] = cmd;
            // With no data the frame is nine bytes, so the CRC covers the first seven and lands in
            // bytes 7 and 8.
            crc = Crc.CalcXmodemCrc(packet.Data, packet.Data[1] - 2);
            packet.Data[packet.Length++] = (Byte)((crc >> 8) & 0xFF);
            packet.Data[packet.Length++] = (Byte)(crc & 0xFF);

            packet.Index = index;
            packet.Sender = sender;
            packet.Reciever = receiver;
            packet.Type = PacketType.REQUEST;
            packet.Ack = ack;
            packet.Cmd = cmd;
            packet.CheckSum = crc;
            packet.Length = packet.Data[1];

            return true;
        }

        /// <summary>
        /// 携带数据创建数据包
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="receiver"></param>
        /// <param name="index"></param>
        /// <param name="cmd"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="ack"></param>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static bool CreatPacket(Byte sender, Byte receiver, Byte index, Byte cmd, Byte[] data, Int64 offset, Int64 length, Ack ack, ref Packet packet)
        {
            UInt16 crc;
            Byte ctrl = 0;

            packet.Length = 0;

            packet.Data[packet.Length++] = PACKET_HEADER;

            // Byte 1 is replaced by the frame length further down, once the data length is known.
            packet.Data[packet.Length++] = (byte)PACKET_VERSION;

            packet.Data[packet.Length++] = index;

            packet.Data[packet.Length++] = sender;

            packet.Data[packet.Length++] = receiver;

            ctrl = 0;
            if (ack == Ack.NO_ACK)
            {
                ctrl |= 0x02;
            }
            packet.Data[packet.Length++] = ctrl;

            packet.Data[packet.Length++] = cmd;

            // Oversized data returns false with the first seven bytes already written into
            // packet.Data.
            if(length > DEFAULT_MAX_DATA_FIELD_LEN)
            {
                return false;
            }

            if(length > 0)
            {
                // Data always starts at byte 7; offset and length choose the slice of the caller's
                // array.
                Buffer.BlockCopy(data, (int)offset, packet.Data, 7, (int)length);
            }

            // Example: 4 data bytes give a length of 13 and a CRC over bytes 0 to 10. The CRC goes
            // to bytes 11 and 12, because the cursor still stands at 7 and is shifted by length.
            packet.Data[1] = (byte)(PACKET_CTRL_FIELD_LEN + length);
            crc = Crc.CalcXmodemCrc(packet.Data, packet.Data[1] - 2);
            packet.Data[packet.Length++ + length] = (Byte)((crc >> 8) & 0xFF);
            packet.Data[packet.Length++ + length] = (Byte)(crc & 0xFF);

            packet.Index = index;
            packet.Sender = sender;
            packet.Reciever = receiver;
            packet.Type = PacketType.REQUEST;
            packet.Ack = ack;
            packet.Cmd = cmd;
            packet.CheckSum = crc;
            packet.Length = packet.Data[1];

            return true;

        }

        /// <summary>
        /// 解包数据包
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static Int32 UnPacket(Byte[] data, Int64 offset, ref Packet packet)
        {
            UInt16 crc;
            // A buffer with fewer than nine bytes from offset cannot hold even an empty frame.
            if (data.Length - offset < PACKET_CTRL_FIELD_LEN)
            {
                return (int)Helpers.Protocol.UnpackStatus.ErrorLength;
            }
            Byte header = data[offset];
            Byte pktLen = data[offset + 1];
            // The version comes from bits 6 and 7 of the control byte at offset + 5.
            Byte pktVer = (byte)((data[offset + 5] >> 6) & 0x03);

            // This check runs before the header check, so a truncated buffer reports a length
            // error even when its first byte is not a header.
            if ((offset + pktLen) > data.Length)
            {
                return (int)Helpers.Protocol.UnpackStatus.ErrorLength;
            }
            if (header == PACKET_HEADER && pktLen >= PACKET_CTRL_FIELD_LEN && pktLen <= DEFAULT_MAX_PACKET_LEN && pktVer == PACKET_VERSION)
            {
                // The stored CRC is read big-endian from the last two bytes of the frame.
                UInt16 srcCrc = (UInt16)(data[offset + pktLen - 2] << 8 | (UInt16)data[offset + pktLen - 1]);
                crc = Crc.CalcXmodemCrc(data, offset, pktLen - 2);
                if (crc == srcCrc)
                {
                    // Reading starts at the length byte; the header byte is not copied into a
                    // field.
                    Int64 index = offset + 1;
                    packet.Length = data[index++];
                    packet.Index = data[index++];
                    packet.Sender = data[index++];
                    packet.Reciever = data[index++];
                    packet.Ctrl = data[index++];
                    packet.Cmd = data[index++];
                    packet.CheckSum = crc;
                    // The whole frame, header and CRC included, is copied to packet.Data from
                    // index 0, so data bytes sit at index 7 as in the builders.
                    Buffer.BlockCopy(data, (int)offset, packet.Data, 0, (int)packet.Length);
                    // Zero means success; the other results are UnpackStatus error codes.
                    return 0;
                }
                else
                {
                    return (int)Helpers.Protocol.UnpackStatus.ErrorCrc;
                }
            }
            else
            {
                return (int)Helpers.Protocol.UnpackStatus.ErrorHeader;
            }
        }

        /// <summary>
        /// 解析数据包
        /// </summary>
        /// <param name="packet"></param>
        /// <returns></returns>
        public static String Analyzer(Packet packet)
        {
            String sentence = "SND:" + packet.Sender.ToString("X2");
            sentence += " REC:" + packet.Reciever.ToString("X2");
            sentence += " IDX:" + packet.Index.ToString();
            sentence += " LEN:" + packet.Length.ToString();
            sentence += " CMD:" + packet.Cmd.ToString("X2");
            sentence += " CRC:" + packet.CheckSum.ToString("X4");

            sentence += " DATA:" ;
            // The data length is Length minus nine. Length 12 prints Data[7] to Data[9] as hex,
            // and a nine-byte frame prints null.
            if (packet.Length - (int)PACKET_CTRL_FIELD_LEN != 0)
            {
                for (int i = 0; i < packet.Length - (int)PACKET_CTRL_FIELD_LEN; i++)
                {
                    sentence += packet.Data[7 + i].ToString("X2") + " ";
                }
            }
            else
            {
                sentence += "null";
            }

            return sentence;
        }

    }
}
