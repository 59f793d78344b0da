// Stand-in for HPSocket.Net, which NuGet does not serve here: the pack-model TCP client that the
// licence page uses, over real TCP. Pack framing: each message is a 4-byte little-endian header
// (low 22 bits the body length, high 10 bits PackHeaderFlag) followed by the body.
// Only the members this program calls.
using System;
using System.Net.Sockets;
using System.Threading;

namespace HPSocket
{
    public enum HandleResult
    {
        Ok,
        Ignore,
        Error
    }

    public enum ServiceState
    {
        Starting,
        Started,
        Stopping,
        Stopped
    }

    public enum SocketOperation
    {
        Unknown,
        Accept,
        Connect,
        Send,
        Receive,
        Close
    }

    public interface IClient
    {
        string Address { get; set; }
        ushort Port { get; set; }
    }

    public delegate HandleResult ClientPrepareConnectEventHandler(IClient sender, IntPtr socket);
    public delegate HandleResult ClientConnectEventHandler(IClient sender);
    public delegate HandleResult ClientReceiveEventHandler(IClient sender, byte[] data);
    public delegate HandleResult ClientCloseEventHandler(IClient sender, SocketOperation socketOperation, int errorCode);

    public interface ITcpPackClient : IClient, IDisposable
    {
        uint SocketBufferSize { get; set; }
        bool Async { get; set; }
        uint MaxPackSize { get; set; }
        ushort PackHeaderFlag { get; set; }
        int ConnectionTimeout { get; set; }
        ServiceState State { get; }
        string ErrorMessage { get; }
        event ClientPrepareConnectEventHandler OnPrepareConnect;
        event ClientConnectEventHandler OnConnect;
        event ClientReceiveEventHandler OnReceive;
        event ClientCloseEventHandler OnClose;
        bool Connect();
        bool Send(byte[] data, int length);
        bool Stop();
    }
}

namespace HPSocket.Tcp
{
    public class TcpPackClient : ITcpPackClient
    {
        private const int LengthBits = 22;
        private TcpClient client;
        private Thread receiveThread;

        public string Address { get; set; } = "";
        public ushort Port { get; set; }
        public uint SocketBufferSize { get; set; } = 4096;
        public bool Async { get; set; } = true;
        public uint MaxPackSize { get; set; } = 4096;
        public ushort PackHeaderFlag { get; set; }
        public int ConnectionTimeout { get; set; } = 3000;
        public ServiceState State { get; private set; } = ServiceState.Stopped;
        public string ErrorMessage { get; private set; } = "";

        public event ClientPrepareConnectEventHandler OnPrepareConnect;
        public event ClientConnectEventHandler OnConnect;
        public event ClientReceiveEventHandler OnReceive;
        public event ClientCloseEventHandler OnClose;

        public bool Connect()
        {
            if (State != ServiceState.Stopped)
            {
                ErrorMessage = "already started";
                return false;
            }
            State = ServiceState.Starting;
            var tcp = new TcpClient() { ReceiveBufferSize = (int)SocketBufferSize, SendBufferSize = (int)SocketBufferSize };
            try
            {
                if (OnPrepareConnect?.Invoke(this, tcp.Client.Handle) == HandleResult.Error)
                {
                    throw new SocketException((int)SocketError.ConnectionAborted);
                }
                // Async is never read in this stub, so Connect always blocks for up to
                // ConnectionTimeout and raises OnConnect before it returns; in HP-Socket an
                // asynchronous connect, which is the default, returns at once and raises OnConnect
                // later.
                if (!tcp.ConnectAsync(Address, Port).Wait(ConnectionTimeout))
                {
                    throw new SocketException((int)SocketError.TimedOut);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = (ex.InnerException ?? ex).Message;
                tcp.Dispose();
                State = ServiceState.Stopped;
                return false;
            }
            client = tcp;
            State = ServiceState.Started;
            OnConnect?.Invoke(this);
            receiveThread = new Thread(() => ReceiveLoop(tcp)) { IsBackground = true };
            receiveThread.Start();
            return true;
        }

        public bool Send(byte[] data, int length)
        {
            TcpClient tcp = client;
            if (State != ServiceState.Started || tcp == null || length > MaxPackSize)
            {
                ErrorMessage = "not connected or pack too large";
                return false;
            }
            uint header = ((uint)PackHeaderFlag << LengthBits) | (uint)length;
            var frame = new byte[4 + length];
            BitConverter.GetBytes(header).CopyTo(frame, 0);
            Array.Copy(data, 0, frame, 4, length);
            try
            {
                lock (tcp)
                {
                    tcp.GetStream().Write(frame, 0, frame.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                Close(tcp, SocketOperation.Send, 1);
                return false;
            }
        }

        public bool Stop()
        {
            if (State == ServiceState.Stopped)
            {
                return false;
            }
            Close(client, SocketOperation.Close, 0);
            return true;
        }

        public void Dispose()
        {
            Stop();
        }

        private void ReceiveLoop(TcpClient tcp)
        {
            NetworkStream stream = tcp.GetStream();
            var head = new byte[4];
            while (true)
            {
                try
                {
                    ReadExactly(stream, head);
                    uint header = BitConverter.ToUInt32(head, 0);
                    uint length = header & ((1u << LengthBits) - 1);
                    if ((header >> LengthBits) != PackHeaderFlag || length > MaxPackSize)
                    {
                        Close(tcp, SocketOperation.Receive, (int)SocketError.ProtocolNotSupported);
                        return;
                    }
                    var body = new byte[length];
                    ReadExactly(stream, body);
                    if (OnReceive?.Invoke(this, body) == HandleResult.Error)
                    {
                        Close(tcp, SocketOperation.Receive, 0);
                        return;
                    }
                }
                catch (Exception)
                {
                    Close(tcp, SocketOperation.Receive, (int)SocketError.ConnectionReset);
                    return;
                }
            }
        }

        private static void ReadExactly(NetworkStream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int n = stream.Read(buffer, offset, buffer.Length - offset);
                if (n == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                offset += n;
            }
        }

        private void Close(TcpClient tcp, SocketOperation operation, int errorCode)
        {
            if (tcp == null || Interlocked.CompareExchange(ref client, null, tcp) != tcp)
            {
                return;
            }
            State = ServiceState.Stopping;
            tcp.Dispose();
            State = ServiceState.Stopped;
            OnClose?.Invoke(this, operation, errorCode);
        }
    }
}
