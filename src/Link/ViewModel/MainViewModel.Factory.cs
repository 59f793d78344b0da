/*
 * Runs metering mode, which sends a command for one plot item and plots the 2-byte samples the
 * device streams back. FactoryModeInit builds the bound controls, the 100 ms plot timer, the list
 * of value formats and the plot items. OnFactoryMonitorSend sends a packet built from the selected
 * item's hex fields and then calls FactoryMonitorEnter. That pauses normal unpacking and starts
 * the timer, so PlotTimer_Elapsed can drain the raw receive queue into that item's series. After
 * 20 ticks with no data, FactoryMonitorExit restores normal operation. OnFormatConvert converts
 * between typed values and hex bytes, and DebugPlotItemsSelected is the selection that sending,
 * syncing and plotting all read.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;

namespace Link.ViewModel
{
    public partial class MainViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Created in FactoryModeInit with a 100 ms interval. It runs only between
        /// FactoryMonitorEnter, which starts it, and FactoryMonitorExit, which stops it.
        /// </summary>
        private System.Timers.Timer PlotTimer; //绘图定时器

        private System.Threading.Thread ThreadRecorder;
        private System.Threading.Thread ThreadScript;
        private string ChartLogDirRoot;
        private string ChartLogDir;
        private string ChartLogFileName;
        private string ChartLogFileFullName;
        private EscLink.Views.EscDebugger escDebuggerWindow;
        private bool IsDownloadToLink;
        private string FirmwaresRoot;
        private string ProductFirmwaresDir;
        public List<NavigatePage> Pages { get; private set; }
        private object page;
        private string AppRootPath;
        private System.Threading.Thread ThreadTimer;
        private Update.UpdateHelper updateHelper;
        private string LocalUpdateFwPath;

        #region 计量模式
        /// <summary>
        /// Its Content is the format name passed to both converters in OnFormatConvert. It starts
        /// as "iq24", one of the names added to ValueFormatList.
        /// </summary>
        public Link.Control.BaseControl FormatSelected { get; set; }
        public Link.Control.BaseControl BtnConverterFormat { get; set; }
        /// <summary>
        /// The left box holds the typed value as text. The right box holds the bytes as
        /// space-separated uppercase hex, and that right-hand text is what syncing copies into a
        /// plot item's Data.
        /// </summary>
        public Link.Control.BaseControl TxtConverterLeft { get; set; }
        public Link.Control.BaseControl TxtConverterRight { get; set; }
        public Link.Control.BaseControl ChkSyncToSelected { get; set; }
        public Link.Control.BaseControl FactoryMonitorSend { get; set; }
        public Link.Control.BaseControl FactoryMonitorSelected { get; set; }
        /// <summary>
        /// Both counters are reset to zero by FactoryMonitorEnter and incremented on each timer
        /// tick that receives data.
        /// </summary>
        public Link.Control.BaseControl FactoryMonitorByteCount { get; set; } = null;
        public Link.Control.BaseControl FactoryMonitorPointCount { get; set; } = null;

        /// <summary>
        /// Must run before any of these controls, commands or the timer are used. It fills
        /// ValueFormatList and DebugPlotItems, and it reads AppConfig.
        /// </summary>
        public void FactoryModeInit()
        {
            FactoryMonitorSelected = new Link.Control.BaseControl("曲线选中事件")
            {
                Command = new RelayCommand<System.Windows.Controls.SelectionChangedEventArgs>(OnFactoryMonitorSelected, false),
            };
            FactoryMonitorSend = new Link.Control.BaseControl("发送")
            {
                Command = new RelayCommand<string>(OnFactoryMonitorSend, false),
            };
            FactoryMonitorByteCount = new Link.Control.BaseControl("接收字节")
            {
                Value = 0,
            };
            FactoryMonitorPointCount = new Link.Control.BaseControl("有效点位")
            {
                Value = 0,
            };
            ChkSyncToSelected = new Link.Control.BaseControl("同步到选中")
            {
                IsChecked = false,
            };
            TxtConverterLeft = new Link.Control.BaseControl("");
            TxtConverterRight = new Link.Control.BaseControl("");
            FormatSelected = new Link.Control.BaseControl("iq24");
            BtnConverterFormat = new Link.Control.BaseControl()
            {
                Command = new RelayCommand<string>(OnFormatConvert, false),
            };
            #region 初始化计量模式绘图定时器   
            // The timer is only configured here, not started. At a 100 ms interval, the
            // 20-empty-tick limit in PlotTimer_Elapsed comes to about 2 seconds of silence.
            PlotTimer = new System.Timers.Timer();
            PlotTimer.Interval = 100;
            PlotTimer.Elapsed += PlotTimer_Elapsed;
            #endregion
            #region 初始化设备计量模式绘图列表

            // These are the format names offered for conversion. OnFormatConvert passes the chosen
            // name as a string to StringToBytes or ArrayToObject.
            ValueFormatList.Add("byte");
            ValueFormatList.Add("int16");
            ValueFormatList.Add("int24");
            ValueFormatList.Add("int32");
            ValueFormatList.Add("uint16");
            ValueFormatList.Add("uint24");
            ValueFormatList.Add("uint32");
            ValueFormatList.Add("single");
            ValueFormatList.Add("double");
            ValueFormatList.Add("iq22");
            ValueFormatList.Add("iq24");
            ValueFormatList.Add("string");

            // Saved plot items are loaded only when the configuration is available.
            if (this.AppConfig.Available)
            {
                foreach (Model.DebugPolt.DebugPlotItem item in AppConfig.Setting.PlotList)
                {
                    DebugPlotItems.Add(item);
                }
            }
            // This fallback is used when nothing was loaded, either because the config was
            // unavailable or its list was empty. It adds eight built-in items, all with address
            // 0x01 and command 0xE2, and only the first has IsDraw set.
            if (DebugPlotItems.Count < 1)
            {
                DebugPlotItems.Add(new Model.DebugPolt.DebugPlotItem()
                {
                    Title = "转速",
                    Address = "0x01",
                    Cmd = "0xE2",
                    Param = "0x0005",
                    Data = "00 00 00 00",
                    IsDraw = true,
                });
                DebugPlotItems.Add(new Model.DebugPolt.DebugPlotItem()
                {
                    Title = "曲线1",
                    Address = "0x01",
                    Cmd = "0xE2",
                    Param = "0x0002",
                    Data = "00 00 00 00",
                    IsDraw = false,
                });
                DebugPlotItems.Add(new Model.DebugPolt.DebugPlotItem()
                {
                    Title = "曲线2",
                    Address = "0x01",
                    Cmd = "0xE2",
                    Param = "0x0003",
                    Data = "0x00 0x00 0x00 0x00",
                    IsDraw = false,
                });
                DebugPlotItems.Add(new Model.DebugPolt.DebugPlotItem()
                {
                    Title = "曲线3",
                    Address = "0x01",
                    Cmd = "0xE2",
                    Param = "0x0004",
                    Data = "00 00 00 00",
                    IsDraw = false,
                });
                DebugPlotItems.Add(new Model.DebugPolt.DebugPlotItem()
                {
                    Title = "曲线4",
                    Address = "0x01",
                    Cmd = "0xE2",
                    Param = "0x0004",
                    Data = "00 00 00 00",
                    IsDraw = false,
                });
                DebugPlotItems.Add(new Model.DebugPolt.DebugPlotItem()
                {
                    Title = "曲线5",
                    Address = "0x01",
                    Cmd = "0xE2",
                    Param = "0x0004",
                    Data = "00 00 00 00",
                    IsDraw = false,
                });
                DebugPlotItems.Add(new Model.DebugPolt.DebugPlotItem()
                {
                    Title = "曲线6",
                    Address = "0x01",
                    Cmd = "0xE2",
                    Param = "0x0004",
                    Data = "00 00 00 00",
                    IsDraw = false,
                });
                DebugPlotItems.Add(new Model.DebugPolt.DebugPlotItem()
                {
                    Title = "曲线7",
                    Address = "0x01",
                    Cmd = "0xE2",
                    Param = "0x0004",
                    Data = "00 00 00 00",
                    IsDraw = false,
                });
            }
            // Indexing [0] is safe because the fallback above guarantees at least one item.
            DebugPlotItemsSelected = DebugPlotItems[0];

            #endregion
        }

        /// <summary>
        /// For "left", the typed value is encoded in the selected format and shown as hex: bytes
        /// 0x0A, 0xFF give "0A FF " with a trailing space. For "right", the hex text is parsed to
        /// bytes and decoded in that format. Any other direction converts nothing but still reaches
        /// the sync step. Each validation failure warns and returns before syncing. Exceptions from
        /// the converters are caught and shown as a warning.
        /// </summary>
        void OnFormatConvert(string direction)
        {
            object value = new object();
            List<byte> res = new List<byte>();
            string result = "";
            string fmt = FormatSelected.Content;
            try
            {
                switch (direction)
                {
                    case "left":
                        if (string.IsNullOrEmpty(TxtConverterLeft.Content))
                        {
                            WindowsNotify(Status.Warning, "左边值不能为空");
                            return;
                        }
                        if (false == TestConfigration.TestConfig.StringToBytes(TxtConverterLeft.Content, fmt, ref res))
                        {
                            WindowsNotify(Status.Warning, "转换失败");
                            return;
                        }
                        foreach (byte b in res)
                        {
                            result += b.ToString("X2") + " ";
                        }
                        TxtConverterRight.Content = result;
                        break;
                    case "right":
                        if (string.IsNullOrEmpty(TxtConverterRight.Content))
                        {
                            WindowsNotify(Status.Warning, "右边值不能为空");
                            return;
                        }
                        // HexStringToBytes returns the count of parsed bytes, so zero or less
                        // means nothing usable was parsed.
                        if (LinkUtils.Converter.HexStringToBytes(TxtConverterRight.Content, ref res) <= 0)
                        {
                            WindowsNotify(Status.Warning, "字节转换失败");
                            return;
                        }

                        if (false == TestConfigration.TestConfig.ArrayToObject(res.ToArray(), 0, res.Count, fmt, ref value))
                        {
                            WindowsNotify(Status.Warning, "数据转换失败");
                            return;
                        }
                        TxtConverterLeft.Content = value.ToString();
                        break;
                    default:
                        break;
                }
                // Syncing copies the right-hand hex text after either direction. Every item whose
                // Title equals the selected item's Title receives it, so items sharing a title are
                // all updated.
                if (ChkSyncToSelected.IsChecked == true)
                {
                    if (DebugPlotItemsSelected != null)
                    {
                        foreach (Model.DebugPolt.DebugPlotItem item in DebugPlotItems)
                        {
                            if (item.Title == DebugPlotItemsSelected.Title)
                            {
                                item.Data = TxtConverterRight.Content;
                                DebugPlotItemsSelected.Data = TxtConverterRight.Content;
                            }
                        }
                        // Refresh is queued on the plot list's dispatcher so the list re-reads the
                        // edited Data values.
                        this.escDebuggerWindow.DebugPlot.Dispatcher.BeginInvoke(new Action(() => { this.escDebuggerWindow.DebugPlot.Items.Refresh(); }));

                    }
                    else
                    {

                        WindowsNotify(Status.Warning, "当前无选中的项目，无法同步");
                    }
                }
            }
            catch (Exception ex)
            {
                WindowsNotify(Status.Warning, "数据转换异常：" + ex.Message);
            }
        }

        /// <summary>
        /// The selection is cleared first, so deselecting everything, or picking something that is
        /// not a DebugPlotItem, leaves it null.
        /// </summary>
        void OnFactoryMonitorSelected(System.Windows.Controls.SelectionChangedEventArgs e)
        {
            DebugPlotItemsSelected = null;

            if (e.AddedItems.Count == 0) return;
            if (e.AddedItems[0] is Model.DebugPolt.DebugPlotItem)
            {
                DebugPlotItemsSelected = (Model.DebugPolt.DebugPlotItem)e.AddedItems[0];
            }
        }


        /// <summary>
        /// 计量模式参数监控串口发送
        /// </summary>
        /// <param name="value"></param>
        void OnFactoryMonitorSend(string value)
        {
            // Nothing is sent when no item is selected.
            if (DebugPlotItemsSelected != null)
            {
                Helpers.Protocol.Packet packet = new Helpers.Protocol.Packet();
                List<byte> payload = new List<byte>();
                List<byte> data = new List<byte>();
                List<byte> esc_addr = new List<byte>();

                // Address and Cmd must each parse to exactly one byte, and Param to exactly two.
                // Any other count warns and aborts.
                if (LinkUtils.Converter.HexStringToBytes(this.DebugPlotItemsSelected.Address, ref esc_addr) != 1)
                {
                    WindowsNotify(Status.Warning, DebugPlotItemsSelected.Title + "无法转换地址段，请检查输入");
                    return;
                }
                List<byte> cmdCode = new List<byte>();
                if (LinkUtils.Converter.HexStringToBytes(this.DebugPlotItemsSelected.Cmd, ref cmdCode) != 1)
                {
                    WindowsNotify(Status.Warning, DebugPlotItemsSelected.Title + "无法转换命令段，请检查输入");
                    return;
                }
                List<byte> data_addr = new List<byte>();
                if (LinkUtils.Converter.HexStringToBytes(this.DebugPlotItemsSelected.Param, ref data_addr) != 2)
                {
                    WindowsNotify(Status.Warning, DebugPlotItemsSelected.Title + "无法转换指令段，请检查输入");
                    return;
                }
                // The two parsed Param bytes are swapped, so the second parsed byte goes first in
                // the payload.
                payload.AddRange(new byte[] { data_addr[1], data_addr[0] }); //dataAddr
                // Data text shorter than two characters adds no data bytes. A parse that yields
                // zero bytes also adds nothing, while a negative result aborts.
                if (DebugPlotItemsSelected.Data.Length >= 2)  //发送数据
                {

                    if (LinkUtils.Converter.HexStringToBytes(this.DebugPlotItemsSelected.Data, ref data) < 0)
                    {
                        WindowsNotify(Status.Warning, DebugPlotItemsSelected.Title + "无法转换数据段，请检查");
                        return;
                    }
                    payload.AddRange(data);
                }
                // The packet goes from the host to the parsed address with the parsed command byte
                // and no ack requested.
                Helpers.Protocol.ProtocolHelper.CreatPacket(Helpers.Protocol.Addr.Host, esc_addr[0], 0x00, cmdCode[0], payload.ToArray(), 0, payload.Count, Helpers.Protocol.NeedAck.NotAck, ref packet);
                // There is no handler, no retry and no timeout, so the reply is not matched here.
                // The device's stream is collected by the plot timer that FactoryMonitorEnter
                // starts next.
                packet.Handler = null;
                packet.Retry = 0;
                packet.Timeout = 0;
                SendPacket(packet, true);
                FactoryMonitorEnter();
            }

        }

        /// <summary>
        /// Each send restarts monitoring. The counters are reset, and the series named after the
        /// selected item's Title is created on axis "S1Y1" or emptied if it already exists. The
        /// index is reset, and the timeout count is zeroed before the timer starts.
        /// </summary>
        void FactoryMonitorEnter()
        {
            FactoryMonitorByteCount.Value = 0;
            FactoryMonitorPointCount.Value = 0;
            if (DevicePlot.SeriesExist(DebugPlotItemsSelected.Title) == false)
            {
                var series = new OxyPlot.Series.LineSeries { Title = DebugPlotItemsSelected.Title, LineStyle = OxyPlot.LineStyle.Solid, MarkerType = OxyPlot.MarkerType.None, YAxisKey = "S1Y1" };
                series.CanTrackerInterpolatePoints = false;
                DevicePlot.AddSeries(series);
            }
            else
            {
                DevicePlot.ClearSeriesData(DebugPlotItemsSelected.Title, true);
            }
            DevicePlot.ResetIndex(0);
            // Normal packet unpacking is paused so the received bytes stay in the raw queue for
            // PlotTimer_Elapsed to read. Recording is disabled and auto-detection is stopped for
            // the same period.
            LinkCommiunicate.PauseUnpack = true;
            BtnRecordEnable.IsEnabled = false;
            this.ChkStopAutoDetec.IsChecked = true;
            PlotTimeOut = 0;
            PlotTimer.Start();
        }

        /// <summary>
        /// Reverses FactoryMonitorEnter. It is called from PlotTimer_Elapsed, so it runs on the
        /// timer's thread.
        /// </summary>
        void FactoryMonitorExit()
        {
            PlotTimer.Stop();
            LinkCommiunicate.PauseUnpack = false;
            BtnRecordEnable.IsEnabled = true;
            ChkStopAutoDetec.IsChecked = false;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread. Each tick takes everything
        /// in the receive queue and appends it to Recievedbuf, where an odd trailing byte waits for
        /// the next tick. A sample is a byte with its top bit set followed by one with its top bit
        /// clear; the value is the first byte's low 7 bits shifted left by 7, ORed with the second
        /// byte. A ret of zero or less counts toward the 20-tick timeout.
        /// </summary>
        private void PlotTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            List<byte> recvData = new List<byte>();
            int count = LinkCommiunicate.GetReceivedQueueCount();
            int ret = LinkCommiunicate.GetReceivedQueue(count, ref recvData);
            if (ret > 0)
            {
                FactoryMonitorByteCount.Value += recvData.Count;
                Recievedbuf.AddRange(recvData);
                PlotTimeOut = 0;
                List<double> pointValue = new List<double>();
                while (Recievedbuf.Count >= 2)
                {
                    ushort pointvalue = 0;
                    byte Byte0 = Recievedbuf[0];
                    byte Byte1 = Recievedbuf[1];
                    // Example: 0x81 0x05 gives (0x01 << 7) | 0x05 = 133. Values range from 0 to
                    // 16383.
                    if (((Byte0 & 0x080) != 0) && ((Byte1 & 0x080) == 0))
                    {
                        pointvalue = (ushort)(((Byte0 & 0x7f) << 7 | Byte1));
                        pointValue.Add(pointvalue);
                        Recievedbuf.RemoveRange(0, 2);
                    }
                    else
                    {
                        // A byte that cannot start a valid pair is dropped on its own, so decoding
                        // resynchronises after a lost byte.
                        Recievedbuf.RemoveAt(0);
                    }
                }
                FactoryMonitorPointCount.Value += pointValue.Count;
                DevicePlot.AddSeriesData(DebugPlotItemsSelected.Title, pointValue, true);

            }
            else
            {
                PlotTimeOut++;
                // About 2 seconds without data at the 100 ms interval ends monitoring.
                if (PlotTimeOut >= 20)
                {
                    FactoryMonitorExit();
                }
            }

        }

        #endregion


    }
}
