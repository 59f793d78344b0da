/*
 * Runs a serial link where one background thread drains a send list and the port's receive event
 * feeds a reassembly buffer. A packet with a handler is written, then the thread waits for a
 * matching acknowledgement decoded on the receive side and retries on timeout; at the end it calls
 * the handler once, with the answer or with the original packet. The two sides share waitingPacket
 * and ackPacket under unpackLock and meet through ackEvent. Open must come before sending, because
 * SendPacket returns false while the port is closed. While PauseUnpack is set, received bytes skip
 * decoding and are read back through GetReceivedQueue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Helpers.Protocol;

namespace Model.Commiunicate
{
    /// <summary>
    /// Link 串口通信: 发送队列(应答/超时/重发) 与 接收解包
    /// </summary>
    public class Communicate
    {
        public delegate void CommunicateLogHandler(string log);

        /// <summary>
        /// 通信日志(发送/接收数据, 报文解析)
        /// </summary>
        public event CommunicateLogHandler CommunicateLog;

        public bool ShowSended { get; set; }
        public bool ShowReceived { get; set; }
        public bool PacketAnalise { get; set; }

        /// <summary>
        /// 暂停解包: 原始数据进入接收队列
        /// </summary>
        public bool PauseUnpack { get; set; }

        public bool IsConnected => port != null && port.IsOpen;
        public string PortName => port?.PortName ?? string.Empty;

        public int SendPacketListCount
        {
            get
            {
                lock (sendLock)
                {
                    return sendList.Count;
                }
            }
        }

        private SerialPort port;
        private Thread sendThread;
        /// <summary>
        /// Volatile, so the send thread sees Close clear it without taking a lock.
        /// </summary>
        private volatile bool running;
        private readonly object sendLock = new object();
        /// <summary>
        /// Pending outgoing packets, always accessed under sendLock; the head is written next.
        /// </summary>
        private readonly LinkedList<Packet> sendList = new LinkedList<Packet>();
        private readonly AutoResetEvent sendEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the receive path when an answer matching waitingPacket arrives; Close also sets
        /// it to cut a wait short.
        /// </summary>
        private readonly AutoResetEvent ackEvent = new AutoResetEvent(false);
        private readonly object unpackLock = new object();
        private readonly LinkUnpack unpack = new LinkUnpack();
        private readonly ConcurrentQueue<byte> receivedQueue = new ConcurrentQueue<byte>();
        /// <summary>
        /// The packet whose answer the send thread is awaiting, or null; Dispatch uses it to filter
        /// incoming acknowledgements.
        /// </summary>
        private Packet waitingPacket;
        private Packet ackPacket;

        public bool Open(string portName, int baudRate)
        {
            // Closing first stops any earlier thread and port, so reopening does not leave two
            // send threads running.
            Close();
            try
            {
                port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                port.DataReceived += Port_DataReceived;
                port.Open();
            }
            catch (Exception ex)
            {
                Log("打开端口失败:" + portName + " " + ex.Message);
                port = null;
                return false;
            }
            lock (unpackLock)
            {
                // Drops partial bytes left from an earlier session so decoding starts on a fresh
                // stream.
                unpack.Offset = 0;
            }
            running = true;
            sendThread = new Thread(SendThreadHandler) { IsBackground = true };
            sendThread.Start();
            return true;
        }

        public void Close()
        {
            running = false;
            // Both events are set so a send thread blocked in either wait wakes up and sees that
            // running is false.
            sendEvent.Set();
            ackEvent.Set();
            // Joining is skipped when the caller is the send thread itself, as when a packet
            // handler calls Close; otherwise the join gives up after one second.
            if (sendThread != null && sendThread != Thread.CurrentThread)
            {
                sendThread.Join(1000);
            }
            sendThread = null;
            if (port != null)
            {
                try
                {
                    port.DataReceived -= Port_DataReceived;
                    port.Close();
                }
                catch (Exception ex)
                {
                    Log("关闭端口失败:" + ex.Message);
                }
                port = null;
            }
        }

        public bool SendPacket(Packet packet, bool isSendNow)
        {
            return SendPacket(new List<Packet> { packet }, isSendNow);
        }

        public bool SendPacket(List<Packet> packets, bool isSendNow)
        {
            if (!IsConnected || packets == null)
            {
                return false;
            }
            lock (sendLock)
            {
                if (isSendNow)
                {
                    // Inserting from the end at the front keeps the batch in order ahead of queued
                    // items: queue [X] plus urgent [A, B] becomes [A, B, X].
                    for (int i = packets.Count - 1; i >= 0; i--)
                    {
                        sendList.AddFirst(packets[i]);
                    }
                }
                else
                {
                    foreach (Packet packet in packets)
                    {
                        sendList.AddLast(packet);
                    }
                }
            }
            sendEvent.Set();
            return true;
        }

        public void ClearSendPacketList()
        {
            lock (sendLock)
            {
                sendList.Clear();
            }
        }

        public int GetReceivedQueueCount()
        {
            return receivedQueue.Count;
        }

        public int GetReceivedQueue(int count, ref List<byte> data)
        {
            // Appends up to count bytes to data without clearing it and returns how many it took,
            // which is fewer if the queue runs dry.
            int read = 0;
            while (read < count && receivedQueue.TryDequeue(out byte b))
            {
                data.Add(b);
                read++;
            }
            return read;
        }

        private void SendThreadHandler()
        {
            while (running)
            {
                Packet packet = null;
                lock (sendLock)
                {
                    if (sendList.Count > 0)
                    {
                        packet = sendList.First.Value;
                        sendList.RemoveFirst();
                    }
                }
                if (packet == null)
                {
                    sendEvent.WaitOne(100);
                    continue;
                }
                if (packet.Handler == null)
                {
                    // Packets without a handler are written once, with no acknowledgement wait.
                    Write(packet);
                    continue;
                }

                Packet answer = null;
                lock (unpackLock)
                {
                    // Cleared before the wait is published, so a leftover answer from an earlier
                    // packet is not taken as this one's.
                    ackPacket = null;
                    waitingPacket = packet;
                }
                // Allows Retry + 1 writes, each waiting up to Timeout ms, so Retry = 2 means at
                // most three attempts; a failed write ends the attempts early.
                for (int i = 0; i <= packet.Retry && running && answer == null; i++)
                {
                    // Reset before writing so a leftover signal does not end this wait at once.
                    ackEvent.Reset();
                    if (!Write(packet))
                    {
                        break;
                    }
                    ackEvent.WaitOne(packet.Timeout);
                    lock (unpackLock)
                    {
                        answer = ackPacket;
                    }
                }
                lock (unpackLock)
                {
                    waitingPacket = null;
                }
                // On shutdown the handler of the packet in flight is not called.
                if (!running)
                {
                    break;
                }
                try
                {
                    // The handler runs outside every lock, so it may queue further packets; its
                    // exceptions are logged and the thread keeps running.
                    if (answer != null)
                    {
                        packet.Handler(PacketEvents.PacketAck, answer);
                    }
                    else
                    {
                        packet.Handler(PacketEvents.PacketNotAck, packet);
                    }
                }
                catch (Exception ex)
                {
                    Log("应答处理异常:" + ex.Message);
                }
            }
        }

        private bool Write(Packet packet)
        {
            try
            {
                port.Write(packet.RawData, 0, packet.Length);
            }
            catch (Exception ex)
            {
                Log("发送失败:" + ex.Message);
                return false;
            }
            if (ShowSended)
            {
                Log("发送: " + ToHex(packet.RawData, 0, packet.Length));
            }
            if (PacketAnalise)
            {
                Log(ProtocolHelper.Analyzer(packet));
            }
            return true;
        }

        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data;
            try
            {
                SerialPort sp = (SerialPort)sender;
                // The buffer is sized from BytesToRead and then trimmed to the count Read
                // returned.
                data = new byte[sp.BytesToRead];
                int count = sp.Read(data, 0, data.Length);
                Array.Resize(ref data, count);
            }
            catch (Exception ex)
            {
                Log("接收失败:" + ex.Message);
                return;
            }
            if (ShowReceived)
            {
                Log("接收: " + ToHex(data, 0, data.Length));
            }
            if (PauseUnpack)
            {
                // While paused, bytes skip decoding, so no acknowledgement is matched and waiting
                // senders time out.
                foreach (byte b in data)
                {
                    receivedQueue.Enqueue(b);
                }
                return;
            }
            Received(data);
        }

        private void Received(byte[] data)
        {
            lock (unpackLock)
            {
                // If the new chunk would not fit, the bytes already buffered are dropped and the
                // chunk is stored from the start.
                if (unpack.Offset + data.Length > unpack.Buf.Length)
                {
                    unpack.Offset = 0;
                }
                Buffer.BlockCopy(data, 0, unpack.Buf, unpack.Offset, data.Length);
                unpack.Offset += data.Length;

                // Takes packets off the front until the buffer is empty or more bytes are needed.
                while (unpack.Offset > 0)
                {
                    Packet packet = new Packet();
                    byte[] pending = unpack.Buf.Take(unpack.Offset).ToArray();
                    int result = ProtocolHelper.FastUnpack(pending, 0, ref packet);
                    unpack.State = (UnpackStatus)result;
                    int used;
                    // A verified packet consumes its own length; any result not caught by the wait
                    // test below, including NotEnough once the control field is buffered, drops
                    // one byte.
                    if (unpack.State == UnpackStatus.VerifyOK)
                    {
                        used = packet.Length;
                        Dispatch(packet);
                    }
                    else if ((unpack.State == UnpackStatus.ErrorLength && unpack.Buf[0] == ProtocolHelper.PacketHeader)
                        || (unpack.State == UnpackStatus.NotEnough && unpack.Offset < ProtocolHelper.PacketControlFieldLength))
                    {
                        // Waits for more data when the length is rejected but byte 0 is the
                        // header, or when fewer bytes than the control field are buffered.
                        break;
                    }
                    else
                    {
                        used = 1; // 包头或校验错误: 丢弃一个字节重新同步
                    }
                    // Moves the unused bytes to the front: with 10 bytes buffered and a 6-byte
                    // packet decoded, 4 bytes remain from offset 0.
                    Buffer.BlockCopy(unpack.Buf, used, unpack.Buf, 0, unpack.Offset - used);
                    unpack.Offset -= used;
                }
            }
        }

        private void Dispatch(Packet packet)
        {
            if (PacketAnalise)
            {
                Log(ProtocolHelper.Analyzer(packet));
            }
            // Runs inside unpackLock, taken by Received, so the waiting packet and the answer are
            // read and written under the lock the send thread uses.
            Packet waiting = waitingPacket;
            // An answer counts only if it is an Ack for the same command and comes from the
            // address the waited packet was sent to.
            if (waiting != null && packet.Type == PacketType.Ack && packet.Cmd == waiting.Cmd && packet.Sender == waiting.Reciever)
            {
                ackPacket = packet;
                ackEvent.Set();
            }
        }

        private void Log(string text)
        {
            CommunicateLog?.Invoke(text);
        }

        private static string ToHex(byte[] data, int offset, int length)
        {
            return BitConverter.ToString(data, offset, length).Replace("-", " ");
        }
    }
}
