/*
 * Part of the main view model that handles user notifications, page navigation, software update
 * checks, and the product device reached through a connected Link. A background loop in
 * TimerHandler sends Ping and GetVersion requests every 500 ms. Each reply resets an offline
 * counter shared under LockOfflineCounter, and the first version reply marks the device connected.
 * All firmware writes go through the deviceUpgrade field. A local upgrade enters boot and then
 * runs the version check and write. A Link self-upgrade temporarily swaps LinkUpgrade into that
 * field, and a download to Link storage sets IsDownloadToLink. The success and error handlers read
 * these two markers to decide how to finish and what to restore.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalaSoft.MvvmLight.Command;
using HandyControl.Data;
using Helpers.Device;
using Helpers.Protocol;
using Helpers.SerialPorts;
using Link.Control;
using LinkUtils;
using Microsoft.Win32;
using Model.LinkDevice;

namespace Link.ViewModel
{
    public partial class MainViewModel
    {
        private const string WebsiteUrl = "https://www.alrotix.example";
        private const string MailTo = "mailto:support@alrotix.example";
        /// <summary>
        /// The counter goes up once per active polling pass and any acknowledged reply resets it.
        /// The device is reported offline when the count exceeds 3, that is, on the fourth pass in
        /// a row without a reset (about 2 s).
        /// </summary>
        private const int DeviceOfflineLimit = 3;

        public delegate void DeviceStatusChangeEvents(object device, bool isConnected);
        /// <summary>
        /// Raised last in DeviceStatusChangeHandler, after the view model's own state and controls
        /// are updated.
        /// </summary>
        public event DeviceStatusChangeEvents DeviceStatusChangeEvent;

        /// <summary>
        /// 通知栏(WindowsNotify)
        /// </summary>
        public BaseControl Notification { get; set; } = new BaseControl("") { Visibility = Visibility.Collapsed };

        /// <summary>
        /// 日志图表中选中的曲线
        /// </summary>
        public BaseControl SeriesCompute { get; set; } = new BaseControl("");

        public BaseControl ChkForceProductAddr { get; set; }
        public BaseControl ProductAddrSelect { get; set; }
        public BaseControl ProductHwMajor { get; set; }
        public BaseControl ProductAppVer { get; set; }
        public BaseControl ProductSN { get; set; }
        public BaseControl DeviceUpgradeProgressBar { get; set; }
        public BaseControl BtnDeviceCheckUpdate { get; set; }

        /// <summary>
        /// 升级 Link 自身固件时暂存的产品固件
        /// </summary>
        private Devices.Upgrade.DeviceUpgrade productUpgrade;

        #region 通用

        /// <summary>
        /// 通知用户(不阻塞调用者)并记录日志
        /// </summary>
        public void WindowsNotify(Status status, string message)
        {
            // Logs before touching the notification control, so the message is recorded even
            // though the bar can be dismissed.
            LogAppend("[" + status + "] " + message);
            Notification.Name = status.ToString();
            Notification.Content = message;
            // Error shows red, Warning dark orange, Succeess green, and Info (or any other value)
            // black.
            Notification.Foreground = status == Status.Error ? Brushes.Red : status == Status.Warning ? Brushes.DarkOrange : status == Status.Succeess ? Brushes.Green : Brushes.Black;
            // The bar stays visible until MainWindow collapses it on click or another notification
            // replaces the text.
            Notification.Visibility = Visibility.Visible;
        }

        private void PageSelectionChanged(FunctionEventArgs<object> e)
        {
            // A null argument or an item that is not a NavigatePage is ignored.
            if (e?.Info is NavigatePage navigate)
            {
                PageSwitch(navigate.Name);
            }
        }

        /// <summary>
        /// An unknown name changes nothing and raises no event. Page and CurrentPageName are set
        /// before the event, so handlers see the new page.
        /// </summary>
        private void PageSwitch(string name)
        {
            NavigatePage navigate = Pages.FirstOrDefault(p => p.Name == name);
            if (navigate == null)
            {
                return;
            }
            Page = navigate.Page;
            CurrentPageName = name;
            PageSwitchEvent?.Invoke(name);
        }

        private void OnOpenWebsite()
        {
            // UseShellExecute lets the shell open the address with the default handler; without it
            // Process.Start would try to run the string as an executable.
            Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
        }

        private void OnMailTo()
        {
            Process.Start(new ProcessStartInfo(MailTo) { UseShellExecute = true });
        }

        private void UpdaterInit(string url)
        {
            AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";
            updateHelper = new Update.UpdateHelper();
            // UpdateProcess needs this to run first, because it uses updateHelper and AppVersion.
            updateHelper.SetUpdateSource(url);
        }

        /// <summary>
        /// 更新信息中有更新的软件版本时通知用户
        /// </summary>
        private void UpdateProcess()
        {
            // Short-circuit: IsNewerThan is called only after the update info was read. A failed
            // read or a version that is not newer produces no message.
            if (updateHelper.ReadUpdateInfo() && updateHelper.IsNewerThan(AppVersion))
            {
                RemoteSoftware = updateHelper.SoftwareUrl;
                WindowsNotify(Status.Info, "发现新版本 V" + updateHelper.SoftwareVersion + "，下载地址：" + RemoteSoftware);
            }
        }

        #endregion

        #region 设备管理

        /// <summary>
        /// TimerHandler and the reply handlers read these controls, so this must run before polling
        /// starts. Device pages and local upgrade start disabled until SetDeviceOnline enables
        /// them.
        /// </summary>
        public void DeviceManagerInit()
        {
            PageDeviceInfo = new BaseControl() { IsEnabled = false };
            PageDeviceOnlineUpgrade = new BaseControl() { IsEnabled = false };
            PageDeviceUpgrade = new BaseControl() { IsEnabled = false };
            BtnLocalUpgrade = new BaseControl("本地升级")
            {
                IsEnabled = false,
                Command = new RelayCommand(OnLocalUpgrade)
            };
            ChkForceProductAddr = new BaseControl("强制地址") { IsChecked = false };
            ProductAddrSelect = new BaseControl("设备地址") { Value = Addr.Device };
            // Offers addresses 1 through Addr.Link - 1, so neither 0 nor the Link's own address
            // can be selected.
            for (int i = 1; i < Addr.Link; i++)
            {
                ProductAddrSelect.ValueItems.Add(i);
            }
            ProductHwMajor = new BaseControl("硬件版本") { Content = "无", IsReadOnly = true };
            ProductAppVer = new BaseControl("固件版本") { Content = "无", IsReadOnly = true };
            ProductSN = new BaseControl("序列号") { Content = "无", IsReadOnly = true };
            DeviceUpgradeProgressBar = new BaseControl("升级进度") { Value = 0, Visibility = Visibility.Hidden };
            BtnDeviceCheckUpdate = new BaseControl("检查固件更新")
            {
                Command = new RelayCommand(() => AppConfig.Setting.IsCheckFirmwareUpdate = BtnDeviceCheckUpdate.IsChecked)
            };
        }

        /// <summary>
        /// Runs on reply callbacks while the polling thread increments the same counter, so both
        /// take LockOfflineCounter.
        /// </summary>
        private void DeviceOfflineCountReset()
        {
            lock (LockOfflineCounter)
            {
                DeviceOfflineCount = 0;
                LastResetTime = DateTime.Now;
            }
        }

        /// <summary>
        /// 设备检测线程: Link 已连接且未停止自动检测时, 按地址读取设备版本, 连续无应答则设备离线
        /// </summary>
        private void TimerHandler()
        {
            while (true)
            {
                Thread.Sleep(500);
                // Skipped passes do not increment the counter, so a disconnected Link, a stop of
                // auto-detection or a running upgrade never marks the device offline.
                if (!LinkCommiunicate.IsConnected || ChkStopAutoDetec.IsChecked || deviceUpgrade.IsUpgrading || LinkUpgrade.IsUpgrading)
                {
                    continue;
                }
                bool offline;
                lock (LockOfflineCounter)
                {
                    DeviceOfflineCount++;
                    offline = DeviceOfflineCount > DeviceOfflineLimit;
                }
                // Fires only while the device is marked connected, so the offline transition is
                // reported once until a version reply reconnects it.
                if (offline && TiFocEsc.IsConnected)
                {
                    DeviceStatusChangeHandler(TiFocEsc, false);
                }
                // A forced address always wins. Otherwise a disconnected device is probed at the
                // default Addr.Device, and a connected one keeps the address it was found at.
                if (ChkForceProductAddr.IsChecked)
                {
                    TiFocEsc.Address = (byte)ProductAddrSelect.Value;
                }
                else if (!TiFocEsc.IsConnected)
                {
                    TiFocEsc.Address = Addr.Device;
                }
                // While recording runs, no query is sent from this loop.
                if (!BtnRecordRunning.IsChecked)
                {
                    GetDeviceInfo(TiFocEsc.Address);
                }
            }
        }

        /// <summary>
        /// 读取设备运行模式和版本信息
        /// </summary>
        private void GetDeviceInfo(byte addr)
        {
            // Both requests share one handler that tells them apart by Cmd. Neither is retried, so
            // a missed reply shows up only through the offline counter.
            Packet ping = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, GenericCmd.Ping, NeedAck.Ack, ref ping);
            ping.Handler = Handler_GetDeviceInfo;
            ping.Retry = 0;
            ping.Timeout = 200;
            Packet version = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, GenericCmd.GetVersion, NeedAck.Ack, ref version);
            version.Handler = Handler_GetDeviceInfo;
            version.Retry = 0;
            version.Timeout = 300;
            SendPackets(new System.Collections.Generic.List<Packet> { ping, version }, false);
        }

        private void Handler_GetDeviceInfo(PacketEvents e, Packet packet)
        {
            // Timeouts and other events are ignored; only acknowledged replies count as signs of
            // life.
            if (e != PacketEvents.PacketAck)
            {
                return;
            }
            // Any acknowledged Ping or GetVersion resets the offline counter.
            DeviceOfflineCountReset();
            int position = Field.Data;
            if (packet.Cmd == GenericCmd.Ping)
            {
                // Ping reply data: the first byte is the run mode and the second is the maximum
                // packet length.
                TiFocEsc.RunMode = (DeviceHelper.DeviceRunMode)packet.RawData[position++];
                TiFocEsc.MaxPacketLen = packet.RawData[position];
                return;
            }
            // GetVersion reply data, in order: a hardware string of HardwareMajorLength bytes, a
            // serial number of SerialNumberLength bytes (NULs removed from both), then the boot
            // and app versions as 4-byte values in host byte order.
            string hardware = Encoding.UTF8.GetString(packet.RawData, position, ProtocolHelper.HardwareMajorLength).Replace("\0", "");
            position += ProtocolHelper.HardwareMajorLength;
            string sn = Encoding.UTF8.GetString(packet.RawData, position, ProtocolHelper.SerialNumberLength).Replace("\0", "");
            position += ProtocolHelper.SerialNumberLength;
            TiFocEsc.BootVersion = BitConverter.ToUInt32(packet.RawData, position);
            position += 4;
            TiFocEsc.AppVersion = BitConverter.ToUInt32(packet.RawData, position);
            TiFocEsc.HardwareMajor = hardware;
            TiFocEsc.SerialNumber = sn;
            // The product name is the hardware string up to its last dot, so "A.B.2" gives "A.B";
            // without a dot the whole string is used.
            TiFocEsc.ProductName = hardware.Contains('.') ? hardware.Substring(0, hardware.LastIndexOf('.')) : hardware;
            LastProductName = TiFocEsc.ProductName;
            ProductHwMajor.Content = hardware;
            ProductAppVer.Content = Converter.UintToVersionString(TiFocEsc.AppVersion);
            ProductSN.Content = sn;
            // Only a version reply can move the device to connected, and the license check runs
            // once per connection, using the replying address.
            if (!TiFocEsc.IsConnected)
            {
                DeviceStatusChangeHandler(TiFocEsc, true);
                Esc_CheckLicenseStatus(packet.Sender);
            }
        }

        /// <summary>
        /// 设备连接状态变化
        /// </summary>
        private void DeviceStatusChangeHandler(object device, bool isConnected)
        {
            // On disconnect the license state goes back to unknown and the info fields show "无".
            // The external event is raised after the log entry.
            TiFocEsc.IsConnected = isConnected;
            if (!isConnected)
            {
                TiFocEsc.IsNoLicense = TiFocDevices.TiFocDevice.EscLicenseStatus.LicenseUnkown;
                ProductHwMajor.Content = "无";
                ProductAppVer.Content = "无";
                ProductSN.Content = "无";
            }
            SetDeviceOnline(isConnected);
            LogAppend(isConnected ? "设备已连接:" + TiFocEsc.HardwareMajor : "设备已断开");
            DeviceStatusChangeEvent?.Invoke(device, isConnected);
        }

        private void SetDeviceOnline(bool online)
        {
            DeviceOnline.IsEnabled = online;
            DeviceOnline.Content = online ? "设备已连接" : "设备未连接";
            DeviceOnline.Background = online ? Brushes.Chartreuse : Brushes.Gray;
            // Device pages and local upgrade are enabled only when the device is online and the
            // current Link is not busy.
            bool enable = online && !CurrentLink.IsBusy;
            PageDeviceInfo.IsEnabled = enable;
            PageDeviceOnlineUpgrade.IsEnabled = enable;
            PageDeviceUpgrade.IsEnabled = enable;
            PageDeviceStatus.IsEnabled = enable;
            BtnLocalUpgrade.IsEnabled = enable;
        }

        /// <summary>
        /// 打开 .epk 或 .bin 固件
        /// </summary>
        private bool OpenFirmware(Devices.Upgrade.DeviceUpgrade upgrade)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // .bin files are offered only in debug mode. The extension decides the parser,
            // ignoring case, and anything else is parsed as .epk.
            dialog.Filter = DebugOption.isEnable ? "固件(*.epk;*.bin)|*.epk;*.bin" : "固件(*.epk)|*.epk";
            if (dialog.ShowDialog() != true)
            {
                return false;
            }
            bool ok = dialog.FileName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)
                ? upgrade.OpenBinFirmware(dialog.FileName)
                : upgrade.OpenEpkPacket(dialog.FileName);
            if (!ok)
            {
                WindowsNotify(Status.Warning, "固件解析失败:" + dialog.FileName);
            }
            // The path is recorded whether or not parsing succeeded.
            LocalUpdateFwPath = dialog.FileName;
            return ok;
        }

        private void OnLocalUpgrade()
        {
            if (!OpenFirmware(deviceUpgrade))
            {
                return;
            }
            // Clearing IsDownloadToLink makes the success and error handlers finish this as a
            // product upgrade.
            IsDownloadToLink = false;
            deviceUpgrade.TargetAddr = TiFocEsc.Address;
            StartUpgrade();
        }

        /// <summary>
        /// 进入引导模式, 然后检查版本并写入固件
        /// </summary>
        private void StartUpgrade()
        {
            deviceUpgrade.PacketLimit = (int)CurrentLink.MaxPacketLen;
            deviceUpgrade.IsUpgrading = true;
            DeviceUpgradeProgressBar.Value = 0;
            DeviceUpgradeProgressBar.Visibility = Visibility.Visible;
            LogAppend("开始升级:" + deviceUpgrade.NewApp.Name);
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, deviceUpgrade.TargetAddr, 0, GenericCmd.EnterbBoot, NeedAck.Ack, ref packet);
            packet.Handler = Handler_DeviceEnterBoot;
            packet.Retry = 3;
            packet.Timeout = 500;
            // The progress bar moves to 2 once the enter-boot request is built, before it is sent.
            DeviceUpgradeProgressBar.Value = 2;
            SendPacket(packet);
        }

        private void Handler_DeviceEnterBoot(PacketEvents e, Packet packet)
        {
            // Proceeds only on an ack whose first data byte is 0. Any other status byte, a timeout
            // after the 3 retries, or any other event aborts with a notification.
            if (e == PacketEvents.PacketAck && packet.RawData[Field.Data] == 0)
            {
                DeviceUpgrade_CheckVersion();
                return;
            }
            DeviceUpgrade_Error(true, "设备未响应：Enter Boot");
        }

        private void DeviceUpgrade_Error(bool notify, string message)
        {
            deviceUpgrade.IsUpgrading = false;
            DeviceUpgradeProgressBar.Visibility = Visibility.Hidden;
            // Both Link-related modes are finished by LinkUpgradeError, which always notifies
            // regardless of the notify flag. Restoring first makes LinkUpgradeError clear the
            // product upgrader's IsUpgrading as well.
            if (productUpgrade != null || IsDownloadToLink)
            {
                RestoreProductUpgrade();
                LinkUpgradeError(message);
                return;
            }
            LogAppend("升级失败:" + message);
            if (notify)
            {
                WindowsNotify(Status.Error, message);
            }
        }

        private void DeviceUpgrade_Success(string message)
        {
            // A download to Link storage is not finished here: IsUpgrading and the progress bar
            // stay as they are while LinkUpgrade_SetFirmwareInfo continues the sequence.
            if (IsDownloadToLink)
            {
                LinkUpgrade_SetFirmwareInfo();
                return;
            }
            deviceUpgrade.IsUpgrading = false;
            DeviceUpgradeProgressBar.Visibility = Visibility.Hidden;
            // A finished Link self-upgrade restores the product upgrader, and LinkUpgradeSuccess
            // then refreshes the Link's firmware list.
            if (productUpgrade != null)
            {
                RestoreProductUpgrade();
                LinkUpgradeSuccess("Link固件升级成功");
                return;
            }
            LogAppend(message);
            WindowsNotify(Status.Succeess, "升级成功");
        }

        #endregion

        #region 端口连接

        private void SerialPortMonitorEventHandler(SerialMonitorEvents e, SerialPortDesc port)
        {
            LogAppend((e == SerialMonitorEvents.Add ? "端口接入:" : "端口移除:") + port.PortName);
            // Removing the port of the open Link closes it and stops here. Every other change
            // rescans the Link list.
            if (e == SerialMonitorEvents.Remove && LinkCommiunicate.PortName == port.PortName)
            {
                LinkCommiunicate.Close();
                LinkStatusChangeHandler(port.PortName, false);
                return;
            }
            ScanLinkDeviceItems();
            // On Add, when nothing is connected and the port is not a plain serial port, it opens
            // the scanned entry with the same name, or the raw descriptor when none matches.
            if (e == SerialMonitorEvents.Add && !LinkCommiunicate.IsConnected && GetLinkType(port) != LinkType.SerialPort)
            {
                OpenLink(LinkSelectItems.FirstOrDefault(p => p.PortName == port.PortName) ?? port);
            }
        }

        private void OnOpenLinkFirmware()
        {
            if (OpenFirmware(LinkUpgrade))
            {
                // The Link upgrade button is enabled only after firmware parsed successfully.
                BtnLinkUpgrade.IsEnabled = true;
                WindowsNotify(Status.Info, "已加载Link固件:" + LinkUpgrade.NewApp.Name);
            }
        }

        /// <summary>
        /// 升级 Link 自身固件
        /// </summary>
        private void OnLinkUpgrade()
        {
            // AppData empty means no Link firmware has been loaded, or the last one failed to
            // parse.
            if (LinkUpgrade.NewApp.AppData.Count == 0)
            {
                WindowsNotify(Status.Warning, "请先打开Link固件");
                return;
            }
            // Swapping LinkUpgrade into deviceUpgrade lets StartUpgrade and the shared handlers
            // run unchanged against Addr.Link. productUpgrade marks this mode for the finish
            // handlers.
            productUpgrade = deviceUpgrade;
            deviceUpgrade = LinkUpgrade;
            IsDownloadToLink = false;
            deviceUpgrade.TargetAddr = Addr.Link;
            SetLinkOnUpgrading(true);
            StartUpgrade();
        }

        /// <summary>
        /// Does nothing when no product upgrader is stashed, so the success and error paths can
        /// call it unconditionally.
        /// </summary>
        private void RestoreProductUpgrade()
        {
            if (productUpgrade != null)
            {
                deviceUpgrade = productUpgrade;
                productUpgrade = null;
            }
        }

        /// <summary>
        /// 读取 Link 中的固件列表
        /// </summary>
        private void OnUploadToLink()
        {
            LinkFirmwareListReset();
            GetLinkFirmwareList();
        }

        /// <summary>
        /// 把已打开的产品固件下载到 Link 的选中位置
        /// </summary>
        private void OnDownloadFirmwareToLink()
        {
            // Needs a parsed product firmware and a selected slot. Unlike StartUpgrade this skips
            // enter-boot and goes straight to the version check, with the Link as target.
            if (!deviceUpgrade.Available || LinkFirmwareListSelected == null)
            {
                WindowsNotify(Status.Warning, "请先打开产品固件并选择固件位置");
                return;
            }
            IsDownloadToLink = true;
            deviceUpgrade.TargetAddr = Addr.Link;
            deviceUpgrade.PacketLimit = (int)CurrentLink.MaxPacketLen;
            deviceUpgrade.IsUpgrading = true;
            SetLinkOnUpgrading(true);
            DeviceUpgrade_CheckVersion();
        }

        private void OnDeleteFirmware()
        {
            if (LinkFirmwareListSelected == null)
            {
                WindowsNotify(Status.Warning, "请选择要删除的固件");
                return;
            }
            // Converts the one-based ID to a slot index; for example ID 1 deletes index 0.
            DeleteLinkFirmware((byte)DataType.Data, (byte)(LinkFirmwareListSelected.ID - 1));
        }

        private void OnDeleteAllFirmwares()
        {
            // 255 is the slot value used to delete every firmware.
            DeleteLinkFirmware((byte)DataType.Data, 255);
        }

        private void FwInfoSelectionChanged(SelectionChangedEventArgs e)
        {
            LinkFirmwareListSelected = e.AddedItems.Count > 0 ? e.AddedItems[0] as FirmwareList.FirmwareListInfo : null;
            // Delete needs a selected row and a Link that is not a plain serial port; download
            // also needs loaded product firmware.
            LinkDeleteSelect.IsEnabled = LinkFirmwareListSelected != null && CurrentLink.LinkType != LinkType.SerialPort;
            BtnDownloadToLink.IsEnabled = LinkDeleteSelect.IsEnabled && deviceUpgrade.Available;
        }

        private void LinkUpgradeSuccess(string message)
        {
            // The two finish paths reset the same flags and re-enable the Link; only success
            // re-reads the firmware list.
            IsDownloadToLink = false;
            deviceUpgrade.IsUpgrading = false;
            SetLinkOnUpgrading(false);
            WindowsNotify(Status.Succeess, message);
            GetLinkFirmwareList();
        }

        private void LinkUpgradeError(string message)
        {
            IsDownloadToLink = false;
            deviceUpgrade.IsUpgrading = false;
            SetLinkOnUpgrading(false);
            WindowsNotify(Status.Error, message);
        }

        #endregion
    }
}
