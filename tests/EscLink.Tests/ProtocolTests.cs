/*
 * Checks ProtocolHelper packets by building them and unpacking them again. It also covers the
 * unpack error codes for a bad CRC, a bad header, and short or truncated buffers, and the text
 * Analyzer gives. The same round trip and errors are checked for the Protocol.Utils packet format.
 */
using Helpers.Protocol;
using Xunit;

namespace EscLink.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void CreatPacketWithAndWithoutDataUnpacksToTheSameFields()
        {
            var plain = new Packet();
            // A packet without data is 9 bytes long.
            Assert.True(ProtocolHelper.CreatPacket(Addr.Host, Addr.Link, 7, GenericCmd.Ping, NeedAck.NotAck, ref plain));
            var back = new Packet();
            Assert.Equal(0, ProtocolHelper.FastUnpack(plain.RawData.Take(plain.Length).ToArray(), 0, ref back));
            Assert.Equal((Addr.Host, Addr.Link, (byte)7, GenericCmd.Ping, (byte)9, NeedAck.NotAck),
                (back.Sender, back.Reciever, back.Index, back.Cmd, back.Length, back.Ack));

            var withData = new Packet();
            byte[] data = { 0xAA, 1, 2, 3, 0xBB };
            // Only data[1..3] is copied, so the length is 9 + 3 = 12 and the data starts at offset
            // 7; needing an answer still leaves the type as Request.
            Assert.True(ProtocolHelper.CreatPacket(Addr.Host, Addr.Device, 1, GenericCmd.SetParam, data, 1, 3, NeedAck.Ack, ref withData));
            back = new Packet();
            Assert.Equal(0, ProtocolHelper.FastUnpack(withData.RawData.Take(withData.Length).ToArray(), 0, ref back));
            Assert.Equal(12, back.Length);
            Assert.Equal(new byte[] { 1, 2, 3 }, back.RawData.Skip(7).Take(3).ToArray());
            Assert.Equal(withData.CheckSum, back.CheckSum);
            Assert.Equal(NeedAck.Ack, back.Ack);
            Assert.Equal(PacketType.Request, back.Type);
        }

        [Fact]
        public void FastUnpackReportsBadCrcHeaderAndShortBuffer()
        {
            var packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, Addr.Device, 1, GenericCmd.GetVersion, new byte[] { 5 }, 0, 1, NeedAck.Ack, ref packet);
            byte[] good = packet.RawData.Take(packet.Length).ToArray();
            var back = new Packet();

            byte[] crc = (byte[])good.Clone();
            // Byte 7 is the single data byte here, so the header still reads correctly and only
            // the CRC check fails.
            crc[7] ^= 0xFF;
            Assert.Equal((int)UnpackStatus.ErrorCrc, ProtocolHelper.FastUnpack(crc, 0, ref back));

            byte[] header = (byte[])good.Clone();
            header[0] = 0x5A;
            Assert.Equal((int)UnpackStatus.ErrorHeader, ProtocolHelper.FastUnpack(header, 0, ref back));

            // Five bytes are too few to read a packet, while one byte missing from the end is
            // reported as a length error.
            Assert.Equal((int)UnpackStatus.NotEnough, ProtocolHelper.FastUnpack(good.Take(5).ToArray(), 0, ref back));
            Assert.Equal((int)UnpackStatus.ErrorLength, ProtocolHelper.FastUnpack(good.Take(good.Length - 1).ToArray(), 0, ref back));
            // Unpacking starts at the given offset, so bytes before it are ignored.
            Assert.Equal(0, ProtocolHelper.FastUnpack(new byte[] { 0x00, 0x11 }.Concat(good).ToArray(), 2, ref back));
        }

        [Fact]
        public void AnalyzerShowsFieldsAndData()
        {
            var packet = new Packet();
            ProtocolHelper.CreatPacket(0xFF, 0x01, 3, 0x02, new byte[] { 0x0A, 0xB0 }, 0, 2, NeedAck.Ack, ref packet);
            string text = ProtocolHelper.Analyzer(packet);
            Assert.StartsWith("发送:FF 接收:01 序号:3 长度:11 指令:02 校验:", text);
            // Data bytes are printed in hex, each followed by a space; a packet without data ends
            // in 数据:null.
            Assert.EndsWith("数据:0A B0 ", text);

            ProtocolHelper.CreatPacket(0xFF, 0x01, 3, 0x02, NeedAck.Ack, ref packet);
            Assert.EndsWith("数据:null", ProtocolHelper.Analyzer(packet));
        }

        [Fact]
        public void PartTwoUtilsRoundTripAndRejectBadCrc()
        {
            var packet = new global::Protocol.Packet();
            Assert.True(global::Protocol.Utils.CreatPacket(0xFF, 0x01, 2, 0x10, new byte[] { 9, 8 }, 0, 2, global::Protocol.Ack.NO_ACK, ref packet));
            byte[] raw = packet.Data.Take(packet.Length).ToArray();
            var back = new global::Protocol.Packet();
            Assert.Equal(0, global::Protocol.Utils.UnPacket(raw, 0, ref back));
            // This format also puts data at offset 7 and has length 11 for two data bytes; with
            // NO_ACK the control byte reads 0x02.
            Assert.Equal((0xFF, 0x01, 2, 0x10, 11, 0x02), (back.Sender, back.Reciever, back.Index, back.Cmd, back.Length, back.Ctrl));
            Assert.Equal(new byte[] { 9, 8 }, back.Data.Skip(7).Take(2).ToArray());

            Assert.Equal(0, global::Protocol.Utils.UnPacket(new byte[] { 0x00, 0x11 }.Concat(raw).ToArray(), 2, ref back));
            // Unlike FastUnpack, this format gives a length error for a 4-byte buffer and for a
            // start 4 bytes before the end.
            Assert.Equal((int)UnpackStatus.ErrorLength, global::Protocol.Utils.UnPacket(raw.Take(4).ToArray(), 0, ref back));
            Assert.Equal((int)UnpackStatus.ErrorLength, global::Protocol.Utils.UnPacket(raw, raw.Length - 4, ref back));

            // Flipping a bit of the second data byte gives a CRC error.
            raw[8] ^= 1;
            Assert.Equal((int)UnpackStatus.ErrorCrc, global::Protocol.Utils.UnPacket(raw, 0, ref back));
        }
    }
}
