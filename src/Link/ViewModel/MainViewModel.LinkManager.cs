/*
 * Connects the main view model to a Link adapter over a serial port and manages the Link's
 * firmware slots. LinkManagerInit builds the bound controls, then auto-opens the selected port.
 * OpenLink opens that port, sets the link type from the USB IDs and calls LinkStatusChangeHandler.
 * For Pro or Lite links that handler pings and queries the Link, and it toggles the pages through
 * SetLinkOnline and SetLinkOnUpgrading. Requests built with ProtocolHelper.CreatPacket go out
 * through SendPacket or SendPackets, which drop them when no link is open. Per-packet handlers
 * parse each reply's data field into CurrentLink, LinkFirmwareList and the displayed controls,
 * sharing FirmwareListState between request and reply.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using HandyControl.Data;
using Link.Control;
using Helpers.Device;
using Helpers.Protocol;
using Helpers.SerialPorts;
using Model.Commiunicate;
using Model.LinkDevice;
using LinkUtils;
using Microsoft.Win32;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TiFocDevices;
using Utils.DebugHelper;
using Devices.Upgrade;
using static Utils.DebugHelper.DebugHelper;

namespace Link.ViewModel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Device pages that SetLinkOnUpgrading disables while the link is busy and re-enables only
        /// when the ESC device is connected.
        /// </summary>
        public BaseControl PageDeviceInfo { get; set; }
        public BaseControl PageDeviceOnlineUpgrade{ get; set; }
        public BaseControl PageDeviceUpgrade{ get; set; }
        public BaseControl BtnLocalUpgrade { get; set; }

        /// <summary>
        /// Status badge whose text, enabled flag and background colour SetLinkOnline switches
        /// between the connected and disconnected looks.
        /// </summary>
        public BaseControl BDLinkOnline { get; set; }

        /// <summary>
        /// Progress bar shown while the link is busy; SetLinkOnUpgrading resets its value to 0 on
        /// every change and shows or collapses it.
        /// </summary>
        public BaseControl LinkUpgradeProgressBar
        {
            get;
            set;
        }

        /// <summary>
        /// Progress of a firmware-list query: GetLinkFirmwareList sets it to GetAll, and
        /// Handler_LinkFirmwareList moves it to Done once a reply for a listed slot arrives.
        /// </summary>
        private FirmwareList.FirmwareListState FirmwareListState
        {
            get;
            set;
        }

        /// <summary>
        /// Creates every Link-page control with its initial text and enabled state, then tries to
        /// connect. The controls must exist before AutoOpenLink runs, because scanning and the
        /// status handlers write to them.
        /// </summary>
        public void LinkManagerInit()
        {
            PageLinkProt = new BaseControl()
            {
                IsEnabled = true
            };

            // The firmware page and all firmware buttons start disabled; SetLinkOnUpgrading(false)
            // enables them once a Pro or Lite link is connected.
            PageLinkUpgrade = new BaseControl()
            {
                IsEnabled = false
            };

            BtnLinkOpenFirmware = new BaseControl("")
            {
                IsEnabled = false,
                Command = new RelayCommand(OnOpenLinkFirmware)
            };

            BtnLinkUpgrade = new BaseControl("Link固件升级")
            {
                IsEnabled = false,
                Command = new RelayCommand(OnLinkUpgrade)
            };

            LinkDownloadFw = new BaseControl("上传固件至Link")
            {
                IsEnabled = false,
                Command = new RelayCommand(OnUploadToLink)
            };

            BtnDownloadToLink = new BaseControl("下载固件至Link")
            {
                IsEnabled = false,
                Command = new RelayCommand(OnDownloadFirmwareToLink)
            };

            LinkDeleteSelect = new BaseControl("删除选中")
            {
                IsEnabled = false,
                Command = new RelayCommand(OnDeleteFirmware)
            };

            LinkDeleteAll = new BaseControl("删除所有")
            {
                IsEnabled = false,
                Command = new RelayCommand(OnDeleteAllFirmwares)
            };


            LinkUpgradeProgressBar = new BaseControl("升级进度条")
            {
                Value = 0,
                IsChecked = true,
                Visibility = Visibility.Hidden,
            };

            LinkAppVer = new BaseControl("Link版本")
            {
                Content = "无",
                IsReadOnly = true,
            };

            // The selector's Object holds the chosen SerialPortDesc; an empty descriptor means
            // nothing is selected, and OnLinkSelected ignores it because its PortName is empty.
            LinkDeviceSelected = new BaseControl("Link设备")
            {
                Content = "请在下拉列表中选择端口",
                Command = new RelayCommand(OnLinkSelected),
                Object = new SerialPortDesc()
            };

            LinkHwVer = new BaseControl("Link硬件版本")
            {
                Content = "无",
                IsReadOnly = true
            };

            LinkSN = new BaseControl("Link编号")
            {
                Content = "无",
                IsReadOnly = true
            };

            // The firmware list starts with a single placeholder row. Replies for slot indexes
            // beyond the list's length are ignored by Handler_LinkFirmwareList.
            FirmwareListState = FirmwareList.FirmwareListState.None;
            LinkFirmwareList = new ObservableCollection<FirmwareList.FirmwareListInfo>();
            LinkFirmwareListReset();

            ChkLinkFirmwareList = new BaseControl("固件列表选择事件")
            {
                IsChecked = false,
                Command = new RelayCommand<SelectionChangedEventArgs>(FwInfoSelectionChanged)
            };

            // Starts from the protocol's largest packet length; Handler_PingLink replaces it with
            // the value the Link reports.
            CurrentLink.MaxPacketLen = ProtocolHelper.PacketLengthMax;
            // Last step, so that an already plugged-in Link is opened as soon as the page is
            // built.
            AutoOpenLink();
        }

        /// <summary>
        /// Both parameters go unused; the branch depends only on LinkCommiunicate.IsConnected, so
        /// callers must update the port state first.
        /// </summary>
        public void LinkStatusChangeHandler(string linkName, bool isConnect)
        {
            if (LinkCommiunicate.IsConnected)
            {
                // A plain serial port does not speak the Link protocol, so only Pro and Lite links
                // are pinged and queried for version and firmware slots.
                if (CurrentLink.LinkType != LinkType.SerialPort)
                {
                    PingLink();
                    GetLinkDeviceInfo();
                }

                SetLinkOnline(true);
                // Passing false here ends the busy state, which unlocks the pages that suit the
                // link type.
                SetLinkOnUpgrading(false);
            }
            else
            {
                // On loss, the port list is rebuilt so that the vanished port disappears and the
                // selector is cleared, because LinkCommiunicate is no longer connected.
                ScanLinkDeviceItems();
                CurrentLink.IsConnected = false;
                CurrentLink.IsGetInfoOK = false;

                SetLinkOnline(false);
                // Passing true locks the Link and device pages and shows the progress bar, so
                // nothing can be sent through a missing link.
                SetLinkOnUpgrading(true);
                SetDeviceOnline(false);

                // A device reached through the Link is unreachable too, so its own disconnect
                // handling is run.
                if (TiFocEsc.IsConnected)
                {
                    DeviceStatusChangeHandler(null, false);
                }
            }
        }

        /// <summary>
        /// With true, marks the link busy, disables the Link page and all device pages, and shows a
        /// zeroed progress bar. With false, it clears the busy flag and hides the bar, then enables
        /// controls by link state. Device pages return only when the ESC device is connected. Pro
        /// and Lite links get the firmware-list buttons. Open and upgrade are enabled only for
        /// LinkPro, and download-to-Link only when deviceUpgrade.Available is set. A plain serial
        /// port gets every Link firmware button disabled.
        /// </summary>
        private void SetLinkOnUpgrading(bool upgrading)
        {
            if (upgrading)
            {
                CurrentLink.IsBusy = true;
                PageLinkUpgrade.IsEnabled = false;

                //Device page
                PageDeviceInfo.IsEnabled = false;
                PageDeviceOnlineUpgrade.IsEnabled = false;
                PageDeviceUpgrade.IsEnabled = false;
                PageDeviceStatus.IsEnabled = false;

                LinkUpgradeProgressBar.Value = 0;
                LinkUpgradeProgressBar.IsChecked = true;
                LinkUpgradeProgressBar.Visibility = Visibility.Visible;
            }
            else
            {
                CurrentLink.IsBusy = false;
                PageLinkUpgrade.IsEnabled = true;
                LinkUpgradeProgressBar.Value = 0;
                LinkUpgradeProgressBar.IsChecked = false;
                LinkUpgradeProgressBar.Visibility = Visibility.Collapsed;

                //Device page
                if (TiFocEsc.IsConnected)
                {
                    PageDeviceInfo.IsEnabled = true;
                    PageDeviceOnlineUpgrade.IsEnabled = true;
                    PageDeviceUpgrade.IsEnabled = true;
                    PageDeviceStatus.IsEnabled = true;
                }
                else
                {
                    // Without a connected device, local upgrade is turned off; the device pages
                    // keep whatever state they already had.
                    BtnLocalUpgrade.IsEnabled = false;
                }

                // For a non-serial link, later assignments override earlier ones. For example, a
                // LinkLite ends with open and upgrade disabled but the list buttons enabled.
                if (CurrentLink.LinkType != LinkType.SerialPort)
                {
                    PageDeviceUpgrade.IsEnabled = true;
                    BtnLinkUpgrade.IsEnabled = true;
                    LinkDownloadFw.IsEnabled = true;
                    LinkDeleteSelect.IsEnabled = true;
                    LinkDeleteAll.IsEnabled = true;
                    BtnLinkOpenFirmware.IsEnabled = true;
                    BtnLinkUpgrade.IsEnabled = true;

                    if (deviceUpgrade.Available)
                    {
                        BtnDownloadToLink.IsEnabled = true;
                    }

                    if (CurrentLink.LinkType == LinkType.LinkPro)
                    {
                        BtnLinkOpenFirmware.IsEnabled = true;
                        BtnLinkUpgrade.IsEnabled = true;
                    }
                    else
                    {
                        BtnLinkOpenFirmware.IsEnabled = false;
                        BtnLinkUpgrade.IsEnabled = false;
                    }

                    if (deviceUpgrade.Available)
                    {
                        BtnDownloadToLink.IsEnabled = true;
                    }
                }
                else
                {
                    BtnDownloadToLink.IsEnabled = false;
                    BtnLinkOpenFirmware.IsEnabled = false;
                    BtnLinkUpgrade.IsEnabled = false;
                    LinkDownloadFw.IsEnabled = false;
                    LinkDeleteSelect.IsEnabled = false;
                    LinkDeleteAll.IsEnabled = false;
                }


            }

        }

        /// <summary>
        /// Only the online branch updates CurrentLink.IsConnected. On the offline path the caller
        /// clears it, as LinkStatusChangeHandler does.
        /// </summary>
        private void SetLinkOnline(bool online)
        {
            if (online)
            {
                CurrentLink.IsConnected = true;
                BDLinkOnline.IsEnabled = true;
                BDLinkOnline.Content = "Link已连接";
                BDLinkOnline.Background = Brushes.Chartreuse;
            }
            else
            {
                BDLinkOnline.IsEnabled = false;
                BDLinkOnline.Content = "Link未连接";
                BDLinkOnline.Background = Brushes.Gray;

                // Going offline also blanks the version, hardware and serial number fields, so
                // stale data from the previous Link is not shown.
                BtnLinkOpenFirmware.IsEnabled = false;
                BtnLinkUpgrade.IsEnabled = false;
                LinkDownloadFw.IsEnabled = false;
                BtnDownloadToLink.IsEnabled = false;
                LinkAppVer.Content = "无";
                LinkHwVer.Content = "无";
                LinkSN.Content = "无";
            }

        }

        /// <summary>
        /// Sends a ping with three retries and a one-second timeout; the reply gives the Link's run
        /// mode and packet-length limit.
        /// </summary>
        private void PingLink()
        {
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, Addr.Link, 0, GenericCmd.Ping, NeedAck.NotAck, ref packet);
            packet.Handler = Handler_PingLink;
            packet.Retry = 3;
            packet.Timeout = 1000;
            SendPacket(packet);
        }

        /// <summary>
        /// Reads two bytes from the start of the data field: run mode first, then the maximum
        /// packet length. Any event other than an ack changes nothing.
        /// </summary>
        private void Handler_PingLink(PacketEvents e, Packet packet)
        {
            int position = Field.Data;
            if (e == PacketEvents.PacketAck)
            {
                CurrentLink.RunMode = (DeviceHelper.DeviceRunMode)packet.RawData[position++];
                // A single byte, so the reported limit can be at most 255.
                CurrentLink.MaxPacketLen = packet.RawData[position++];
            }
            return;
        }

        /// <summary>
        /// Requests the Link's version record; the reply is parsed by Handler_LinkVersion, which
        /// GetLinkDeviceInfo also uses.
        /// </summary>
        private void GetLinkVersion()
        {
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, Addr.Link, 0, GenericCmd.GetVersion, NeedAck.NotAck, ref packet);
            packet.Handler = Handler_LinkVersion;
            packet.Retry = 3;
            packet.Timeout = 300;
            SendPacket(packet);
        }

        /// <summary>
        /// The data field holds, in order, a fixed-length hardware name, a fixed-length serial
        /// number, the boot version as a 4-byte integer and the app version as a 4-byte integer,
        /// both in host byte order. Text fields are decoded as UTF-8 with NUL padding removed.
        /// </summary>
        private void Handler_LinkVersion(PacketEvents e, Packet packet)
        {
            int position = Field.Data;
            if (e == PacketEvents.PacketAck)
            {
                string linkHw = Encoding.UTF8.GetString(packet.RawData, position, ProtocolHelper.HardwareMajorLength);
                linkHw = linkHw.Replace("\0", "");

                if (Regex.IsMatch(linkHw, @"(?i)^[0-9a-zA-Z_-]+$") && linkHw.IndexOf('\0') >= 0)
                {
                    linkHw = linkHw.Substring(0, linkHw.IndexOf('\0'));
                }

                position += ProtocolHelper.HardwareMajorLength;
                string sn = Encoding.UTF8.GetString(packet.RawData, position, ProtocolHelper.SerialNumberLength).Replace("\0", "");
                position += ProtocolHelper.SerialNumberLength;

                uint boot = BitConverter.ToUInt32(packet.RawData, position);
                position += 4;
                uint app = BitConverter.ToUInt32(packet.RawData, position);
                string bootVer = Converter.UintToVersionString(boot);
                string appVer = Converter.UintToVersionString(app);
                CurrentLink.HardwareMajor = linkHw;
                CurrentLink.BootVersion = boot;
                CurrentLink.AppVersion = app;
                CurrentLink.SerialNumber = sn;
                // Appends the serial number to the friendly name of the open port, only if it is
                // not already there. This keeps reconnects from adding it twice, and
                // ScanLinkDeviceItems keeps that name for the current port.
                foreach (SerialPortDesc d in LinkSelectItems)
                {
                    if (LinkCommiunicate.PortName == d.PortName)
                    {
                        if (!d.FriendlyName.Contains(sn))
                        {
                            d.FriendlyName = d.FriendlyName + " SN:" + sn;
                            // Reassigning the selector's object makes it show the renamed entry.
                            LinkDeviceSelected.Object = d;
                            break;
                        }
                    }
                }
                LinkHwVer.Content = linkHw;
                LinkAppVer.Content = appVer;
                LinkSN.Content = sn;
                // The decoded record goes to the log only when packet analysis is enabled.
                if (DebugOption.PacketAnalyze)
                    LogAppend(Environment.NewLine + "Hw:" + linkHw + Environment.NewLine + "Loader:" + bootVer + Environment.NewLine + "App:" + appVer + Environment.NewLine + "SN:" + sn);
            }
            return;
        }


        /// <summary>
        /// Replaces the list with one placeholder row, slot number 1, on the dispatcher thread, so
        /// the change reaches the bound list even when called from another thread.
        /// </summary>
        private void LinkFirmwareListReset()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LinkFirmwareList.Clear();
                for (uint i = 0; i < 1; i++)
                {
                    LinkFirmwareList.Add(
                        new FirmwareList.FirmwareListInfo(false, "DATA", i + 1, "-", "-", "-", "-", "-", "-"));
                };
            });
        }


        /// <summary>
        /// Starts a full-list query by marking the state GetAll and requesting slot 0 of type 2.
        /// </summary>
        private void GetLinkFirmwareList()
        {
            FirmwareListState = FirmwareList.FirmwareListState.GetAll;
            GetLinkFirmwareInfo(2, 0);
        }

        /// <summary>
        /// 获取link 固件信息 0：数据 1：Boot   2：App
        /// </summary>
        private void GetLinkFirmwareInfo(byte type, byte index)
        {
            Packet packet = new Packet();
            byte[] param = new byte[] { type, index };
            if (index < 1)
            {
                ProtocolHelper.CreatPacket(Addr.Host, Addr.Link, 0, GenericCmd.LinkGetFirmwareInfo, param, 0, 2, NeedAck.NotAck, ref packet);
                packet.Handler = Handler_LinkFirmwareList;
                packet.Retry = 3;
                packet.Timeout = 100;

                SendPacket(packet);
            }
        }

        /// <summary>
        /// The data field starts with three bytes: type, slot index and valid flag. Each is read
        /// with BitConverter.ToChar and cast to byte, which keeps the low-order byte, and position
        /// then moves one byte. Any parsing exception, such as a reply too short for the fixed
        /// layout, is caught and logged, not thrown.
        /// </summary>
        private void Handler_LinkFirmwareList(PacketEvents e, Packet packet)
        {
            int position = Field.Data;
            if (e == PacketEvents.PacketAck)
            {
                // Any ack enables delete-all, even before its contents are checked.
                LinkDeleteAll.IsEnabled = true;
                try
                {
                    DataType type = (DataType)BitConverter.ToChar(packet.RawData, position);
                    position++;
                    byte index = (byte)BitConverter.ToChar(packet.RawData, position);
                    position++;
                    byte valid = (byte)BitConverter.ToChar(packet.RawData, position);
                    position++;

                    // Indexes outside the list are skipped, so of the sixteen slots
                    // GetLinkDeviceInfo asks for, only slot 0 is stored.
                    if (index < LinkFirmwareList.Count)
                    {
                        if (valid == 1)
                        {
                            LinkFirmwareList[index].IsVaild = true;
                            // Every known type currently gets the same display label.
                            switch (type)
                            {
                                case DataType.Data:
                                    LinkFirmwareList[index].Type = "固件";
                                    break;
                                case DataType.Boot:
                                    LinkFirmwareList[index].Type = "固件";
                                    break;
                                case DataType.App:
                                    LinkFirmwareList[index].Type = "固件";
                                    break;
                            }
                            // A valid slot carries a 4-byte size, a 2-byte checksum, a 4-byte
                            // version, then two 17-byte hardware strings. The major string is cut
                            // at the first '.' or NUL, so bytes "AB.1" followed by NULs yield
                            // "AB".
                            LinkFirmwareList[index].Size = BitConverter.ToUInt32(packet.RawData, position);
                            position += 4;
                            LinkFirmwareList[index].Checksum = BitConverter.ToUInt16(packet.RawData, position);
                            position += 2;

                            LinkFirmwareList[index].AppVersion = BitConverter.ToUInt32(packet.RawData, position);
                            position += 4;
                            LinkFirmwareList[index].Version = Converter.UintToVersionString(LinkFirmwareList[index].AppVersion);

                            byte[] firmwareMajorArray = new byte[17];
                            Array.Clear(firmwareMajorArray, 0, firmwareMajorArray.Length);
                            Array.Copy(packet.RawData, position, firmwareMajorArray, 0, 17);
                            string FWMajor = Encoding.UTF8.GetString(firmwareMajorArray);
                            FWMajor = FWMajor.Split('.', '\0')[0];
                            LinkFirmwareList[index].HwMajor = FWMajor;
                            position += 17;
                            byte[] firmwareMinor = new byte[17];
                            Array.Clear(firmwareMinor, 0, firmwareMinor.Length);
                            Array.Copy(packet.RawData, position, firmwareMinor, 0, 17);
                            string FWMinor = Encoding.UTF8.GetString(firmwareMinor);
                            LinkFirmwareList[index].HwMinor = FWMinor;
                            position += 17;
                            // The display name is the cut major string followed by the version
                            // string in square brackets.
                            LinkFirmwareList[index].Name = string.Format("{0}[{1}]", FWMajor, LinkFirmwareList[index].Version);
                            if (DebugOption.isEnable)
                            {
                                LogAppend("FW List ----- " + index.ToString());
                                LogAppend("FW size:" + LinkFirmwareList[index].Size.ToString());
                                LogAppend("FW crc:" + LinkFirmwareList[index].Checksum.ToString("X2"));
                                LogAppend("FW Version:" + LinkFirmwareList[index].Version);
                                LogAppend("FW Major:" + LinkFirmwareList[index].HwMajor);
                                LogAppend("FW Minor:" + LinkFirmwareList[index].HwMinor);
                                LogAppend("FW SerialNumber:" + LinkFirmwareList[index].SerialNumber);
                            }
                        }
                        else
                        {
                            // An invalid slot is reset to dashes and size 0. Checksum and version
                            // number keep their old values.
                            LinkFirmwareList[index].IsVaild = false;
                            LinkFirmwareList[index].Name = "-";
                            LinkFirmwareList[index].Size = 0;
                            LinkFirmwareList[index].HwMajor = "-";
                            LinkFirmwareList[index].Version = "-";
                            LinkFirmwareList[index].HwMinor = "-";
                        }
                        // Both query modes finish after one reply, since the list holds a single
                        // slot.
                        if (FirmwareListState == FirmwareList.FirmwareListState.GetOne)
                        {
                            FirmwareListState = FirmwareList.FirmwareListState.Done;
                        }
                        else if (FirmwareListState == FirmwareList.FirmwareListState.GetAll)
                        {

                            FirmwareListState = FirmwareList.FirmwareListState.Done;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogAppend("获取Link固件列表失败:" + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Queues one batch: a version request, then sixteen firmware-info requests for type 2 and
        /// slots 0 to 15. All share Handler_GetLinkDeviceInfo, three retries and a 300 ms timeout,
        /// and are sent together through SendPackets.
        /// </summary>
        private void GetLinkDeviceInfo()
        {
            List<Packet> PktList = new List<Packet>();
            Packet packet = new Packet();
            packet.Handler = Handler_GetLinkDeviceInfo;
            packet.Retry = 3;
            packet.Timeout = 300;
            ProtocolHelper.CreatPacket(Addr.Host, Addr.Link, 0, GenericCmd.GetVersion, NeedAck.NotAck, ref packet);
            PktList.Add(packet);
            for (int i = 0; i < 16; i++)
            {
                byte[] param = new byte[] { 2, (byte)i };

                Packet packet1 = new Packet();
                packet1.Handler = Handler_GetLinkDeviceInfo;
                packet1.Retry = 3;
                packet1.Timeout = 300;
                ProtocolHelper.CreatPacket(Addr.Host, Addr.Link, 0, GenericCmd.LinkGetFirmwareInfo, param, 0, 2, NeedAck.NotAck, ref packet1);
                PktList.Add(packet1);
            }
            SendPackets(PktList);
        }

        /// <summary>
        /// Routes each acked reply of the batch by its command to the version or firmware-list
        /// parser.
        /// </summary>
        private void Handler_GetLinkDeviceInfo(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                switch (packet.Cmd)
                {
                    case GenericCmd.GetVersion:
                        {
                            Handler_LinkVersion(e, packet);
                        }
                        break;
                    case GenericCmd.LinkGetFirmwareInfo:
                        {
                            // The reply byte at offset 8 is read as the slot index. Only slot 0
                            // marks the link connected with its info loaded, so that happens when
                            // the first firmware reply arrives.
                            byte index = (byte)BitConverter.ToChar(packet.RawData, 8);
                            if (index < 1)
                            {
                                CurrentLink.IsConnected = true;
                                CurrentLink.IsGetInfoOK = true;
                            }
                            Handler_LinkFirmwareList(e, packet);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Accepts slots 0 to 15, or 255; other indexes send nothing. The index is kept in
        /// FirmwareListSelectIndex so the reply handler can log which slot it concerns.
        /// </summary>
        private void DeleteLinkFirmware(byte type, byte index)
        {
            if (index < 16 || index == 255)
            {
                Packet packet = new Packet();
                byte[] param = new byte[] { type, index };

                ProtocolHelper.CreatPacket(Addr.Host, Addr.Link, 0, GenericCmd.LINK_DELETE_FW, param, 0, 2, NeedAck.NotAck, ref packet);
                packet.Handler = Handler_DeleteLinkFirmware;
                packet.Retry = 3;
                packet.Timeout = 100;
                FirmwareListSelectIndex = index;
                SendPacket(packet);
            }
        }

        /// <summary>
        /// A first data byte of 0 means the delete succeeded; any other value is reported as a
        /// failure. In both cases the firmware list is requested again so the display matches the
        /// Link.
        /// </summary>
        private void Handler_DeleteLinkFirmware(PacketEvents e, Packet packet)
        {
            int position = Field.Data;
            if (e == PacketEvents.PacketAck)
            {
                byte result = (byte)BitConverter.ToChar(packet.RawData, position);
                position++;
                if (result == 0)
                {
                    WindowsNotify(Status.Succeess, "删除成功");
                    LogAppend("删除成功：" + FirmwareListSelectIndex.ToString());
                }
                else
                {
                    WindowsNotify(Status.Error, "删除失败");
                    LogAppend("删除失败：" + FirmwareListSelectIndex.ToString());
                }
                GetLinkFirmwareList();
            }
        }

        /// <summary>
        /// Sends the firmware-info block that deviceUpgrade has prepared in LinkSetFwInfoPacket,
        /// using all its bytes as the payload. This is the step whose ack reports the download as
        /// finished.
        /// </summary>
        private void LinkUpgrade_SetFirmwareInfo()
        {
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, Addr.Link, 0, GenericCmd.LINK_SET_FW_INFO,
                        deviceUpgrade.LinkSetFwInfoPacket.RawData,
                        0, deviceUpgrade.LinkSetFwInfoPacket.Length, NeedAck.NotAck, ref packet);

            packet.Handler = LinkUpgradeSetFirmwareInfoAck;
            packet.Retry = 3;
            packet.Timeout = 300;
            if ( DebugOption.Upgrade == true )
            {
                LogAppend("固件信息下载...");
            }
            SendPacket(packet);
        }

        /// <summary>
        /// Success needs both an ack and a zero first data byte. A timeout or any other event, as
        /// well as a non-zero result, falls through to LinkUpgradeError.
        /// </summary>
        private void LinkUpgradeSetFirmwareInfoAck(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[Field.Data] == 0)
                {
                    LinkUpgradeSuccess("固件下载成功");
                    if ( DebugOption.Upgrade == true )
                    {
                        LogAppend("固件信息下载 ok!");
                    }
                    return;
                }
            }
            LinkUpgradeError("固件信息上传失败");
        }

        /// <summary>
        /// Builds a SetStatus request whose parameter is the 16-bit index in little-endian order
        /// followed by any data bytes. For index 0x0123 with data {7}, the parameter is 0x23, 0x01,
        /// 7. A null data array sends the index alone.
        /// </summary>
        private void SetDeviceStatus(byte addr,
            ushort index, byte[] data, PacketHandler handler, int retry = 3, int timeout = 100)
        {
            Packet packet = new Packet();
            List<byte> param = new List<byte>();
            param.Add((byte)index);
            param.Add((byte)(index >> 8));
            if (data != null)
            {
                param.AddRange(data);
            }
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, GenericCmd.SetStatus, param.ToArray(), 0,
            param.Count, NeedAck.NotAck, ref packet);

            packet.Handler = handler;
            packet.Retry = retry;
            packet.Timeout = timeout;
            SendPacket(packet);
        }
        /// <summary>
        /// Same parameter layout as SetDeviceStatus, but sent as GetStatus, with the caller's
        /// handler, retry count and timeout.
        /// </summary>
        private void GetDeviceStatus(byte addr, ushort index, byte[] data, PacketHandler handler, int retry = 3, int timeout = 100)
        {
            Packet packet = new Packet();
            List<byte> param = new List<byte>();
            param.Add((byte)index);
            param.Add((byte)(index >> 8));
            if (data != null)
            {
                param.AddRange(data);
            }
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, GenericCmd.GetStatus, param.ToArray(), 0,
                param.Count, NeedAck.NotAck, ref packet);

            packet.Handler = handler;
            packet.Retry = retry;
            packet.Timeout = timeout;
            SendPacket(packet);
        }

        /// <summary>
        /// Sends SetParam with the same two-byte index layout. Null or empty data both leave just
        /// the index.
        /// </summary>
        private void SetDeviceParam(byte addr, ushort index, byte[] data, PacketHandler handler,
            int retry = 3, int timeout = 100)
        {
            Packet packet = new Packet();
            List<byte> param = new List<byte>();
            param.Add((byte)index);
            param.Add((byte)(index >> 8));
            if (data != null && data.Length != 0)
            {
                param.AddRange(data);
            }
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, GenericCmd.SetParam, param.ToArray(), 0,
            param.Count, NeedAck.NotAck, ref packet);

            packet.Handler = handler;
            packet.Retry = retry;
            packet.Timeout = timeout;
            SendPacket(packet);
        }

        /// <summary>
        /// Sends GetParam with the two-byte little-endian index and any extra bytes; the reply goes
        /// to the given handler.
        /// </summary>
        private void GetDeviceParam(byte addr, ushort index, byte[] data, PacketHandler handler, int retry = 3, int timeout = 100)
        {
            Packet packet = new Packet();
            List<byte> param = new List<byte>();
            param.Add((byte)index);
            param.Add((byte)(index >> 8));
            if (data != null)
            {
                param.AddRange(data);
            }
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, GenericCmd.GetParam, param.ToArray(), 0,
                param.Count, NeedAck.NotAck, ref packet);

            packet.Handler = handler;
            packet.Retry = retry;
            packet.Timeout = timeout;
            SendPacket(packet);
        }

        private void CleartoSendList()
        {
            LinkCommiunicate.ClearSendPacketList();
        }

        private int GetSendPacketListCount()
        {
            return LinkCommiunicate.SendPacketListCount;
        }

        /// <summary>
        /// Returns false without queueing when there is no channel or it is not connected.
        /// Otherwise it returns what the channel's SendPacket reports.
        /// </summary>
        private bool SendPacket(Packet packet, bool isSendNow = true)
        {
            if (LinkCommiunicate == null || !LinkCommiunicate.IsConnected)
            {
                return false;
            }
            return LinkCommiunicate.SendPacket(packet, isSendNow);
        }

        /// <summary>
        /// Batch form of SendPacket, with the same connection check. The list is handed to the
        /// channel in one call, as GetLinkDeviceInfo needs.
        /// </summary>
        private bool SendPackets(List<Packet> packets, bool isSendNow = true)
        {
            if (LinkCommiunicate == null || !LinkCommiunicate.IsConnected)
            {
                return false;
            }
            return LinkCommiunicate.SendPacket(packets, isSendNow);
        }

        /// <summary>
        /// Sends a bare command with no handler, retry or timeout set here, so nothing processes a
        /// reply.
        /// </summary>
        private bool SendCmdPacket(byte receiver, byte cmd)
        {
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, receiver, 0, cmd, NeedAck.NotAck, ref packet);
            return SendPacket(packet);
        }

        /// <summary>
        /// Sends len bytes of data from offset as the payload. As with the bare form, no handler is
        /// attached.
        /// </summary>
        private bool SendCmdPacket(byte receiver, byte cmd, byte[] data, long offset, long len)
        {
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, receiver, 0, cmd, data, offset, len, NeedAck.NotAck, ref packet);
            return SendPacket(packet);
        }

        /// <summary>
        /// Maps USB vendor and product IDs to a link type: two specific pairs give LinkPro, one
        /// gives LinkLite, and any other port is a plain serial port.
        /// </summary>
        private static LinkType GetLinkType(SerialPortDesc port)
        {
            if (port.VID == 0xf521 && (port.PID == 0xa5))
            {
                return LinkType.LinkPro;
            }
            else if (port.VID == 0x1234 && (port.PID == 0x5678))
            {
                return LinkType.LinkPro;
            }
            else if (port.VID == 0xF521 && port.PID == 0x5740)
            {
                return LinkType.LinkLite;
            }
            return LinkType.SerialPort;
        }

        /// <summary>
        /// Rebuilds the port list and returns how many ports it holds. Pro and Lite ports get
        /// numbered names by kind, while the open port keeps its stored name so an appended serial
        /// number survives. For example, two Pro ports, neither open, become "USBLINK-PRO[0] " and
        /// "USBLINK-PRO[1] ". Plain serial ports are listed unchanged.
        /// </summary>
        private int ScanLinkDeviceItems()
        {
            SerialPortDesc currLinkDevice = new SerialPortDesc();
            // The bound list is changed only through the dispatcher, both here and for each added
            // port.
            Application.Current.Dispatcher.Invoke(() =>
            {
                LinkSelectItems.Clear();

            });

            LinkDevices = SerialPortHelper.GetSerialPortList();
            if (LinkDevices.Count > 0)
            {
                int pro = 0;
                int lite = 0;

                SerialPortDesc ProLink = new SerialPortDesc();
                SerialPortDesc LiteLink = new SerialPortDesc();
                foreach (SerialPortDesc dev in LinkDevices)
                {
                    LinkType newTypr = GetLinkType(dev);

                    switch (newTypr)
                    {
                        case LinkType.LinkPro:
                            if (dev.PortName == CurrentLink.SerialPortDesc.PortName)
                            {
                                dev.FriendlyName = CurrentLink.SerialPortDesc.FriendlyName;
                            }
                            else
                            {
                                dev.FriendlyName = string.Format("USBLINK-PRO[{0}] ", pro);
                            }
                            ProLink = dev;
                            pro++;
                            break;
                        case LinkType.LinkLite:
                            if (dev.PortName == CurrentLink.SerialPortDesc.PortName)
                            {
                                dev.FriendlyName = CurrentLink.SerialPortDesc.FriendlyName;
                            }
                            else
                            {
                                dev.FriendlyName = string.Format("USBLINK-ST[{0}] ", lite);
                            }
                            LiteLink = dev;
                            lite++;
                            break;
                        case LinkType.SerialPort:
                            break;
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        LinkSelectItems.Add(dev);

                    });


                    if (dev.PortName == CurrentLink.SerialPortDesc.PortName)
                    {
                        currLinkDevice = dev;
                    }
                }

                // While disconnected the selector is emptied; when connected it points at the open
                // port's new entry, or at an empty descriptor if that port was not found.
                if (LinkCommiunicate.IsConnected == false)
                {
                    LinkDeviceSelected.Object = new SerialPortDesc();
                }
                else
                {
                    LinkDeviceSelected.Object = currLinkDevice;
                }

            }
            else
            {
                // With no ports, the selector shows the placeholder text that AutoOpenLink checks
                // for.
                LinkDeviceSelected.Content = "无可用端口";
            }
            return LinkSelectItems.Count;
        }

        /// <summary>
        /// Rejects a null port or one whose name is shorter than four characters, so "COM3" passes
        /// but an empty name does not. Pending sends are dropped first. Reselecting the open port
        /// returns true at once. A different port closes the current one and ends the device
        /// connection before opening the new one at 115200 baud.
        /// </summary>
        private bool OpenLink(SerialPortDesc port)
        {
            if (port == null || port.PortName.Length < 4)
            {
                return false;
            }

            CleartoSendList();
            if (LinkCommiunicate.IsConnected == true)
            {
                if (LinkCommiunicate.PortName == port.PortName)
                {
                    return true;
                }
                else
                {
                    CurrentLink.IsConnected = false;
                    LinkCommiunicate.Close();
                    if (TiFocEsc.IsConnected)
                    {
                        DeviceStatusChangeHandler(TiFocEsc, false);
                    }
                }
            }
            // On success the port becomes the current link, its type is set from the USB IDs, and
            // the status handler runs. On failure both the current link and the selector are
            // reset, and the user is told the port may be in use.
            if (LinkCommiunicate.Open(port.PortName, 115200) == true)
            {
                LinkDeviceSelected.Object = port;
                CurrentLink.SerialPortDesc = port;
                CurrentLink.LinkType = GetLinkType(port);
                LinkStatusChangeHandler(CurrentLink.SerialPortDesc.FriendlyName, true);
            }
            else
            {
                CurrentLink.SerialPortDesc = new SerialPortDesc();
                LinkDeviceSelected.Object = new SerialPortDesc();
                WindowsNotify(Status.Info, port.FriendlyName + " 切换失败，可能端口被占用");
                return false;
            }

            // After a successful switch, the device connection is always reset, since any device
            // found belonged to the previous link.
            DeviceStatusChangeHandler(null, false);
            return true;
        }

        /// <summary>
        /// Opens the selected port only while the port-connection page is current. A null selection
        /// or one with an empty port name is ignored.
        /// </summary>
        public void OnLinkSelected()
        {
            if (CurrentPageName != "端口连接")
            {
                return;
            }
            SerialPortDesc device = (SerialPortDesc)LinkDeviceSelected.Object;
            if (device != null && !string.IsNullOrEmpty(device.PortName))
            {
                OpenLink(device);
            }
        }



        /// <summary>
        /// Opens the selection left by scanning, unless the scan found no ports and set the
        /// placeholder text.
        /// </summary>
        private void AutoOpenLink()
        {

            if (ScanLinkDeviceItems() > 0)
            {
                if (LinkDeviceSelected.Content != "无可用端口")
                {
                    OnLinkSelected();
                }
            }
            else
            {
                LinkDeviceSelected.Content = "无可用端口";
            }
        }


        private void OnExitLoader()
        {
        }

        /// <summary>
        /// Asks the connected ESC device for its first status block; nothing is sent when it is not
        /// connected. No handler is attached.
        /// </summary>
        private void OnGetFocDeviceStatus1()
        {
            if (TiFocEsc.IsConnected == true)
            {
                SendCmdPacket(TiFocEsc.Address, FocCmd.GetStatus1);
            }
        }

        private void OnGetFocDeviceStatus2()
        {
            if (TiFocEsc.IsConnected == true)
            {
                SendCmdPacket(TiFocEsc.Address, FocCmd.GetStatus2);
            }
        }


        /// <summary>
        /// Sends a GetStatus for the 16-bit index in little-endian order through SendCmdPacket, so
        /// no handler, retries or timeout are set.
        /// </summary>
        private void GetStatus(byte addr, ushort index)
        {
            byte[] data = new byte[2];
            data[0] = (byte)index;
            data[1] = (byte)(index >> 8);
            SendCmdPacket(addr, GenericCmd.GetStatus, data, 0, 2);
        }

        /// <summary>
        /// Same layout as SetDeviceStatus but with no handler. Data must not be null, because
        /// List.AddRange throws on null.
        /// </summary>
        private void SetStatus(byte addr, ushort index, List<byte> data)
        {
            List<byte> param = new List<byte>();
            param.Add((byte)index);
            param.Add((byte)(index >> 8));
            param.AddRange(data);
            SendCmdPacket(addr, GenericCmd.SetStatus, param.ToArray(), 0, param.Count);
        }

        /// <summary>
        /// Reads a status index from the ESC device only while it is connected.
        /// </summary>
        private void GetFocStatus(ushort index)
        {
            if (TiFocEsc.IsConnected == true)
            {
                GetStatus(TiFocEsc.Address, index);
            }
        }
    }
}
