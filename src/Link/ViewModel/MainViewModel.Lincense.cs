/*
 * Licenses the connected device, TiFocEsc, through a TCP license server. LisenceInit builds the
 * controls and sets up the packet-mode TCP client. UserLogin connects and sends the login, and the
 * server's 0x03 reply enables the licensing UI. OnStartLicense begins a chain of packet handlers:
 * check the device's license state, read its 64-byte request into RequestLicenseMsg, and send it
 * to the server. The server's 64-byte key comes back and is written to the device, after which the
 * device is re-verified and the result is reported to the server. Each step starts only from the
 * previous step's handler.
 */
using Helpers.Protocol;
using HPSocket;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using static Link.ViewModel.MainViewModel;

namespace Link.ViewModel
{
    public partial class MainViewModel
    {
        #region 激活功能

        private Utils.TcpTools.TcpUtils.TcpClientTool TcpLiencesClient;
        /// <summary>
        /// This holds the first address from the most recent host lookup, and TcpConnectToServer
        /// connects to it.
        /// </summary>
        private IPAddress ServerIpAddress;
        /// <summary>
        /// Set at the moment the device's request bytes are forwarded to the server.
        /// </summary>
        private DateTime LicenseRequestTime;
        /// <summary>
        /// OnTcpStop does nothing while this is null.
        /// </summary>
        private EscLink.Views.LicenseWindow licenseWindow;

        /// <summary>
        /// Its Content is read by UserLogin as the password, which must be at least 8 characters.
        /// </summary>
        public Link.Control.BaseControl TxtPassWord { get; set; }  //密码
        public Link.Control.BaseControl BtnConnectToServer { get; set; }//连接验证
        public Link.Control.BaseControl BtnSendToServer { get; set; }//发送

        public Link.Control.BaseControl BtnStartLicense { get; set; }// 启动激活
        public Link.Control.BaseControl TXTLicenseResult { get; set; }
        public Link.Control.BaseControl TXTLicenseLimit { get; set; }
        public Link.Control.BaseControl TXTLicenseCount { get; set; }
        public Link.Control.BaseControl TXTServerStatus { get; set; }

        public Link.Control.BaseControl TxtTips { get; set; }
        /// <summary>
        /// 初始化激活ID
        /// </summary>
        public void LisenceInit()
        {
            TxtPassWord = new Control.BaseControl("")
            {
                Content = "",
                Visibility = System.Windows.Visibility.Visible,
            };

            BtnConnectToServer = new Link.Control.BaseControl("登录")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnConnectToServer, false),
            };
            TXTLicenseResult = new Link.Control.BaseControl("激活结果")
            {
                Content = "N/A"
            };

            TXTLicenseLimit = new Link.Control.BaseControl("激活限制")
            {
                Content = "0"
            };

            TXTLicenseCount = new Link.Control.BaseControl("当前激活")
            {
                Content = "0"
            };

            TXTServerStatus = new Link.Control.BaseControl("网络状态")
            {
                Content = "未连接"
            };

            // Disabled by OnStartLicense while a run is in progress and by a login reply showing
            // the quota is used up. A later login reply with quota left re-enables it.
            BtnStartLicense = new Link.Control.BaseControl("激活")
            {
                IsEnabled = true,

                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnStartLicense, false)
            };

            // Stays hidden until a server reply reports the quota is exhausted.
            TxtTips = new Link.Control.BaseControl("消息提示")
            {
                Content = "",
                Visibility = System.Windows.Visibility.Hidden,
            };

            // Closing the main window closes the license window if it is open and disposes the TCP
            // client.
            this.WindowClosingEventHandler += OnTcpStop;
            this.DeviceStatusChangeEvent += License_DeviceStatusChangeHandler;

            // In pack mode the client frames each send with a header carrying PackHeaderFlag, so
            // that flag and the 4096-byte limit have to agree with the server's side. Connection
            // attempts to port 9999 time out after 3 seconds.
            TcpPackClient.SocketBufferSize = 4096;
            TcpPackClient.Async = true;

            TcpPackClient.MaxPackSize = 4096;   // 最大数据包大小
            TcpPackClient.PackHeaderFlag = 0x0001;  // 数据包包头标识
            TcpPackClient.Port = 9999;
            TcpPackClient.ConnectionTimeout = 3000;
            TcpPackClient.OnPrepareConnect += new HPSocket.ClientPrepareConnectEventHandler(OnPrepareConnect);
            TcpPackClient.OnConnect += new HPSocket.ClientConnectEventHandler(OnConnect);
            // Whole received packets are routed to OnProcessFullPacket, which dispatches them on
            // their first byte.
            TcpPackClient.OnReceive += new HPSocket.ClientReceiveEventHandler(OnProcessFullPacket);
            TcpPackClient.OnClose += new HPSocket.ClientCloseEventHandler(OnClose);

            // The licensing controls stay disabled until a successful login reply.
            this.LicenseUIEnable(false);
        }
        //创建授权文件报文头
        public int LicenseAuthHeaderInit(string user, string password, ref List<byte> header)
        {
            header.Clear();
            string assName = Assembly.GetEntryAssembly().Location;
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(assName);
            string version = info.FileVersion;
            // The file version must have at least four dot-separated parts, or the indexing below
            // throws.
            string[] assVersion = version.Split(new char[] { '.' });
            version = "ALROTIX Assistant v" + assVersion[0] + "." + assVersion[1];
            if (assVersion[2] != "0" || assVersion[3] != "0")
            {
                version = version + " Beta " + assVersion[2] + assVersion[3];
            }
            string linenced_info = "";
            linenced_info += user + "#";
            linenced_info += password + "#";
            linenced_info += Utils.HardwareInfo.HardwareInfo.ComputerName + "#";
            linenced_info += Utils.HardwareInfo.HardwareInfo.UserName + "#";
            linenced_info += Utils.HardwareInfo.HardwareInfo.MacAddress + "#";
            linenced_info += version;
            int length = linenced_info.Length;

            header.AddRange(BitConverter.GetBytes(length)); //payload length

            header.AddRange(Encoding.UTF8.GetBytes(linenced_info));

            return header.Count;
        }

        /// <summary>
        /// 授权窗口是否关闭
        /// </summary>
        /// <param name="closing"></param>
        public void IsLicenseWindowClosing(bool closing)
        {
            // Closing disables the licensing UI, stops the client if it is not already stopped,
            // and re-enables the open button. Opening disables that button so only one license
            // window is open at a time.
            if (closing)
            {
                LicenseUIEnable(false);
                if (TcpPackClient.State != ServiceState.Stopped)
                {
                    TcpPackClient.Stop();
                }
                this.BtnOpenLisence.IsEnabled = true;
            }
            else
            {
                this.BtnOpenLisence.IsEnabled = false;
            }
        }

        /// <summary>
        /// 连接服务器函数
        /// </summary>
        /// <param name="enable"></param>
        /// <returns></returns>
        private bool TcpConnectToServer(bool enable)
        {
            // With enable true, the server's host name is resolved and the connection is made to
            // the first address. If the lookup returns nothing, the previous ServerIpAddress is
            // reused; when it is still null, the resulting exception is caught and logged. The
            // method returns true only when the connection succeeds or when it is asked to stop.
            if (enable)
            {
                try
                {
                    var addresses = Dns.GetHostAddresses("license-server.example");
                    if (addresses.Length > 0)
                    {
                        ServerIpAddress = addresses[0];
                    }
                    TcpPackClient.Address = ServerIpAddress.ToString();
                    if (TcpPackClient.Connect() == false)
                    {
                        LogAppend("连接服务器失败:" + TcpPackClient.ErrorMessage);
                    }
                    else
                    {
                        LogAppend("连接服务器成功");
                        return true;
                    }
                }
                catch
                {
                    LogAppend("无法连接服务器，请检查网络连接");
                }
            }
            else
            {
                LogAppend("连接已关闭");
                TcpPackClient.Stop();
                return true;
            }

            return false;
        }
        private void OnTcpStop(object sender, EventArgs e)
        {
            // The client is disposed only after a license window has been assigned, and an open
            // window is closed first.
            if (licenseWindow == null)
                return;
            if (licenseWindow.IsLoaded == true)
            {
                this.LicenseUIEnable(false);
                licenseWindow.Close();
            }
            TcpPackClient.Dispose();
        }

        /// <summary>
        /// Both callbacks only log and return Ok, so the connection continues normally.
        /// </summary>
        private HandleResult OnPrepareConnect(IClient sender, IntPtr socket)
        {
            LogAppend("尝试连接服务器...");
            return HandleResult.Ok;
        }

        private HandleResult OnConnect(IClient sender)
        {
            LogAppend("已连接服务器");
            return HandleResult.Ok;
        }

        /// <summary>
        /// Logs the byte count and a hex dump; for example, 0x01 0xAB becomes "01 AB ".
        /// </summary>
        private HandleResult OnReceive(IClient sender, byte[] data)
        {
            string s = "";
            foreach (byte b in data)
            {
                s += string.Format("{0:X2} ", b);
            }
            LogAppend(string.Format("收到服务器数据 {0}：{1}", data.Length, s));
            return HandleResult.Ok;
        }

        /// <summary>
        /// Any disconnect disables the licensing UI, so the user has to log in again before
        /// licensing.
        /// </summary>
        private HandleResult OnClose(IClient sender, SocketOperation socketOperation, int errorCode)
        {
            this.WindowsNotify(Status.Warning, "与服务器连接断开");
            LogAppend(string.Format("与服务器连接断开, socket operation: {0}, error code: {1}", socketOperation, errorCode));
            LogAppend("请检查网络连接是否正常，密码是否正确，或联系我们");
            this.LicenseUIEnable(false);
            return HandleResult.Ok;
        }

        private void OnConnectToServer()
        {
            UserLogin();
        }

        /// <summary>
        /// The body is the command byte followed by data, and pack mode adds the framing. Null or
        /// empty data sends only the command byte; command 0x05 with 64 bytes sends 65.
        /// </summary>
        private bool TcpSendPacket(byte command, List<byte> data)
        {
            List<byte> sdu = new List<byte>();
            sdu.Add(command);
            if (data != null && data.Count > 0)
            {
                sdu.AddRange(data);
            }

            return TcpPackClient.Send(sdu.ToArray(), sdu.Count);
        }
        /// <summary>
        /// 开始验证请求
        /// </summary>
        private void UserLogin()
        {
            // A failed host lookup returns before the password is checked. The login sends command
            // 0x02 with a header built from a fixed user name and the typed password. The header
            // goes into HeaderMsg and is copied before sending, after a 200 ms pause following the
            // connect.
            string password = TxtPassWord.Content;
            try
            {
                var addresses = Dns.GetHostAddresses("license-server.example");
                if (addresses.Length > 0)
                {
                    ServerIpAddress = addresses[0];
                }
            }
            catch
            {
                LogAppend("无法连接服务器，请检查网络连接");
                return;
            }
            if (password == null || password.Length < 8)
            {
                this.WindowsNotify(Status.Warning, "密码错误");
            }
            else
            {
                if (TcpConnectToServer(true) == true)
                {
                    LogAppend("正在登录服务器...");
                    LicenseAuthHeaderInit("ALROTIX", password, ref HeaderMsg);
                    List<byte> temp = new List<byte>();
                    temp.AddRange(HeaderMsg);
                    Thread.Sleep(200);
                    TcpSendPacket(0x02, temp);
                }
                else
                {
                    this.WindowsNotify(Status.Warning, "无法连接服务器，请检查网络连接");
                }
            }

        }

        /// <summary>
        /// A null request is logged and not sent. Otherwise the request goes to the server as
        /// command 0x05.
        /// </summary>
        private bool LicenseSendRequest(List<byte> request)
        {
            if (request == null)
            {
                LogAppend(string.Format("发送失败:{0}", 0));
                return false;
            }
            return TcpSendPacket(0x05, request);
        }

        private void OnStartLicense()
        {
            // Before anything is sent, the device must be connected and pass the hardware-version
            // and serial-number check.
            if (TiFocEsc.IsConnected == false)
            {

                this.WindowsNotify(Status.Warning, "电调未连接");
            }
            else if (TiFocEsc.HardwareMajor.Length != Encoding.UTF8.GetBytes(TiFocEsc.HardwareMajor).Length && TiFocEsc.SerialNumber.Length != Encoding.UTF8.GetBytes(TiFocEsc.SerialNumber).Length)
            {
                this.WindowsNotify(Status.Warning, "无效的硬件版本号和序列号，请确认前段工序");
            }
            else
            {
                // The start button is disabled so a run cannot be started twice. RequestLicenseMsg
                // is emptied so it holds only this run's data. The device is then sent command
                // 0xE0 with a fixed 4-byte payload, with 3 retries at 100 ms each, and the reply
                // goes to Handler_StartLicense.
                BtnStartLicense.IsEnabled = false;
                RequestLicenseMsg.Clear();
                TiFocEsc.IsFactoryMode = false;
                Packet packet = new Packet();
                ProtocolHelper.CreatPacket(0xff, TiFocEsc.Address, 0x00, 0xE0, new byte[] { 0xA3, 0x9B, 0xD7, 0x2F }, 0, 4, NeedAck.NotAck, ref packet);
                packet.Handler = Handler_StartLicense;
                packet.Retry = 3;
                packet.Timeout = 100;
                SendPacket(packet, true);
            }
            return;
        }
        private void Handler_StartLicense(PacketEvents e, Packet packet)
        {
            // An ack whose raw byte 7 is zero moves on to the status check. Any other outcome
            // fails the run.
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[7] == 0)
                {
                    CheckEscLicenseStatus(TiFocEsc.Address);
                    return;
                }
            }

            LicenseFail();
        }

        private void EscGetLicenseInfo()
        {
            // Reads device parameter 2 with 3 retries at 100 ms each, and the reply goes to
            // Handler_EscGetLicenseInfo.
            LogAppend("正在申请激活电调");
            SetLicenseStatus(LicenseStatus.Licensing);
            GetDeviceParam(TiFocEsc.Address, 2, null, Handler_EscGetLicenseInfo, 3, 100);
        }

        private void Handler_EscGetLicenseInfo(PacketEvents e, Packet packet)
        {

            if (e == PacketEvents.PacketAck)
            {
                // The reply must have 0x4B in raw byte 1. Its 64 bytes starting at offset 9 become
                // the request forwarded to the server as command 0x05. Because OnStartLicense
                // cleared the list, the request is exactly those 64 bytes.
                if (packet.RawData[1] == 0x4B)
                {
                    byte[] lcDatas = new byte[64];
                    Array.Copy(packet.RawData, 9, lcDatas, 0, 64);
                    RequestLicenseMsg.AddRange(lcDatas);
                    LicenseRequestTime = DateTime.Now;
                    LicenseSendRequest(RequestLicenseMsg);
                    return;
                }

            }
            LogAppend("获取激活信息失败");
            LicenseFail();
        }

        private void LicenseSendResult(bool success)
        {
            // The result flag (0x00 success, 0x01 failure) is inserted in front of the 64 request
            // bytes, so the server receives 0x07 followed by 65 bytes.
            if (success)
            {
                RequestLicenseMsg.Insert(0, 0x00);
            }
            else
            {
                RequestLicenseMsg.Insert(0, 0x01);
            }
            TcpSendPacket(0x07, RequestLicenseMsg);
        }

        /// <summary>
        /// 来自authorization的数据运行这里
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private HandleResult OnProcessFullPacket(IClient sender, byte[] data)
        {
            // Byte 0 is the command and the rest is the payload. An empty packet is ignored, and
            // unknown commands are accepted without any action.
            HandleResult ret = HandleResult.Ok;
            if (data == null || data.Length == 0)
            {
                return HandleResult.Ignore;
            }

            byte command = data[0];
            byte[] payload = new byte[data.Length - 1];
            Array.Copy(data, 1, payload, 0, data.Length - 1);
            switch (command)
            {
                case 0x03: //授权登录结果
                    {
                        byte status = payload[0];
                        if (status == 0) //连接成功
                        {
                            // The payload holds a status byte, then the limit at offset 1 and the
                            // licensed count at offset 5, both as 4-byte integers. A negative
                            // limit means no cap, so the start button stays enabled and the raw
                            // limit is shown. For example, limit 10 with 7 licensed shows 3
                            // remaining and enables start, while 10 of 10 disables it and shows
                            // the tip.
                            int limit = BitConverter.ToInt32(payload, 1);
                            int licensed = BitConverter.ToInt32(payload, 5);
                            LogAppend("登录成功");
                            this.LicenseUIEnable(true);
                            if (limit >= 0 && licensed >= limit)
                            {
                                BtnStartLicense.IsEnabled = false;
                                TxtTips.Content = "激活次数已用完";
                                TxtTips.Visibility = System.Windows.Visibility.Visible;
                                this.WindowsNotify(Status.Error, "激活次数已用完，请联系我们解除限制");
                            }
                            else
                            {
                                BtnStartLicense.IsEnabled = true;
                                TxtTips.Content = "";
                                TxtTips.Visibility = System.Windows.Visibility.Hidden;
                            }

                            if (limit >= 0)
                            {
                                TXTLicenseLimit.Content = (limit - licensed).ToString();
                            }
                            else
                            {
                                TXTLicenseLimit.Content = limit.ToString();
                            }
                            TXTLicenseCount.Content = licensed.ToString();
                        }
                        else //连接失败，无法激活软件
                        {
                            LogAppend("登录失败");
                            this.LicenseUIEnable(false);
                        }
                    }
                    break;
                case 0x04://警告
                    {
                        // The payload is UTF-8 text, shown on a new line inside an error notice.
                        string nt = Environment.NewLine + Encoding.UTF8.GetString(payload);
                        this.WindowsNotify(Status.Error, "来自激活服务器的通知:" + nt);
                    }
                    break;
                case 0x06://授权信息下发
                    {
                        // The payload must be exactly 65 bytes: a status byte and then the 64-byte
                        // key. Status 0 writes the key to the device; any other status fails the
                        // run and reports the quota as used up.
                        if (payload.Length != 65)
                        {
                            LogAppend("激活信息错误，请重试");
                            LicenseFail();
                        }
                        else
                        {
                            if (payload[0] == 0x00)
                            {
                                LogAppend("收到激活信息");
                                byte[] licenseKey = new byte[64];
                                Array.Copy(payload, 1, licenseKey, 0, licenseKey.Length);
                                OnWriteLicensToEsc(TiFocEsc.Address, licenseKey);
                            }
                            else
                            {
                                LicenseFail();
                                IsLicenseEnable = false;
                                TxtTips.Content = "激活次数已用完";
                                TxtTips.Visibility = System.Windows.Visibility.Visible;
                                this.WindowsNotify(Status.Error, "激活次数已用完，请联系我们解除限制");
                            }
                        }
                    }
                    break;
                case 0x08:
                    {
                        try
                        {
                            // The limit is at offset 0 and the count at offset 4. Conversion
                            // errors are swallowed, and completion is logged either way.
                            int limit = BitConverter.ToInt32(payload, 0);
                            int licensedCount = BitConverter.ToInt32(payload, 4);
                            if (limit >= 0)
                            {
                                TXTLicenseLimit.Content = (limit - licensedCount).ToString();
                            }
                            else
                            {
                                TXTLicenseLimit.Content = limit.ToString();
                            }
                            TXTLicenseCount.Content = licensedCount.ToString();
                        }
                        catch
                        {
                        }
                        LogAppend("激活完成");
                    }
                    break;
                default:
                    break;
            }
            return ret;
        }

        private void OnWriteLicensToEsc(byte addr, byte[] data)
        {
            // Only a 64-byte key is written. It goes to device parameter 3 with 2 retries and a
            // 3000 ms timeout, and auto-detection stays stopped until the handler clears it.
            if (data.Length == 64)
            {
                SetDeviceParam(addr, 3, data, Handler_WriteLicensToEsc, 2, 3000);
                ChkStopAutoDetec.IsChecked = true;
            }
            else
            {
                LogAppend("服务器激活信息错误，请重试");
                LicenseFail();
            }
        }

        private void Handler_WriteLicensToEsc(PacketEvents e, Packet packet)
        {
            // An ack with raw byte 7 equal to zero waits 1 second and then re-reads the device
            // status. A non-zero byte fails the run. No response is only logged, without calling
            // LicenseFail.
            ChkStopAutoDetec.IsChecked = false;
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[7] == 0)
                {
                    LogAppend("激活信息已写入");
                    Thread.Sleep(1000);
                    VerifyEscLicenseStatus(TiFocEsc.Address);
                }
                else
                {
                    LogAppend("激活信息写入失败，请重试");
                    LicenseFail();
                }
            }
            else
            {
                LogAppend("写入激活信息：电调无响应");
            }
        }

        private void CheckEscLicenseStatus(byte addr)
        {
            // Reads device status item 1 with 2 retries and an 800 ms timeout. Auto-detection is
            // stopped until the handler runs.
            ChkStopAutoDetec.IsChecked = true;
            SetDeviceStatus(addr, 1, null, Handler_CheckEscLicenseStatus, 2, 800);
        }

        private void Handler_CheckEscLicenseStatus(PacketEvents e, Packet packet)
        {

            // A zero result means the device is already licensed, so the run succeeds without
            // contacting the server. Otherwise IsRequestLicense is set and the request data is
            // fetched from the device.
            ChkStopAutoDetec.IsChecked = false;
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[7] == 0) //电调已经激活成功
                {
                    LogAppend("电调激活过，无需再次激活");
                    LicenseSuccess();
                    this.IsRequestLicense = false;
                }
                else//电调未激活
                {
                    this.IsRequestLicense = true;
                    EscGetLicenseInfo();
                }
            }
            else
            {
                LogAppend("激活状态检查：电调无响应");
            }
        }

        private void VerifyEscLicenseStatus(byte addr)
        {
            // This is the same status read as CheckEscLicenseStatus, but with a 1000 ms timeout
            // and a handler that reports to the server.
            LogAppend("确认电调激活状态");
            ChkStopAutoDetec.IsChecked = true;
            SetDeviceStatus(addr, 1, null, Handler_VerifyEscLicenseStatus, 2, 1000);
        }

        private void Handler_VerifyEscLicenseStatus(PacketEvents e, Packet packet)
        {
            // The verified outcome is sent to the server as command 0x07 and saved to the license
            // log. No response is only logged, and nothing is reported to the server.
            ChkStopAutoDetec.IsChecked = false;
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[7] == 0) //激活已经成功
                {
                    LicenseSendResult(true);
                    SaveLicenseLog(true);
                    LicenseSuccess();
                }
                else
                {
                    LicenseSendResult(false);
                    SaveLicenseLog(false);
                    LogAppend("激活失败");
                    LicenseFail();
                }
            }
            else
            {
                LogAppend("激活确认：电调无响应");
            }
        }
        #endregion

    }
}
