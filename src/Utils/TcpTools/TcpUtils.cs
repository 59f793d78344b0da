/*
 * Provides a TCP server and a TCP client for exchanging and tracing raw bytes. Both report through
 * two delegates the caller sets: a text log callback, and an event callback that receives a
 * TcpMessage. The server accepts connections asynchronously, keeps each socket in a shared list,
 * and runs one polling receive task per client, dropping a client after 10 seconds without data.
 * The client connects synchronously and starts one background task that polls the stream every 100
 * ms. Set the delegates before Start or Connect so that early events are not skipped by the
 * null-conditional invokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace Utils.TcpTools
{
    /// 用于调试TCP数据
    public class TcpUtils
    {
        #region 数据结构
        /// TCP消息传递
        public class TcpMessage
        {
            /// 通知事件
            public TcpEvent Event;
            /// 此消息相关的远端终结点信息
            public EndPoint EndPoint;
            /// 数据消息
            public List<byte> Message;
            /// 异常消息或堆栈等
            public String Exception;

            /// <summary>
            /// Starts every message as Unknow with an empty byte list, so receive code can AddRange
            /// into Message without a null check; EndPoint and Exception stay null unless set.
            /// </summary>
            public TcpMessage()
            {
                Event = TcpEvent.Unknow;
                Message = new List<byte>();
            }
        }
        #endregion

        #region TCP服务器实现

        /// TCP服务器
        public class TcpServerTool
        {
            /// <summary>
            /// Created anew on each ListenerStart; Stop and the accept callback both work on it.
            /// </summary>
            TcpListener Listener;
            /// <summary>
            /// Exposes the live list itself, so callers see clients added by the accept callback
            /// and removed by the send and receive paths, and can pick a TcpClient from it to pass
            /// to Send.
            /// </summary>
            public List<TcpClient> Clients
            {
                get
                {
                    return ClientList;
                }
            }

            List<TcpClient> ClientList = new List<TcpClient>();

            /// <summary> 异步线程退出控制</summary>
            CancellationTokenSource ReceiveTaskCts;
            /// <summary> 本地监听的IP地址和端口号 </summary>
            IPEndPoint ListenIpEndPoint;
            /// <summary>
            /// Both read ListenIpEndPoint, which Start sets only after validating the address and
            /// port, so they need Start to have been called first.
            /// </summary>
            public IPAddress ListenIp => ListenIpEndPoint.Address;
            public int ListenPort => ListenIpEndPoint.Port;

            /// <summary> 监听状态指示 </summary>
            bool IsListening;

            /// <summary> 日志输出处理函数 LogHandler(log) </summary>
            public DelegateLog LogHandler;
            /// <summary> TCP事件输出处理函数 EventHandler(TcpMessage) </summary>
            public DelegateTcpEventHandler EventHandler;

            /// <summary>
            /// Leaves the server idle; nothing is bound until Start.
            /// </summary>
            public TcpServerTool( )
            {
                IsListening = false;
                ReceiveTaskCts = new CancellationTokenSource();
                LogHandler = null;
            }

            /// 日志分发
            private void LogAppend(String log)
            {
                LogHandler?.Invoke(log);
            }

            /// 监听器启动
            private bool ListenerStart( IPEndPoint iPEndPoint)
            {
                IsListening = false;
                // A fresh token source is needed because a previous Stop left the old one
                // cancelled, which would end every new receive loop at its first check.
                ReceiveTaskCts = new CancellationTokenSource();
                try
                {
                    Listener = new TcpListener(iPEndPoint);
                    Listener.Start();
                    // Arms one asynchronous accept; DoAcceptTcpclient re-arms it after each
                    // connection, forming the accept chain.
                    Listener.BeginAcceptTcpClient(DoAcceptTcpclient, Listener);
                    IsListening = true;
                }
                catch (Exception e)
                {
                    LogAppend("启动监听失败:" + e);
                }
                // False when creating or starting the listener threw, for example when the port is
                // already bound by another socket.
                return IsListening;
            }
            /// 监听器关闭
            private void ListenerStop()
            {
                // Cancelling makes each receive loop exit at its next check; stopping the listener
                // makes the pending accept callback end with an exception that DoAcceptTcpclient
                // swallows.
                ReceiveTaskCts.Cancel();
                Listener.Stop();
                IsListening = false;
            }
            /// TCP发送数据
            private int TcpSend(TcpClient client, byte[] bytes)
            {
                int len = 0;
                // Returns 0 without logging for a null client, null data or an empty array.
                if ((client == null) || (bytes == null) || (bytes.Length == 0))
                    return 0;
                try
                {
                    NetworkStream stream = client.GetStream();
                    // If the stream is not writable, nothing is sent and 0 is returned.
                    if (stream.CanWrite)
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        len = bytes.Length;
                        LogAppend($"Send To:{client.Client.RemoteEndPoint.ToString()}");
                    }
                }
                catch (Exception e)
                {
                    // A failed write is treated as a lost client: a DisConnect event carrying the
                    // exception text is raised and the client is dropped from the list.
                    TcpMessage msg = new TcpMessage();
                    msg.Event = TcpEvent.DisConnect;
                    msg.EndPoint = client.Client.RemoteEndPoint;
                    msg.Exception = e.ToString();
                    EventHandler?.Invoke(msg);
                    ClientList.Remove(client);
                }
                return len;
            }
            /// DoAcceptTcpclient
            private void DoAcceptTcpclient(IAsyncResult State)
            {
                TcpListener listen = (TcpListener)State.AsyncState;
                TcpClient client;
                try
                {
                    // Ending the accept after Stop throws; returning here without re-arming ends
                    // the accept chain.
                    client = listen.EndAcceptTcpClient(State);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    return;
                }
                // Registered before the Connect event fires, so a handler can already find the
                // client in Clients.
                ClientList.Add(client);
                LogAppend($"客户端连接:{client.Client.RemoteEndPoint.ToString()}");
                TcpMessage msg = new TcpMessage();
                msg.Event = TcpEvent.Connect;       
                msg.EndPoint = client.Client.RemoteEndPoint;
                EventHandler?.Invoke(msg);
                // The token only keeps the task from starting if the source is already cancelled;
                // after that the loop itself checks for cancellation.
                Task.Factory.StartNew( () =>  { ReceiveHandler(client); },ReceiveTaskCts.Token);                //开启线程监听传入数据
                // Re-arming after handling this client lets the server accept the next one; this
                // is not reached when EndAcceptTcpClient threw.
                listen.BeginAcceptTcpClient(DoAcceptTcpclient, listen);
            }
            /// ReceiveHandler
            private void ReceiveHandler(Object reciveClient)
            {
                // Cast with as: anything that is not a TcpClient raises an Error event with no
                // endpoint and ends the task.
                var client = reciveClient as TcpClient;
                if (client == null)
                {
                    LogAppend("客户端连接无效");
                    TcpMessage msg = new TcpMessage();
                    msg.Event = TcpEvent.Error;
                    EventHandler?.Invoke(msg);
                    return;
                }
                // 收发数据
                NetworkStream networkstream = client.GetStream();
                byte[] recvData = new byte[1024];
                // Captured once so the endpoint can still be reported in events after the socket
                // has failed or closed.
                EndPoint remoteIpEndPoint = client.Client.RemoteEndPoint;
                bool onlinestate = true;
                // Idle timer, reset on every successful read.
                DateTime starttime = DateTime.Now;
                while (!ReceiveTaskCts.IsCancellationRequested)
                {
                    try
                    {
                        var dt = DateTime.Now - starttime;
                        // Example: a client connects at t=0 and sends data at t=4; starttime
                        // resets to 4, so if nothing more arrives it is dropped on the first pass
                        // after t=14.
                        if (onlinestate && (dt.TotalSeconds > 10))
                        {
                            onlinestate = false;
                            LogAppend($"客户端超时:" + remoteIpEndPoint.ToString());
                            TcpMessage msg = new TcpMessage();
                            msg.Event = TcpEvent.DisConnect;
                            msg.EndPoint = remoteIpEndPoint;
                            EventHandler?.Invoke(msg);
                            ClientList.Remove(client);
                            break;
                        }

                        // Available is checked first so Read runs only when bytes are waiting and
                        // does not block, letting the loop keep checking cancellation and the
                        // timeout.
                        if ((client.Available > 0) && networkstream.CanRead)
                        {
                            // Reads at most 1024 bytes per pass; a larger burst is delivered as
                            // several Message events.
                            int nRecvBytesLen = networkstream.Read(recvData, 0, recvData.Length);
                            if (nRecvBytesLen > 0)
                            {
                                onlinestate = true;
                                starttime = DateTime.Now;
                                // The UTF-8 text is only for the log; the event carries the raw
                                // bytes, copied out so the buffer can be reused on the next pass.
                                string msgstr = Encoding.UTF8.GetString(recvData, 0, nRecvBytesLen);
                                LogAppend($"From: {remoteIpEndPoint.ToString()} : {msgstr}");
                                TcpMessage msg = new TcpMessage();
                                msg.Event = TcpEvent.Message;
                                msg.EndPoint = remoteIpEndPoint;
                                msg.Message.AddRange(recvData.Take(nRecvBytesLen));
                                EventHandler?.Invoke(msg);
                            }
                            else
                            {
                                // Read returning 0 means the peer closed its side; a DisConnect
                                // event is raised and the loop ends.
                                LogAppend($"客户端关闭：" + remoteIpEndPoint.ToString());
                                TcpMessage msg = new TcpMessage();
                                msg.Event = TcpEvent.DisConnect;
                                msg.EndPoint = remoteIpEndPoint;
                                EventHandler?.Invoke(msg);
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception in the loop ends this client: an Error event with the
                        // exception text is raised and the client is removed from the list.
                        LogAppend($"客户端异常:" + remoteIpEndPoint.ToString() + "：" +e.Message.ToString());
                        TcpMessage msg = new TcpMessage();
                        msg.Event = TcpEvent.Error;
                        msg.EndPoint = remoteIpEndPoint;
                        msg.Exception = e.ToString();
                        EventHandler?.Invoke(msg);
                        ClientList.Remove(client);
                        break;
                    }
                }
                LogAppend($"监听线程已关闭");
            }

            /// <summary>
            /// 启动监听
            /// </summary>
            /// <param name="ip">监听地址，绑定本地IP地址</param>
            /// <param name="port">监听端口</param>
            /// <returns>监听状态</returns>
            public bool Start(String ip,UInt16 port)
            {
                // A second Start while listening returns false without logging.
                if (IsListening)
                    return false;
                if (!IPAddress.TryParse(ip, out IPAddress addr) || (port < 1024))
                {
                    LogAppend($"无效的IP地址或端口:{ip}:{port}");
                    return false;
                }
                ListenIpEndPoint = new IPEndPoint(addr, port);
                return ListenerStart(ListenIpEndPoint);
            }

            /// <summary>
            /// 停止监听
            /// </summary>
            public void Stop()
            {
                ListenerStop();
                LogAppend("已停止监听");
            }
            public int Send(TcpClient client , byte[] bytes)
            {
                return TcpSend(client, bytes);
            }
            /// <summary>
            /// Null or empty text sends nothing and returns 0; otherwise the text goes out as
            /// UTF-8, so the count returned is bytes, not characters.
            /// </summary>
            public int Send(TcpClient client, String message)
            {
                if (String.IsNullOrEmpty(message))
                    return 0;
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                return TcpSend(client, bytes);
            }

        }
        #endregion

        #region TCP客户端实现
        /// TCP客户端
        /// 默认接受缓冲区大小为10K
        public class TcpClientTool
        {
            /// <summary>
            /// Replaced by a new instance on every TcpConnect; the receive task, TcpSend and Close
            /// all reach the connection through this field.
            /// </summary>
            TcpClient tcpClient;

            /// <summary> 日志输出处理函数 LogHandler(log) </summary>
            public DelegateLog LogHandler;
            /// <summary> TCP事件输出处理函数 EventHandler(TcpMessage) </summary>
            public DelegateTcpEventHandler EventHandler;
            /// <summary> 客户端连接状态 </summary>
            bool IsConnected;
            /// <summary> IP地址和端口号 </summary>
            IPEndPoint EndPoint;
            /// <summary> 异步线程退出控制</summary>
            CancellationTokenSource ReceiveTaskCts;

            public TcpClientTool()
            {
                tcpClient = new TcpClient();
                // 10*1024 = 10240 bytes for the socket receive buffer.
                tcpClient.ReceiveBufferSize = 10*1024;
                ReceiveTaskCts = new CancellationTokenSource();
                IsConnected = false;
            }

            /// 日志分发
            private void LogAppend(String log)
            {
                LogHandler?.Invoke(log);
            }

            /// <summary>
            /// Combines the IsConnected flag with a live socket check, because Socket.Connected
            /// reflects only the last operation. Poll waits up to 1000 microseconds (1 ms);
            /// readable with nothing available means the peer has closed.
            /// </summary>
            public bool IsOnline()
            {
                if (IsConnected == false)        // 期望连接但已经离线
                    return false;
                // Detect if client disconnected
                if (tcpClient.Client.Poll(1000, SelectMode.SelectRead) && (tcpClient.Client.Available == 0))
                {
                    return false;                // poll可读但没有收到数据说明连接已断开
                }
                else
                {
                    return tcpClient.Client.Connected;              // poll之后收到了数据或者超时，但是仍然建立了连接
                }
            }


            /// TCP连接
            private Boolean TcpConnect(IPEndPoint ipEndPoint)
            {
                // Closes any previous connection first; if closing or reading RemoteEndPoint
                // throws, the error is only logged and the new attempt goes ahead.
                if (IsConnected || IsOnline())
                {
                    try
                    {
                        LogAppend("关闭先前连接: " + tcpClient.Client.RemoteEndPoint.ToString());
                        tcpClient.Close();
                    }
                    catch (Exception ex)
                    {
                        LogAppend("关闭先前连接失败: " + ex.ToString());
                    }
                }
                IsConnected = false;
                try
                {
                    // A closed TcpClient cannot be reused, so each attempt creates a new one;
                    // Connect blocks until the connection succeeds or throws.
                    tcpClient = new TcpClient();
                    tcpClient.Connect(ipEndPoint);
                    IsConnected = true;
                    LogAppend("启动客户端接收线程");
                    // A new token source per connection, so one cancelled by an earlier Close does
                    // not stop the new receive task.
                    ReceiveTaskCts = new CancellationTokenSource();
                    Task.Factory.StartNew(() => ReceiveHandler(tcpClient), ReceiveTaskCts.Token);
                }
                catch (Exception ex)
                {
                    LogAppend("连接失败: " + ex.ToString());
                }
                // True only when Connect returned without throwing.
                return IsConnected;
            }
            /// TCP发送报文
            private int TcpSend(byte[] msg)
            {
                int Len = 0;
                // The live check runs before every write, so each send can spend up to 1 ms in
                // Poll.
                if (IsOnline())                  
                {
                    try
                    {
                        NetworkStream stream = tcpClient.GetStream();

                        stream.Write(msg, 0, msg.Length);
                        Len = msg.Length;
                        LogAppend("Send: " + Len.ToString());
                    }
                    catch (Exception ex)
                    {
                        LogAppend("发送失败: " + ex.ToString());
                    }
                }
                else
                {
                    // The flag is still set but the socket is dead: Close clears the flag and
                    // raises DisConnect, so later sends log the not-connected message instead.
                    if (IsConnected)
                    {
                        LogAppend("发送失败，连接已断开:" + tcpClient.Client.RemoteEndPoint.ToString());
                        Close();
                    }
                    else
                    {
                        LogAppend("发送失败，未连接服务器");
                    }
                }
                return Len;
            }

            /// 接收服务器数据
            private void ReceiveHandler(Object Obj_tcpClient)
            {
                NetworkStream networkStream;
                Byte[] buffer = new Byte[2048];
                // The token is read once, so this loop follows the token source that was current
                // when the task started, even after TcpConnect replaces ReceiveTaskCts.
                CancellationToken token = ReceiveTaskCts.Token;
                LogAppend("客户端接收线程已启动");

                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Reads the tcpClient field, not the argument, on every pass.
                        networkStream = tcpClient.GetStream();

                        // Checking DataAvailable keeps Read from blocking, so cancellation is
                        // noticed within about one 100 ms sleep.
                        if (networkStream.DataAvailable)
                        {
                            // Up to 2048 bytes per read; larger data arrives as several Message
                            // events.
                            int nRecvBytesLen = networkStream.Read(buffer, 0, buffer.Length);
                            LogAppend("来自服务器:" + tcpClient.Client.RemoteEndPoint.ToString());
                            TcpMessage msg = new TcpMessage();
                            msg.Event = TcpEvent.Message;
                            msg.EndPoint = tcpClient.Client.RemoteEndPoint;
                            msg.Message.AddRange(buffer.Take(nRecvBytesLen));
                            EventHandler?.Invoke(msg);
                        }
                    }
                    catch (Exception e)
                    {
                        LogAppend("接收异常：" + e.ToString());
                        // Close clears the flag, raises DisConnect and cancels the current token
                        // source; break exits without waiting for the next check.
                        Close();
                        break;
                    }
                    Thread.Sleep(100);
                }
                LogAppend($"接收线程退出");
            }

            /// 连接到服务器
            public Boolean Connect(String ip, UInt16 port)
            {
                // Same checks as the server's Start: a numeric address and a port of at least
                // 1024.
                if (!IPAddress.TryParse(ip, out IPAddress addr) || (port < 1024))
                {
                    LogAppend($"无效的IP地址或端口:{ip}:{port}");
                    return false;
                }
                var ipe = new IPEndPoint(addr, port);
                return TcpConnect(ipe);
            }

            /// 关闭连接
            public void Close()
            {
                // Cleared first so IsOnline and TcpSend treat the client as offline from here on.
                IsConnected = false;
                // Null-conditional access keeps logging from throwing when Client or its endpoint
                // is null.
                LogAppend("连接已关闭：" + tcpClient.Client?.RemoteEndPoint?.ToString());
                TcpMessage msg = new TcpMessage();
                msg.Event = TcpEvent.DisConnect;
                msg.EndPoint = tcpClient.Client?.RemoteEndPoint;
                EventHandler?.Invoke(msg);
                // Signals the receive task to stop at its next check, then releases the socket.
                ReceiveTaskCts.Cancel();
                tcpClient.Close();
            }
            /// 发送报文
            public int Send(String msg)
            {
                // Null or empty text returns 0; otherwise the text goes out as UTF-8, so the
                // return value counts bytes.
                if (String.IsNullOrEmpty(msg))
                    return 0;
                byte[] bytes = Encoding.UTF8.GetBytes(msg);
                return TcpSend(bytes);
            }
            /// 发送报文
            public int Send(byte[] msg)
            {
                // A null or empty array returns 0 without logging.
                if ((msg == null) || (msg.Length == 0))
                    return 0;
                return TcpSend(msg);
            }
        }
        #endregion

        /// <summary> TCP事件 </summary>
        public enum TcpEvent
        {
            /// <summary> 未定义 </summary>
            Unknow,
            /// <summary> 连接完成 </summary>
            Connect,
            /// <summary> 关闭服务 </summary>
            Close,
            /// <summary> 断开连接 </summary>
            DisConnect,
            /// <summary> 消息到来 </summary>
            Message,
            /// <summary> 错误 </summary>
            Error,
        }
        /// <summary> 日志输出流，由调用者指定 </summary>
        /// <param name="log">日志正文</param>
        public delegate void DelegateLog(String log);
        /// <summary> TCP事件代理 </summary>
        /// <param name="message">TcpMessage</param>
        public delegate void DelegateTcpEventHandler(TcpMessage message);
    }
}
