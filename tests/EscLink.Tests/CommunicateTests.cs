/*
 * Runs Communicate against a pseudo-terminal pair. The link opens the near end at 115200 baud, and
 * each test plays the device on the far end, reading what was sent with ReadPacket and writing
 * answers back. xUnit builds a new instance per test, so every test gets its own open link, which
 * Dispose closes. The tests cover answer matching, retries and timeouts, send priority, logging
 * and raw byte access.
 */
using System.Collections.Concurrent;
using Helpers.Protocol;
using Model.Commiunicate;
using Xunit;

namespace EscLink.Tests
{
    public class CommunicateTests : IDisposable
    {
        private readonly PtyPair pty = new PtyPair();
        private readonly Communicate link = new Communicate();

        public CommunicateTests()
        {
            Assert.True(link.Open(pty.Near, 115200));
        }

        public void Dispose()
        {
            link.Close();
            pty.Dispose();
        }

        /// <summary>
        /// Builds a host-to-device request with data bytes 1 and 0 that expects an answer; retry
        /// and timeout are set on the packet for the link to use.
        /// </summary>
        static Packet Request(byte cmd, PacketHandler handler = null, int retry = 0, int timeout = 500)
        {
            var packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, Addr.Device, 0, cmd, new byte[] { 1, 0 }, 0, 2, NeedAck.Ack, ref packet);
            packet.Handler = handler;
            packet.Retry = retry;
            packet.Timeout = timeout;
            return packet;
        }

        /// <summary>
        /// The answer bit is set in byte 5 after building, so the CRC is recomputed and written
        /// high byte first into the last two bytes; only the used length is returned.
        /// </summary>
        static byte[] Answer(byte cmd, params byte[] data)
        {
            var packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Device, Addr.Host, 0, cmd, data, 0, data.Length, NeedAck.NotAck, ref packet);
            packet.RawData[5] |= 0x01; // 应答包
            ushort crc = LinkUtils.Crc.CalcXmodemCrc(packet.RawData, packet.Length - 2);
            packet.RawData[packet.Length - 2] = (byte)(crc >> 8);
            packet.RawData[packet.Length - 1] = (byte)crc;
            return packet.RawData.Take(packet.Length).ToArray();
        }

        [Fact]
        public async Task RequestWithHandlerGetsTheAnswer()
        {
            var done = new TaskCompletionSource<(PacketEvents, Packet)>();
            Assert.True(link.SendPacket(Request(GenericCmd.GetVersion, (e, p) => done.TrySetResult((e, p)), timeout: 2000), true));

            byte[] request = pty.ReadPacket();
            Assert.Equal(GenericCmd.GetVersion, request[Field.Cmd]);
            byte[] answer = Answer(GenericCmd.GetVersion, 0x12, 0x34);
            pty.Far.Write(new byte[] { 0x00, 0xF0 }, 0, 2); // 杂散字节: 非包头, 其后一字节不是长度
            // Sending the first five bytes, pausing 50 ms and then the rest makes the link skip
            // the junk and join a packet that arrives in two pieces.
            pty.Far.Write(answer, 0, 5);
            Thread.Sleep(50);
            pty.Far.Write(answer, 5, answer.Length - 5);

            var (e, p) = await done.Task.WaitAsync(TimeSpan.FromSeconds(3));
            Assert.Equal(PacketEvents.PacketAck, e);
            // Length 11 is the 9 bytes of an empty packet plus the two answer bytes, which start
            // at offset 7.
            Assert.Equal((Addr.Device, PacketType.Ack, (byte)11), (p.Sender, p.Type, p.Length));
            Assert.Equal(new byte[] { 0x12, 0x34 }, p.RawData.Skip(7).Take(2));
        }

        [Fact]
        public async Task SilentPeerGivesNotAckAfterRetries()
        {
            var done = new TaskCompletionSource<PacketEvents>();
            link.SendPacket(Request(GenericCmd.Ping, (e, p) => done.TrySetResult(e), retry: 2, timeout: 100), true);
            // retry: 2 means three sends in all, the first plus two repeats at 100 ms each; then
            // comes PacketNotAck and no fourth send.
            for (int i = 0; i < 3; i++)
                Assert.Equal(GenericCmd.Ping, pty.ReadPacket()[Field.Cmd]);
            Assert.Equal(PacketEvents.PacketNotAck, await done.Task.WaitAsync(TimeSpan.FromSeconds(3)));
            Assert.Throws<TimeoutException>(() => pty.ReadPacket(300));
        }

        [Fact]
        public async Task AnswerFromAnotherCommandDoesNotCount()
        {
            var done = new TaskCompletionSource<PacketEvents>();
            link.SendPacket(Request(GenericCmd.Ping, (e, p) => done.TrySetResult(e), retry: 0, timeout: 400), true);
            pty.ReadPacket();
            // An answer with the wrong command is not matched, so the request still times out.
            byte[] other = Answer(GenericCmd.GetVersion);
            pty.Far.Write(other, 0, other.Length);
            Assert.Equal(PacketEvents.PacketNotAck, await done.Task.WaitAsync(TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public void SendNowGoesAheadOfQueuedPackets()
        {
            // The handler and the 1.5 s timeout keep the link waiting on 0x20, so 0x21 and 0x22
            // queue behind it; 0x23, sent with true, still goes out before them.
            link.SendPacket(Request(0x20, (e, p) => { }, timeout: 1500), true);
            Assert.Equal(0x20, pty.ReadPacket()[Field.Cmd]);
            link.SendPacket(new List<Packet> { Request(0x21), Request(0x22) }, false);
            link.SendPacket(Request(0x23), true);
            Assert.Equal(new byte[] { 0x23, 0x21, 0x22 }, Enumerable.Range(0, 3).Select(_ => pty.ReadPacket()[Field.Cmd]));
        }

        [Fact]
        public void LogCarriesBytesAndAnalysisOnlyWhenAsked()
        {
            var log = new ConcurrentQueue<string>();
            link.CommunicateLog += log.Enqueue;
            // With ShowSended and PacketAnalise off nothing is logged. With both on, one send
            // gives a hex line and an analysis line, and the length 0B in the hex matches 长度:11.
            link.SendPacket(Request(0x30), true);
            pty.ReadPacket();
            link.ShowSended = true;
            link.PacketAnalise = true;
            link.SendPacket(Request(0x31), true);
            pty.ReadPacket();
            Thread.Sleep(100);
            Assert.Equal(2, log.Count);
            Assert.Contains(log, l => l.StartsWith("发送: A5 0B 00 FF 01 00 31 01 00"));
            Assert.Contains(log, l => l.StartsWith("发送:FF 接收:01 序号:0 长度:11 指令:31"));
        }

        [Fact]
        public void PauseUnpackHandsOutRawBytes()
        {
            // Received bytes stay raw in the queue; GetReceivedQueue takes the asked count,
            // appends the bytes to the list in arrival order and returns how many it took.
            link.PauseUnpack = true;
            pty.Far.Write(new byte[] { 0x81, 0x02, 0x83 }, 0, 3);
            for (int i = 0; i < 100 && link.GetReceivedQueueCount() < 3; i++)
                Thread.Sleep(20);
            var bytes = new List<byte>();
            Assert.Equal(2, link.GetReceivedQueue(2, ref bytes));
            Assert.Equal(1, link.GetReceivedQueue(link.GetReceivedQueueCount(), ref bytes));
            Assert.Equal(new byte[] { 0x81, 0x02, 0x83 }, bytes);
        }
    }
}
