/*
 * Main window view model that builds the navigation pages, loads or creates the settings file,
 * starts the worker threads and runs firmware upgrades and the log panel. A firmware upgrade is a
 * chain of packet callbacks: a version check, then a prepare request, then every data packet, then
 * a verify request, then an exit-boot request. Each handler starts the next step only when the
 * device acks and, for status replies, returns 0 in the first data byte. Any other outcome goes to
 * DeviceUpgrade_Error. All steps share the deviceUpgrade instance, which holds the target address,
 * the built packets and the count of acked writes.
 */
using CanHub.Logger;
using ConfigHelper;
using Devices.Upgrade;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using HandyControl.Data;
using Helpers.Protocol;
using Helpers.SerialPorts;
using HPSocket;
using Link.Control;
using Link.Views;
using LinkUtils;
using Microsoft.Win32;
using Model.Commiunicate;
using Model.DebugPolt;
using Model.LinkDevice;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Application = System.Windows.Application;
using Converter = LinkUtils.Converter;

namespace Link.ViewModel
{
    public partial class MainViewModel : ViewModelBase
    {
        public string AppVersion { get; set; }
        private Window mWindow { get; set; }
        public MainViewModel mainViewModel { get; set; }
        public BaseControl BtnNavigate { get; set; }
        public BaseControl ProgressBar { get; set; }
        public BaseControl DrameToOnline { get; set; }
        public BaseControl DeviceOnline { get; set; }
        public BaseControl BtnWebsite { get; set; }
        public BaseControl BtnMailTo { get; set; }
        public object Page
        {
            get
            {
                return page;
            }
            set
            {
                page = value;
                RaisePropertyChanged("Page");
            }
        }
        private event PageSwitchEvents PageSwitchEvent;
        private string CurrentPageName { get; set; }
        public event EventHandler WindowClosingEventHandler;

        private List<byte> Recievedbuf = new List<byte>();
        private int PlotTimeOut = 0;
        public ObservableCollection<DebugPlotItem> DebugPlotItems { get; set; } = new ObservableCollection<DebugPlotItem>();
        public ObservableCollection<string> ValueFormatList { get; set; } = new ObservableCollection<string>();
        public DebugPlotItem DebugPlotItemsSelected = null;
        private readonly ITcpPackClient TcpPackClient = new HPSocket.Tcp.TcpPackClient();
        private List<byte> HeaderMsg = new List<byte>();
        private List<byte> RequestLicenseMsg = new List<byte>();
        private bool IsRequestLicense = false;
        /// <summary>
        /// Built once when the view model is created, so the year-month folder stays the same for
        /// the whole session even if the month changes while the app is running.
        /// </summary>
        private string LogDirectoryBase = Environment.CurrentDirectory + "\\License\\" + DateTime.Now.ToString("yy-MM");
        private bool IsLicenseEnable = true;
        private TestWaitResponse waitResponse = new TestWaitResponse();
        private AutoResetEvent DataReadyEvent = new AutoResetEvent(false);
        private ConcurrentQueue<DataRecordItem> DataRecordItems = new ConcurrentQueue<DataRecordItem>();
        private DataRecordItem TempDataRecordItem = new DataRecordItem();
        private TiFocDevices.TiFocDevice TiFocEsc = new TiFocDevices.TiFocDevice();
        private TestConfigration.TestConfig TestConfigItem = new TestConfigration.TestConfig();
        private List<TestConfigration.TestConfig.Step> ExecuteSteps = new List<TestConfigration.TestConfig.Step>();
        private AutoResetEvent Event_ExecuteStep = new AutoResetEvent(false);
        private List<string> ScriptLog = new List<string>();
        private bool IsScriptRunning = false;
        private int ScriptButtonClickIndex = -1;
        private bool HighTempWarning = false;
        private bool IsUserPause = false;
        private int errcnt = 0;
        private LinkDevice CurrentLink = new LinkDevice();
        private List<SerialPortDesc> LinkDevices = new List<SerialPortDesc>();
        public ObservableCollection<SerialPortDesc> LinkSelectItems { get; set; } = new ObservableCollection<SerialPortDesc>();
        public byte GetFirmwareListIndex = 0;
        private int FirmwareListSelectIndex = -1;
        /// <summary>
        /// There are two DeviceUpgrade instances; the upgrade chain in this file reads and writes
        /// only deviceUpgrade.
        /// </summary>
        public DeviceUpgrade LinkUpgrade = new DeviceUpgrade();
        private int DeviceOfflineCount = 0;
        public DeviceUpgrade deviceUpgrade = new DeviceUpgrade();
        private MD5Calc MD5 = new MD5Calc();
        private object LockOfflineCounter = new object();
        private DateTime LastResetTime = DateTime.Now;
        private string LastProductName = "";
        private AppConfigHelper AppConfig = new AppConfigHelper();
        private string AppExePath = AppDomain.CurrentDomain.BaseDirectory;
        private string AppConfigFile = AppDomain.CurrentDomain.BaseDirectory + "\\Setting.xml";
        private Utils.DebugHelper.DebugHelper DebugOption = new Utils.DebugHelper.DebugHelper();
        private SerialPortMonitor serialPortMonitor = new SerialPortMonitor();
        private Communicate LinkCommiunicate = new Communicate();
        private string UpdateInfoFile = AppDomain.CurrentDomain.BaseDirectory + "\\update.xml";
        private string updaterPath = AppDomain.CurrentDomain.BaseDirectory + "\\updater.exe";
        private bool isOnlineUpgradeTriggered = false;
        private bool isReqFwUpdate = false;
        private bool isWaitingForUpgrade = false;
        private string RemoteSoftware = "";
        private string RemoteFirmware = "";
        public string RemoteFirmwareMD5 = "";

        /// <summary>
        /// Setup order matters here: the page list comes before the first PageSwitch, the logger
        /// comes before any LogAppend, and settings are loaded before command-line flags are
        /// applied. Settings are also in place before the update source is taken from them.
        /// </summary>
        public MainViewModel(Window window)
        {
            mWindow = window;
            mainViewModel = this;
            DirectoryInfo directory = new DirectoryInfo(AppExePath);
            // AppRootPath is the parent of the folder that holds the executable, not that folder
            // itself.
            AppRootPath = directory.Parent.FullName;

            // The pages must be registered before PageSwitch("端口连接") below, because that call
            // selects from this list by name.
            Pages = new List<NavigatePage>();
            Pages.Add(new NavigatePage() { Name = "欢迎", Page = new PageWelcom() });
            Pages.Add(new NavigatePage() { Name = "端口连接", Page = new PageLinkManager() });
            Pages.Add(new NavigatePage() { Name = "设备升级", Page = new PageDeviceManager() });
            Pages.Add(new NavigatePage() { Name = "设备监控", Page = new Link.Views.PageDeviceStatus() });
            Pages.Add(new NavigatePage() { Name = "工具", Page = new PageTools() });
            Pages.Add(new NavigatePage() { Name = "日志", Page = new PageLogger() });
            Pages.Add(new NavigatePage() { Name = "关于", Page = new PageAbout() });
            BtnNavigate = new BaseControl("Navigate") { Command = new RelayCommand<FunctionEventArgs<object>>(PageSelectionChanged) };
            PageSwitch("端口连接");

            BDLinkOnline = new BaseControl("Link未连接") { IsEnabled = false };
            DeviceOnline = new BaseControl("设备未连接") { IsEnabled = false };
            BtnWebsite = new BaseControl("打开官网") { Command = new RelayCommand(OnOpenWebsite) };
            BtnMailTo = new BaseControl("发送右键") { Command = new RelayCommand(OnMailTo) };
            ProgressBar = new BaseControl("进度") { Content = "", Visibility = Visibility.Hidden, Value = 0 };

            // LogAppend reads ChkPauseLog.IsChecked and Log.Content, both of which are created
            // here. Any LogAppend before this call, including the ones triggered by the flags
            // below, would hit null controls.
            LoggerInit();

            // On first run the default settings are written to disk; on later runs the saved file
            // is read into AppConfig.Setting.
            if (!File.Exists(AppConfigFile))
            {
                AppConfig.Save(AppConfigFile);
            }
            else
            {
                AppConfig.Read(AppConfigFile);
            }

            // Flags are applied after the settings file is read, so --testchannel replaces
            // whatever UpdateServer the file held. That value is later passed to
            // updateHelper.SetUpdateSource.
            string[] args = Environment.GetCommandLineArgs();
            foreach (string arg in args)
            {
                if (arg == "--debug")
                {
                    DebugOption.isEnable = true;
                    DebugOption.Upgrade = true;
                    LogAppend("debug mode");
                }
                else if (arg == "--testchannel")
                {
                    DebugOption.TestChannel = true;
                    AppConfig.Setting.UpdateServer = "http://updates.example:8000/release/test.xml";
                    LogAppend("test channel mode:" + AppConfig.Setting.UpdateServer);
                }
            }
            // Serial mode is switched on for every run, whatever flags were passed.
            DebugOption.SerialMode = true;

            DeviceManagerInit();
            DeviceStatusInit();
            ToolsInit();
            UpdaterInit("http://release.example:8000/release/update.xml");
            LinkManagerInit();
            FactoryModeInit();
            LisenceInit();
            UpdateProcess();

            serialPortMonitor.MonitorEvent += SerialPortMonitorEventHandler;
            serialPortMonitor.Start();
            LinkCommiunicate.CommunicateLog += LogAppend;

            // These two controls are shown in every mode, while the log pause box and the debug
            // send button are shown only with --debug.
            ChkForceProductAddr.Visibility = Visibility.Visible;
            ProductAddrSelect.Visibility = Visibility.Visible;
            if (DebugOption.isEnable)
            {
                ChkPauseLog.Visibility = Visibility.Visible;
                BtnDebugSend.Visibility = Visibility.Visible;
            }

            // All three workers are background threads, so they do not keep the process alive
            // after the main window closes.
            ThreadTimer = new Thread(TimerHandler);
            ThreadTimer.IsBackground = true;
            ThreadTimer.Start();
            ThreadRecorder = new Thread(Thread_DateRecorder_handler);
            ThreadRecorder.IsBackground = true;
            ThreadRecorder.Start();
            ThreadScript = new Thread(ThreadScriptHandler);
            ThreadScript.IsBackground = true;
            ThreadScript.Start();

            // The software update check runs only when enabled in the settings. A failure to fetch
            // the update info only raises a warning; the constructor still completes.
            BtnDeviceCheckUpdate.IsChecked = AppConfig.Setting.IsCheckFirmwareUpdate;
            updateHelper.SetUpdateSource(AppConfig.Setting.UpdateServer);
            if (AppConfig.Setting.IsCheckSoftwareUpdate)
            {
                LogAppend("正在检查更新...");
                if (!updateHelper.UpdateInfoFile())
                {
                    WindowsNotify(Status.Warning, "无法连接服务器，请检查网络连接");
                }
            }
        }

        /// <summary>
        /// Copies the current plot axis ranges and plot items into the settings and saves them,
        /// then raises WindowClosingEventHandler and closes the ESC debugger window if one is open.
        /// It returns false on every path, including when the save fails.
        /// </summary>
        public bool MainWindowClosing()
        {
            AppConfig.Setting.PlotX1Minimum = 0;
            // The X axis is stored as a span starting at 0 rather than as absolute values. For
            // example, an actual range of 120 to 180 is saved as 0 to 60.
            AppConfig.Setting.PlotX1Maximum = DevicePlot.S1X1_ActualMaximum - DevicePlot.S1X1_ActualMinimum;
            AppConfig.Setting.PlotY1Minimum = DevicePlot.S1Y1_ActualMinimum;
            AppConfig.Setting.PlotY1Maximum = DevicePlot.S1Y1_ActualMaximum;
            AppConfig.Setting.PlotY2Minimum = DevicePlot.S1Y2_ActualMinimum;
            AppConfig.Setting.PlotY2Maximum = DevicePlot.S1Y2_ActualMaximum;
            // The list is cleared before refilling, so the saved list holds exactly the current
            // DebugPlotItems with no leftovers from the previous file.
            AppConfig.Setting.PlotList.Clear();
            foreach (DebugPlotItem item in DebugPlotItems)
            {
                AppConfig.Setting.PlotList.Add(item);
            }
            if (!AppConfig.Save(AppConfigFile))
            {
                MessageBox.Show("当前配置保存失败");
            }
            WindowClosingEventHandler?.Invoke(this, EventArgs.Empty);
            if (escDebuggerWindow != null)
            {
                escDebuggerWindow.Close();
            }
            return false;
        }

        /// <summary>
        /// First step of the upgrade chain. It asks the target for its version, with up to 6
        /// retries at 500 ms each, and leaves all further work to
        /// Handler_DeviceUpgradeCheckVersion.
        /// </summary>
        private void DeviceUpgrade_CheckVersion()
        {
            //2.检查固件是否匹配版本，向设备请求版本信息，如果固件匹配，才写入固件
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, deviceUpgrade.TargetAddr, 0, GenericCmd.GetVersion, NeedAck.Ack, ref packet);
            packet.Handler = Handler_DeviceUpgradeCheckVersion;
            packet.Retry = 6;
            packet.Timeout = 500;
            // Progress runs 4 here, 6 after the packets are built, 8 after prepare, then 10 to 100
            // during the data writes and verify.
            DeviceUpgradeProgressBar.Value = 4;
            if (DebugOption.Upgrade) LogAppend("check version...");
            SendPacket(packet);
        }
        /// <summary>
        /// Decides whether the loaded firmware may be written, picks the target address, data type,
        /// data id and packet size, and builds the upgrade packets. On success it moves on to
        /// DataPrepare. A missing ack, a hardware mismatch or a failed packet build each end the
        /// upgrade through DeviceUpgrade_Error.
        /// </summary>
        private void Handler_DeviceUpgradeCheckVersion(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                byte targetAddr = TiFocEsc.Address;
                byte dataType = 1;
                byte dataId = 1;
                bool isMatch = false;
                uint packetLimit = (uint)deviceUpgrade.PacketLimit;
                deviceUpgrade.Retry = 0;
                // Writing to the Link itself skips the hardware check. It uses address Addr.Link
                // and data type 2. A LinkLite uses data id 0 with 61-byte packets, while other
                // Links use the selected firmware list ID minus one and the Link's own
                // MaxPacketLen.
                if (IsDownloadToLink)
                {
                    LogAppend("IsDownloadToLink");
                    targetAddr = Addr.Link;
                    dataType = 2;
                    if (CurrentLink.LinkType == LinkType.LinkLite)
                    {
                        dataId = 0;
                        packetLimit = 61;
                    }
                    else
                    {
                        dataId = (byte)(LinkFirmwareListSelected.ID - 1);
                        packetLimit = CurrentLink.MaxPacketLen;
                    }
                    isMatch = true;
                }
                else if (DebugOption.isEnable)
                {
                    LogAppend("device upgrade force");
                    isMatch = true;
                }
                else
                {
                    // The hardware name is read from the reply's data field and cut at its last
                    // dot, then matched case-insensitively as a substring of the firmware's
                    // HwMajor. For example, a reply of "AB12.3" becomes "ab12", which matches a
                    // HwMajor of "AB12-X". A dot at index 0 is left in place.
                    string hardware = Encoding.UTF8.GetString(packet.RawData, Field.Data, ProtocolHelper.HardwareMajorLength);
                    int dot = hardware.LastIndexOf('.');
                    if (dot > 0)
                    {
                        hardware = hardware.Remove(dot);
                    }
                    LogAppend("产品固件升级");
                    if (deviceUpgrade.NewApp.HwMajor.ToLower().Contains(hardware.ToLower()))
                    {
                        isMatch = true;
                    }
                }

                // Packet size is set again after the match. A LinkLite always gets 61 bytes. A
                // device target returns to deviceUpgrade.PacketLimit. A non-Lite Link keeps the
                // MaxPacketLen chosen above.
                if (isMatch)
                {
                    if (CurrentLink.LinkType == LinkType.LinkLite)
                    {
                        packetLimit = 61;
                    }
                    else if (!IsDownloadToLink)
                    {
                        packetLimit = (uint)deviceUpgrade.PacketLimit;
                    }
                    if (DebugOption.Upgrade)
                        LogAppend(string.Format("DataID:{0} PaketLimit:{1} bytes", dataId, packetLimit));
                    // When CreatUpgradePacket fails, the chain stops here with an environment
                    // error, and no prepare request is sent.
                    if (deviceUpgrade.CreatUpgradePacket(Addr.Host, targetAddr, dataType, dataId, packetLimit, ref deviceUpgrade))
                    {
                        DeviceUpgradeProgressBar.Value = 6;
                        deviceUpgrade.Retry = 0;
                        if (DebugOption.Upgrade)
                            LogAppend(string.Format("firmware:{0:D} bytes, total:{1:D} packets, crc:0x{2:X4}, PacketLen:{3:D}", deviceUpgrade.NewApp.AppSize, deviceUpgrade.DataPackets.Count, deviceUpgrade.NewApp.AppCrc, deviceUpgrade.DataPackets[0].RawData[1]));
                        DeviceUpgrade_DataPrepare();
                        return;
                    }
                    DeviceUpgrade_Error(true, "升级环境异常，请重试！");
                    if (DebugOption.Upgrade)
                        LogAppend("firmware creat error!");
                    return;
                }
                DeviceUpgrade_Error(true, "固件与设备硬件不匹配");
                return;
            }
            DeviceUpgrade_Error(true, "设备未响应：Version Check");
        }

        /// <summary>
        /// Sends the prepared header with packet id 0xFF. The Link gets 3 tries of 4000 ms each,
        /// while a device gets 30 tries of 500 ms each, so both allow several seconds for the
        /// reply.
        /// </summary>
        private void DeviceUpgrade_DataPrepare()
        {
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, deviceUpgrade.TargetAddr, 0xFF, GenericCmd.DataPrepare, deviceUpgrade.PreparePacket.RawData, 0, deviceUpgrade.PreparePacket.Length, NeedAck.Ack, ref packet);
            packet.Handler = Handler_DeviceUpgradeDataPrepare;
            if (IsDownloadToLink)
            {
                packet.Retry = 3;
                packet.Timeout = 4000;
            }
            else
            {
                packet.Retry = 30;
                packet.Timeout = 500;
            }
            SendPacket(packet);
        }
        private void Handler_DeviceUpgradeDataPrepare(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                // A zero first data byte means the target accepted the prepare. Any other value,
                // or no ack, is reported as a prepare failure.
                if (packet.RawData[Field.Data] == 0)
                {
                    if (DebugOption.isEnable)
                        LogAppend("Prepare ok!");
                    DeviceUpgradeProgressBar.Value = 8;
                    deviceUpgrade.AppDataIndex = 0;
                    DeviceUpgrade_WriteAppData();
                    return;
                }
            }
            DeviceUpgrade_Error(true, "设备未响应：Prepare Write");
        }

        /// <summary>
        /// Builds one DataWrite packet for each prepared data block and hands them all to
        /// SendPackets in one call. Completion is tracked by counting acks in
        /// Handler_DeviceUpgradeWriteAppData, not by this method.
        /// </summary>
        private void DeviceUpgrade_WriteAppData()
        {
            int packetid = 0;
            List<Packet> Packets = new List<Packet>();
            deviceUpgrade.AppDataIndex = 0;
            for (int i = 0; i < deviceUpgrade.DataPackets.Count; i++)
            {
                Packet packet = new Packet();
                // The packet id is the block index cast to a byte, so a firmware split into more
                // than 256 blocks repeats ids; for example, block 256 is sent with id 0.
                ProtocolHelper.CreatPacket(Addr.Host, deviceUpgrade.TargetAddr, (byte)packetid, GenericCmd.DataWrite, deviceUpgrade.DataPackets[packetid].RawData, 0, deviceUpgrade.DataPackets[packetid].Length, NeedAck.Ack, ref packet);
                packet.Handler = Handler_DeviceUpgradeWriteAppData;
                packet.Retry = 3;
                packet.Timeout = 1000;
                packetid++;
                Packets.Add(packet);
            }
            if (DebugOption.Upgrade)
                LogAppend(string.Format("write data packet[{0}]", Packets.Count));
            SendPackets(Packets);
        }
        /// <summary>
        /// Runs once per acked write. AppDataIndex counts the successful acks without checking
        /// which block each ack belongs to. When the count reaches DataPackets.Count, Verify is
        /// started. Any nonzero status or missing ack clears the pending send list and ends the
        /// upgrade.
        /// </summary>
        private void Handler_DeviceUpgradeWriteAppData(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[Field.Data] == 0)
                {
                    // Progress is computed before the counter is incremented. For example, with
                    // 200 blocks and 100 acks counted, the result is 10 + 0.5 × 90 = 55. The bar
                    // is updated on the UI thread only when the value rises by at least one point,
                    // which avoids a dispatcher call for every block.
                    int progress = 10 + (int)(((float)deviceUpgrade.AppDataIndex / deviceUpgrade.DataPackets.Count) * 90);
                    if (progress >= DeviceUpgradeProgressBar.Value + 1)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            DeviceUpgradeProgressBar.Value = progress;
                        });
                    }

                    deviceUpgrade.AppDataIndex++;
                    if (deviceUpgrade.AppDataIndex == deviceUpgrade.DataPackets.Count)
                    {
                        if (DebugOption.Upgrade)
                            LogAppend("Verify...");
                        DeviceUpgrade_Verify();
                    }
                }
                else
                {
                    // Clearing the pending list stops the remaining queued blocks from being sent
                    // after one has failed.
                    CleartoSendList();
                    DeviceUpgrade_Error(true, "设备数据写入错误");
                }
                return;
            }
            CleartoSendList();
            DeviceUpgrade_Error(true, "设备未响应：Write Data");
        }

        /// <summary>
        /// Sends the prepared verify packet once every data block has been acked, with 3 tries of
        /// 1000 ms each.
        /// </summary>
        private void DeviceUpgrade_Verify()
        {
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, deviceUpgrade.TargetAddr, 0, GenericCmd.DataVerify, deviceUpgrade.VerifyPacket.RawData, 0, deviceUpgrade.VerifyPacket.Length, NeedAck.Ack, ref packet);
            packet.Handler = Handler_DeviceUpgradeVerify;
            packet.Retry = 3;
            packet.Timeout = 1000;
            SendPacket(packet);
        }
        /// <summary>
        /// A zero status sets the bar to 100 and asks the target to leave boot mode. A nonzero
        /// status and a missing ack are reported as different errors.
        /// </summary>
        private void Handler_DeviceUpgradeVerify(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[Field.Data] == 0)
                {
                    DeviceUpgradeProgressBar.Value = 100;
                    if (DebugOption.Upgrade)
                        LogAppend("verify ok!");
                    DeviceExitBoot(deviceUpgrade.TargetAddr);
                }
                else
                {
                    DeviceUpgrade_Error(true, "设备错误：Verify");
                }
            }
            else
                DeviceUpgrade_Error(true, "设备未响应：Verify");
        }

        /// <summary>
        /// Asks the device at addr to leave boot mode, with 3 tries of 100 ms each. The reply goes
        /// to DeviceExitBootAck.
        /// </summary>
        private void DeviceExitBoot(byte addr)
        {
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, GenericCmd.ExitBoot, NeedAck.Ack, ref packet);
            packet.Handler = DeviceExitBootAck;
            packet.Retry = 3;
            packet.Timeout = 100;
            SendPacket(packet);
        }
        /// <summary>
        /// Success or failure is reported only while deviceUpgrade.IsUpgrading is set. When no
        /// upgrade is running, a failed exit-boot is ignored and a successful one only writes a
        /// debug log line.
        /// </summary>
        private void DeviceExitBootAck(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[Field.Data] == 0)
                {
                    if (deviceUpgrade.IsUpgrading)
                    {
                        DeviceUpgrade_Success("Success reboot");
                    }
                    if (DebugOption.Upgrade)
                        LogAppend("ExitBoot ok!");
                }
                else
                {
                    if (deviceUpgrade.IsUpgrading)
                    {
                        DeviceUpgrade_Error(true, "设备执行错误：Exit Boot");
                    }
                }
            }
            else
            {
                if (deviceUpgrade.IsUpgrading)
                {
                    DeviceUpgrade_Error(true, "设备未响应：Exit Boot");
                }
            }
        }


        /// <summary>
        /// The auto-detect box is checked for as long as the license query is outstanding. The
        /// handler clears it on every outcome. The query uses 2 tries of 500 ms each.
        /// </summary>
        private void Esc_CheckLicenseStatus(byte addr)
        {
            ChkStopAutoDetec.IsChecked = true;
            SetDeviceStatus(addr, 1, null, Handler_EscCheckEscLicenseStatus, 2, 500);
        }
        private void Handler_EscCheckEscLicenseStatus(PacketEvents e, Packet packet)
        {
            ChkStopAutoDetec.IsChecked = false;
            if (e == PacketEvents.PacketAck)
            {
                // Byte 7 of the reply is the license flag, where 0 means licensed. On an ack the
                // status-change event is raised, and on no reply the status becomes unknown
                // without raising the event.
                if (packet.RawData[7] == 0)
                {
                    TiFocEsc.IsNoLicense = TiFocDevices.TiFocDevice.EscLicenseStatus.LicenseOK;
                }
                else
                {
                    TiFocEsc.IsNoLicense = TiFocDevices.TiFocDevice.EscLicenseStatus.LicenseNone;
                    WindowsNotify(MainViewModel.Status.Warning, "电调未激活，请激活");
                }
                DeviceStatusChangeEvent?.Invoke(TiFocEsc, TiFocEsc.IsConnected);
            }
            else
            {
                TiFocEsc.IsNoLicense = TiFocDevices.TiFocDevice.EscLicenseStatus.LicenseUnkown;
            }
        }

        public BaseControl Log { get; set; } = null;
        public BaseControl BtnClear { get; set; } = null;
        public BaseControl BtnSave { get; set; } = null;
        public BaseControl ChkPauseLog { get; set; } = null;
        public BaseControl ChkStopAutoDetec { get; set; } = null;
        public BaseControl ChkShowSend { get; set; } = null;
        public BaseControl ChkShowRecieve { get; set; } = null;
        public BaseControl ChkPacketAnalyze { get; set; } = null;
        public BaseControl TxtDebugAddr { get; set; } = null;
        public BaseControl TxtDebugCmd { get; set; } = null;
        public BaseControl TxtDebugData { get; set; } = null;
        public BaseControl BtnDebugSend { get; set; } = null;
        public BaseControl BtnLogLoad { get; set; } = null;
        public BaseControl BtnLogExportCsv { get; set; } = null;
        public CanHubLogger HubLogger { get; set; } = null;
        /// <summary>
        /// Creates every log-panel control; it must run before any LogAppend. The debug send fields
        /// start collapsed, and the constructor reveals only the send button, and only in debug
        /// mode. It also creates an empty CanHubLogger, which OnLogExportCsv uses until a log file
        /// is loaded.
        /// </summary>
        public void LoggerInit()
        {
            Log = new BaseControl("Logger") { Content = "" };
            BtnClear = new BaseControl("清空日志") { Command = new RelayCommand(LogClear) };
            BtnSave = new BaseControl("保存日志") { Command = new RelayCommand(LogSave) };
            ChkPauseLog = new BaseControl("暂停记录") { IsChecked = false, IsEnabled = false };
            ChkStopAutoDetec = new BaseControl("停止自动检测") { IsChecked = false, IsEnabled = false ,Visibility= Visibility.Collapsed};
            ChkShowSend = new BaseControl("显示发送") { IsChecked = false, IsEnabled = false,Visibility= Visibility.Collapsed };
            ChkShowSend.Command = new RelayCommand(OnShowSend);
            ChkShowRecieve = new BaseControl("显示接收") { IsChecked = false, IsEnabled = false,Visibility= Visibility.Collapsed };
            ChkShowRecieve.Command = new RelayCommand(OnShowRecieved);
            ChkPacketAnalyze = new BaseControl("数据包解析") { IsChecked = false, IsEnabled = false,Visibility= Visibility.Collapsed };
            ChkPacketAnalyze.Command = new RelayCommand(OnPacketAnalyze);

            TxtDebugAddr = new BaseControl("地址") { Content = "01",Visibility= Visibility.Collapsed };
            TxtDebugCmd = new BaseControl("命令") { Content = "01", Visibility = Visibility.Collapsed };
            TxtDebugData = new BaseControl("数据") { Content = "",Visibility= Visibility.Collapsed };
            BtnDebugSend = new BaseControl("发送") { Command = new RelayCommand(OnDebugSend), Visibility = Visibility.Collapsed };

            BtnLogLoad = new BaseControl("加载日志") { Command = new RelayCommand(OnLoadLog) };
            BtnLogExportCsv = new BaseControl("导出CSV") { Command = new RelayCommand(OnLogExportCsv) };
            HubLogger = new CanHubLogger();
            LogChart = new BriroZo.PageWeb(this);
        }

        /// <summary>
        /// New entries are put at the start of the text, so the newest line is shown first. Each
        /// entry is prefixed with a millisecond timestamp. While the pause box is checked, messages
        /// are dropped rather than held for later, and null messages are ignored.
        /// </summary>
        public void LogAppend(string info)
        {
            if (ChkPauseLog.IsChecked == true)
                return;
            if (info != null)
                Log.Content = Log.Content.Insert(0, DateTime.Now.ToString("[MM-dd HH:mm:ss:fff] ") + (info) + Environment.NewLine);
        }
        public void LogClear()
        {
            Log.Content = "";
        }
        /// <summary>
        /// Appends the whole current log text to the file in UTF-8, not just the entries added
        /// since the last write. Any failure becomes a warning naming the file.
        /// </summary>
        private void LogAppendToFile(string file)
        {
            try
            {
                File.AppendAllText(file, Log.Content +Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch
            {
                WindowsNotify(Status.Warning, "无法将日志写入:" + file + "，文件可能被占用");
            }
        }

        /// <summary>
        /// Writes the log text to a file the user picks; the default name comes from the current
        /// time.
        /// </summary>
        private void LogSave()
        {
            SaveFileDialog dialog = new SaveFileDialog();

            dialog.FileName = "Log_" + DateTime.Now.ToString("yyyy_MM_dd_hh_mm_ss");
            dialog.Filter = "(*.txt)|*.txt";
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    using (StreamWriter f = new StreamWriter(dialog.FileName))
                    {
                        f.Write(Log.Content);
                        f.Close();
                    }
                }
                catch
                {
                    WindowsNotify(Status.Warning, "无法将日志写入:" + dialog.FileName + "，文件可能被占用");
                }
            }
        }

        /// <summary>
        /// Sends a hand-entered packet. Address and command are trimmed, have "0x" removed and are
        /// parsed as one hex byte each, so "0x1F" becomes 31 and anything above FF is rejected with
        /// a warning. An empty address or command does nothing and shows no message.
        /// </summary>
        private void OnDebugSend()
        {
            string addr = TxtDebugAddr.Content;
            string cmd = TxtDebugCmd.Content;
            string data = TxtDebugData.Content;
            if (!string.IsNullOrEmpty(addr) && !string.IsNullOrEmpty(cmd))
            {
                addr = addr.Trim();
                addr = addr.Replace("0x", "");
                if (!byte.TryParse(addr, System.Globalization.NumberStyles.HexNumber, null, out byte caddr))
                {
                    WindowsNotify(Status.Warning, "无法转换地址段，请检查输入");
                    return;
                }
                cmd = cmd.Trim();
                cmd = cmd.Replace("0x", "");
                if (!byte.TryParse(cmd, System.Globalization.NumberStyles.HexNumber, null, out byte ccmd))
                {
                    WindowsNotify(Status.Warning, "无法转换命令段，请检查输入");
                    return;
                }

                List<byte> buffer = new List<byte>();
                // When the data text parses to no bytes, the command is sent with no payload.
                Converter.HexStringToBytes(data, ref buffer);
                if (buffer.Any())
                {
                    SendCmdPacket(caddr, ccmd, buffer.ToArray(), 0, buffer.Count);
                }
                else
                {
                    SendCmdPacket(caddr, ccmd);

                }
            }
        }

        /// <summary>
        /// These three handlers copy the checkbox states into the communicator's display and
        /// analysis flags.
        /// </summary>
        private void OnShowSend()
        {
            LinkCommiunicate.ShowSended = ChkShowSend.IsChecked;
        }
        private void OnShowRecieved()
        {
            LinkCommiunicate.ShowReceived = ChkShowRecieve.IsChecked;
        }
        private void OnPacketAnalyze()
        {
            LinkCommiunicate.PacketAnalise = ChkPacketAnalyze.IsChecked;
        }

        /// <summary>
        /// A load that returns anything other than NoError, or that throws, ends with a
        /// parse-failure warning. The exception text is logged first.
        /// </summary>
        private void OnLoadLog()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "(*.dat Log文件)|*.dat";
            if (dialog.ShowDialog()==true)
            {
                // The previous logger is replaced before loading, so after a failed load HubLogger
                // holds a fresh instance rather than the earlier data.
                HubLogger = new CanHubLogger();
                try
                {
                    if (HubLogger.LoadFile(dialog.FileName) == (uint)CanHubLogger.ErrorType.NoError)
                    {
                        ShowLogChart();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogAppend(ex.Message);
                }
                WindowsNotify(Status.Warning, "日志文件解析失败:" + dialog.FileName);
            }
        }

        /// <summary>
        /// Exports whatever HubLogger holds at the moment the user confirms the dialog.
        /// </summary>
        private void OnLogExportCsv()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "(*.csv csv文件)|*.csv";
            if (dialog.ShowDialog() == true)
            {
                HubLogger.ExportToCsv(dialog.FileName);
            }
        }
    }
}
