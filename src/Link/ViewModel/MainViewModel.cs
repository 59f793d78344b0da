using System;
using System.IO;
using System.Text;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using TiFocDevices;

namespace Link.ViewModel
{
    using GalaSoft.MvvmLight;
    using System.Windows;

    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public partial class MainViewModel : ViewModelBase
    {
        #region XAML
        /// <summary>
        /// Maps the license state onto the text of TXTLicenseResult; a value not listed falls to
        /// default and leaves the current text unchanged.
        /// </summary>
        private void SetLicenseStatus(LicenseStatus status)
        {
            switch (status)
            {
                case LicenseStatus.None:
                    // None shows N/A; License_DeviceStatusChangeHandler also falls back to this
                    // state on a disconnect or an unrecognised device license state.
                    TXTLicenseResult.Content = "N/A";
                    break;
                case LicenseStatus.LicenseNone:
                    TXTLicenseResult.Content = "未激活";
                    break;
                case LicenseStatus.Licensing:
                    TXTLicenseResult.Content = "激活中";
                    break;
                case LicenseStatus.LicenseOK:
                    TXTLicenseResult.Content = "已激活";
                    break;
                case LicenseStatus.LicenseFail:
                    TXTLicenseResult.Content = "激活失败";
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Called when activation succeeds; BtnStartLicense is re-enabled only while
        /// IsLicenseEnable is set, otherwise its enabled state is left as it was.
        /// </summary>
        private void LicenseSuccess()
        {
            SetLicenseStatus(LicenseStatus.LicenseOK);
            if (this.IsLicenseEnable)
            {
                this.BtnStartLicense.IsEnabled = true;
            }
        }
        /// <summary>
        /// Mirrors LicenseSuccess but shows the failed state; both paths share the IsLicenseEnable
        /// guard before BtnStartLicense can be pressed again.
        /// </summary>
        private void LicenseFail()
        {
            SetLicenseStatus(LicenseStatus.LicenseFail);
            if (this.IsLicenseEnable)
            {
                this.BtnStartLicense.IsEnabled = true;
            }
        }
        /// <summary>
        /// Appends one CSV row describing a license attempt to License.csv inside LogDirectoryBase,
        /// creating the directory and the header on first use. The eight fields line up with the
        /// eight header columns written by CreatLicenseFile, and like the header each field ends
        /// with a comma, so every line carries a trailing empty column.
        /// </summary>
        private void SaveLicenseLog(bool success)
        {
            string fileNameStr;
            string dirStr;
            string logStr = "";
            dirStr = this.LogDirectoryBase + "\\";//系统日志路径
            fileNameStr = dirStr + "License.csv";//记录文件路径
            // The directory has to exist before the header write in CreatLicenseFile and the
            // append below, because File.AppendAllText throws when the directory is missing.
            if (!Directory.Exists(dirStr))
            {//如果日志目录不存在就创建
                Directory.CreateDirectory(dirStr);
            }
            // The header is written only when the file does not exist yet, so later calls add rows
            // under the same header.
            if (!File.Exists(fileNameStr))
            {//文件不存在，则创建文件，并且写入文件头
                CreatLicenseFile(fileNameStr);
            }
            // The boolean becomes the literal PASS or FAIL in the result column.
            string res = success ? "PASS" : "FAIL";
            // Fields come from the bound controls' current Content, so the row reflects what the
            // license page shows at the moment of the call; LicenseRequestTime and the current
            // time use the default DateTime string format.
            logStr += this.LicenseRequestTime.ToString() + ",";
            logStr += DateTime.Now.ToString() + ",";
            logStr += this.TXTLicenseLimit.Content + ",";
            logStr += this.TXTLicenseCount.Content + ",";
            logStr += res + ",";
            logStr += this.ProductHwMajor.Content + ",";
            logStr += this.ProductAppVer.Content + ",";
            logStr += this.ProductSN.Content + ",";

            File.AppendAllText(fileNameStr, logStr + Environment.NewLine, Encoding.UTF8);

        }
        /// <summary>
        /// Writes the header line for the license log: request time, activation time, remaining
        /// count, activation count, result, hardware version, firmware version and serial number,
        /// in the same order as the fields written by SaveLicenseLog.
        /// </summary>
        private void CreatLicenseFile(string path)
        {
            string head = "";
            head += "请求时间,";
            head += "激活时间,";
            head += "剩余次数,";
            head += "激活次数,";
            head += "激活结果,";
            head += "硬件版本,";
            head += "固件版本,";
            head += "序列号,";

            File.AppendAllText(path, head + Environment.NewLine, Encoding.UTF8);
        }

        /// <summary>
        /// Switches the license panel between online and offline layouts. Enabling hides the
        /// connect button and password box with Collapsed, which frees their layout space, and
        /// shows the server status; disabling brings them back, resets the result text to N/A and
        /// hides the status with Hidden, which keeps its space reserved.
        /// </summary>
        private void LicenseUIEnable(bool enable)
        {
            if (enable)
            {
                this.BtnConnectToServer.Visibility = Visibility.Collapsed;
                this.TxtPassWord.Visibility = Visibility.Collapsed;

                this.TXTServerStatus.IsEnabled = true;
                this.TXTServerStatus.Content = "在线";
                this.TXTServerStatus.Visibility = Visibility.Visible;
            }
            else
            {
                this.BtnConnectToServer.Visibility = Visibility.Visible;
                this.TxtPassWord.Visibility = Visibility.Visible;
                this.TXTLicenseResult.Content = "N/A";

                this.TXTServerStatus.IsEnabled = false;
                this.TXTServerStatus.Content = "离线";
                this.TXTServerStatus.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// 设备连接状态发生变化接口
        /// </summary>
        /// <param name="device"></param>
        /// <param name="isConnected"></param>
        private void License_DeviceStatusChangeHandler(object device, bool isConnected)
        {
            // Only a connected, non-null device can report a license state; a disconnect, or a
            // connected device whose IsNoLicense is neither LicenseNone nor LicenseOK, drops
            // through to the None state at the end.
            if (isConnected)//连上了
            {
                if (device == null)
                {
                    return;
                }
                // The argument is cast directly, so any non-null device passed here has to be a
                // TiFocDevice.
                var dev = (TiFocDevice)device;
                if (dev.IsNoLicense == TiFocDevice.EscLicenseStatus.LicenseNone)
                {
                    SetLicenseStatus(LicenseStatus.LicenseNone);
                    return;
                }
                if (dev.IsNoLicense == TiFocDevice.EscLicenseStatus.LicenseOK)
                {
                    SetLicenseStatus(LicenseStatus.LicenseOK);
                    return;
                }
            }
            SetLicenseStatus(LicenseStatus.None);
        }


        #endregion

        #region Tools
        public Control.BaseControl BtnCanHubLog { get; set; }
        public Control.BaseControl BtnMD5Calc { get; set; }

        public Control.BaseControl BtnOpenLisence { get; set; }
        /// <summary>
        /// Creates the three tool buttons and wires each RelayCommand to its handler; the
        /// open-license button starts enabled and is disabled by OnOpenLisence once the window is
        /// shown.
        /// </summary>
        public void ToolsInit()
        {
            this.BtnCanHubLog = new Control.BaseControl("CanHub Log分析工具")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnBtnCanHubLog, false),
            };
            // The MD5 button starts with empty text; OnBtnMD5Calc later replaces its Content with
            // the computed digest.
            this.BtnMD5Calc = new Control.BaseControl("")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnBtnMD5Calc, false),
            };
            this.BtnOpenLisence = new Control.BaseControl("")
            {
                IsEnabled = true,
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnOpenLisence, false)
            };
        }
        /// <summary>
        /// Opens the license window non-modally with Show, so the main window stays usable, and
        /// disables the open button so the command cannot create another window. It then replays
        /// the current connection state of TiFocEsc through License_DeviceStatusChangeHandler so
        /// the result label matches the device's present license state.
        /// </summary>
        void OnOpenLisence()
        {
            this.licenseWindow  = new EscLink.Views.LicenseWindow(this.mainViewModel);
            this.BtnOpenLisence.IsEnabled = false;
            this.licenseWindow.Show();

            //重置UI
            License_DeviceStatusChangeHandler(this.TiFocEsc,this.TiFocEsc.IsConnected);

        }

        /// <summary>
        /// Starts the log viewer executable from the application's base directory when the file
        /// exists, otherwise shows a warning with the path that was checked; the process is started
        /// and not waited on.
        /// </summary>
        void OnBtnCanHubLog()
        {
            var path = AppContext.BaseDirectory + "\\ALROTIX-LogViewer.exe";
            if (File.Exists(path))
            {
                Process p = new Process();
                p.StartInfo = new ProcessStartInfo(path);
                p.Start();
            }
            else
            {
                this.WindowsNotify(Status.Warning, "未找到文件:" + path);
            }

        }
        /// <summary>
        /// Lets the user pick a file, computes its MD5 with LinkUtils.MD5Calc and shows the digest
        /// on the button and in the clipboard. Cancelling the dialog yields null or false, which
        /// skips all of it.
        /// </summary>
        void OnBtnMD5Calc()
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                LinkUtils.MD5Calc md5Calc = new LinkUtils.MD5Calc();
                // The old digest is cleared before hashing, so a failed computation leaves the
                // button empty instead of showing the previous file's hash.
                this.BtnMD5Calc.Content = "";
                try
                {
                    var bytes = md5Calc.GetMD5HashBytes(openFileDialog.FileName);
                    var md5 = "";
                    // Each byte becomes two upper-case hex digits, e.g. bytes 0x0A and 0xFF give
                    // 0AFF, so a 16-byte MD5 digest yields 32 characters.
                    foreach (var item in bytes)
                    {
                        md5 += item.ToString("X2");
                    }
                    this.BtnMD5Calc.Content = md5;
                    Clipboard.SetText(md5);
                    this.WindowsNotify(Status.Succeess, "MD5结果已复制到剪切板");
                }
                catch
                {
                    // Any exception from hashing, hex conversion or the clipboard call is caught
                    // here and reported with the file name; nothing is rethrown.
                    this.WindowsNotify(Status.Warning, "计算MD5失败" + openFileDialog.FileName);
                }
            }
        }

        #endregion

        #region DeviceStatus

        public Control.BaseControl PageDeviceStatus { get; set; }
        public Control.BaseControl BtnRecordEnable { get; set; }
        public Control.BaseControl BtnRecordRunning { get; set; }
        public Control.BaseControl BtnRecordData { get; set; }
        public Control.BaseControl BtnGetDevicesStatus { get; set; }
        public Control.BaseControl BtnRecordDataSaveAs { get; set; }
        public Control.BaseControl PlotCache { get; set; }
        public Control.BaseControl TxtFocStatus { get; set; }
        public Control.BaseControl TxtFocPPM { get; set; }
        public Control.BaseControl TxtFocRpmTarget { get; set; }
        public Control.BaseControl TxtFocRpm { get; set; }
        public Control.BaseControl TxtFocVoltage { get; set; }
        public Control.BaseControl TxtFocCurrent { get; set; }
        public Control.BaseControl TxtFocTMos { get; set; }
        public Control.BaseControl TxtFocTCap { get; set; }
        public Control.BaseControl TxtFocVsFactor { get; set; }
        public Control.BaseControl TxtFocPhaseCurrent { get; set; }
        public Control.BaseControl TxtFocLoadStatus { get; set; }
        public Control.BaseControl TxtFocAcceleration { get; set; }
        public Control.BaseControl TxtFocPpmErrCnt { get; set; }
        public Control.BaseControl TxtFocCommErrCnt { get; set; }
        public Control.BaseControl TxtFocErrorInfo { get; set; }
        public Control.BaseControl CheckRecordToFile { get; set; }
        public Control.BaseControl BtnPlotClear { get; set; }
        public Control.BaseControl RadioControlGroup { get; set; }
        public Control.BaseControl RadioVoltageGroup { get; set; }
        public Control.BaseControl RadioTemperatureGroup { get; set; }
        public Control.BaseControl CheckPlotCommon { get; set; }
        public Control.BaseControl CheckPlotReset { get; set; }
        public Control.BaseControl CheckPlotFit { get; set; }
        public Control.BaseControl CheckPlotPPMRPM { get; set; }
        public Control.BaseControl CheckPlotVolCur { get; set; }
        public Control.BaseControl CheckPlotTemp { get; set; }
        public Control.BaseControl CheckPlotPPM { get; set; }
        public Control.BaseControl CheckPlotTargetRPM { get; set; }
        public Control.BaseControl CheckPlotCurrentRPM { get; set; }
        public Control.BaseControl CheckPlotVoltage { get; set; }
        public Control.BaseControl CheckPlotCurrent { get; set; }
        public Control.BaseControl CheckPlotTMos { get; set; }
        public Control.BaseControl CheckPlotTCap { get; set; }
        public Control.BaseControl CheckPlotPhaseCurrent { get; set; }
        public Control.BaseControl CheckPlotVs { get; set; }
        public Control.BaseControl TxtPlotFPS { get; set; }
        public Control.BaseControl BtnOpenDebuggerWindow { get; set; }
        public Control.BaseControl FocCtrl1 { get; set; }
        public Control.BaseControl BtnFocDebugMode { get; set; }
        public Control.BaseControl BtnFocPIDMode { get; set; }
        public Control.BaseControl TxtFocSpeedKp { get; set; }
        public Control.BaseControl TxtFocSpeedKi { get; set; }
        public Control.BaseControl TxtFocCurrentKp { get; set; }
        public Control.BaseControl TxtFocCurrentKi { get; set; }
        public Control.BaseControl BtnFocGetPid { get; set; }
        public Control.BaseControl BtnFocSetPid { get; set; }
        public Control.BaseControl TxtFocPPMInput { get; set; }
        public Control.BaseControl TxtFocPPMStep { get; set; }
        public Control.BaseControl SliderFocPPM { get; set; }
        public Control.BaseControl ChkPPMSync { get; set; }
        public Control.BaseControl BtnSetPPM { get; set; }
        public Control.BaseControl BtnLoadScript { get; set; }
        public Control.BaseControl BtnExeScript { get; set; }
        public Control.BaseControl BtnSaveScriptLog { get; set; }
        public Control.BaseControl BtnScriptClearLog { get; set; }

        /// <summary>
        /// Created once in DeviceStatusInit and settable only inside the class; the recorder loop
        /// pushes every received sample into it.
        /// </summary>
        public PlotViewModel.PlotView DevicePlot { private set; get; }
        /// <summary>
        /// StepList, ScriptButtonList and ScriptButtonLog are all created empty in
        /// DeviceStatusInit.
        /// </summary>
        public ObservableCollection<ItemList.TestItem> StepList { set; get; }
        public ObservableCollection<Control.BaseControl> ScriptButtonList { set; get; }
        public ObservableCollection<ItemList.TestItem> ScriptButtonLog { set; get; }

        /// <summary>
        /// Builds every control on the device monitoring page, sets the plot axis ranges and
        /// subscribes to the page-switch event. The controls get their starting enabled, checked
        /// and visible states here, which IsDeviceMonitorEnable and the recorder loop then change.
        /// </summary>
        public void DeviceStatusInit()
        {
            this.PageDeviceStatus = new Control.BaseControl() { IsEnabled = false };

            this.DevicePlot = new PlotViewModel.PlotView();

            // Axis ranges come from AppConfig only when it is available; otherwise DevicePlot
            // keeps the ranges its constructor gives it.
            if (AppConfig.Available)
            {
                // A zero maximum on any of the Y1, Y2 or X1 axes is treated as an unset
                // configuration and fixed defaults are used: X 0 to 500, Y1 0 to 5000, Y2 0 to
                // 200.
                if (AppConfig.Setting.PlotY1Maximum == 0 || AppConfig.Setting.PlotY2Maximum== 0 || AppConfig.Setting.PlotX1Maximum == 0)
                {
                    this.DevicePlot.S1X1_ActualMinimum = 0.0;
                    this.DevicePlot.S1X1_ActualMaximum = 500.0;

                    this.DevicePlot.S1Y1_ActualMinimum = 0.0;
                    this.DevicePlot.S1Y1_ActualMaximum = 5000.0;

                    this.DevicePlot.S1Y2_ActualMinimum = 0.0;
                    this.DevicePlot.S1Y2_ActualMaximum = 200.0;
                }
                else
                {
                    // The X axis starts at 0 and spans the configured width, e.g. PlotX1Minimum
                    // 100 and PlotX1Maximum 600 give an X range of 0 to 500; the Y ranges are
                    // copied as configured.
                    var count = AppConfig.Setting.PlotX1Maximum - AppConfig.Setting.PlotX1Minimum;
                    this.DevicePlot.S1X1_ActualMinimum = 0.0;
                    this.DevicePlot.S1X1_ActualMaximum = count;

                    this.DevicePlot.S1Y1_ActualMinimum = AppConfig.Setting.PlotY1Minimum;
                    this.DevicePlot.S1Y1_ActualMaximum = AppConfig.Setting.PlotY1Maximum;

                    this.DevicePlot.S1Y2_ActualMinimum = AppConfig.Setting.PlotY2Minimum;
                    this.DevicePlot.S1Y2_ActualMaximum = AppConfig.Setting.PlotY2Maximum;
                }

            }


            //状态显示使能
            this.BtnRecordEnable = new Control.BaseControl("记录使能")
            {
                Content = "20",
                Value = 20,

                IsEnabled = true,
            };
            //按钮一，暂停记录/继续记录
            this.BtnRecordRunning = new Control.BaseControl("暂停记录")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnRecodingEnable, false),
                IsChecked = false,

                IsEnabled = true,
            };

            // Starts disabled; IsDeviceMonitorEnable enables it once a suitable device is
            // connected, and its IsChecked flag is what the recorder loop reads to decide whether
            // samples go into DataRecordItems.
            this.BtnRecordData = new Control.BaseControl("开始记录")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnRecordingData, false),
                Content = "开始记录",

                IsEnabled = false,
                Value = 0,
            };
            // Save-as stays disabled while recording; OnRecordingData enables it only after a
            // recording has been stopped and flushed.
            this.BtnRecordDataSaveAs = new Control.BaseControl("保存记录")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnRecordDataSaveAs, false),

                IsEnabled = false,
            };
            this.PlotCache = new Control.BaseControl("数据缓存")
            {
                Content = "10",
                Value = 10,
            };

            this.CheckRecordToFile = new Control.BaseControl("记录到文件")
            {
                IsEnabled = true,
                IsChecked = false,
            };

            // Root folder for chart logs under AppRootPath, created here if missing; each
            // recording goes into a subfolder named after the product, created in OnRecordingData.
            ChartLogDirRoot = AppRootPath + "\\ChartLog\\";
            if (!Directory.Exists(ChartLogDirRoot))
            {
                Directory.CreateDirectory(ChartLogDirRoot);
            }
            this.CheckPlotCommon = new Control.BaseControl("图表通用")
            {
                IsChecked = false,
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnPlotSerialSelect, false),
            };
            this.BtnPlotClear = new Control.BaseControl("清除曲线")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnPlotClear, false),
            };
            this.CheckPlotReset = new Control.BaseControl("重置")
            {
                IsChecked = false,
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnPlotReset, false),
            };
            this.CheckPlotFit = new Control.BaseControl("平铺")
            {
                IsChecked = false,
            };
            // Only the first group radio carries the group-select command; the other two are plain
            // state holders.
            this.RadioControlGroup = new Control.BaseControl("控制类")
            {
                IsChecked = true,
                IsEnabled = true,
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnPlotGroupSelect, false),
            };
            this.RadioVoltageGroup = new Control.BaseControl("电压类")
            {
                IsChecked = false,
                IsEnabled = true,
            };
            this.RadioTemperatureGroup = new Control.BaseControl("温度类")
            {
                IsChecked = false,
                IsEnabled = true,
            };
            // Its Content is rewritten by the recorder loop with the measured sample rate.
            this.TxtPlotFPS = new Control.BaseControl("FPS:0")
            {
                Value = 0
            };
            this.CheckPlotPPM = new Control.BaseControl("油门")
            {
                IsChecked = false,
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnPlotSerialSelect, false),
            };
            this.CheckPlotTargetRPM = new Control.BaseControl("目标转速")
            {
                IsChecked = true,
            };
            this.CheckPlotCurrentRPM = new Control.BaseControl("当前转速")
            {
                IsChecked = true,
            };
            this.CheckPlotVoltage = new Control.BaseControl("母线电压")
            {
                IsChecked = false,
            };
            this.CheckPlotCurrent = new Control.BaseControl("母线电流")
            {
                IsChecked = false,
            };
            this.CheckPlotTMos = new Control.BaseControl("MOS温度")
            {
                IsChecked = false,
            };
            this.CheckPlotTCap = new Control.BaseControl("电容温度")
            {
                IsChecked = false,
            };
            this.CheckPlotPhaseCurrent = new Control.BaseControl("相电流")
            {
                IsChecked = true,
            };
            this.CheckPlotVs = new Control.BaseControl("调制比")
            {
                IsChecked = true,
            };
            // Called once every series checkbox exists with its default state (CheckPlotTargetRPM,
            // CheckPlotCurrentRPM, CheckPlotPhaseCurrent and CheckPlotVs checked) to apply the
            // initial series selection.
            OnPlotSerialSelect();//默认序列选择

            // The read-only status fields all start with the same placeholder Content.
            this.TxtFocStatus = new Control.BaseControl("设备状态")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocPPM = new Control.BaseControl("PPM值")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocRpmTarget = new Control.BaseControl("目标转速")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocRpm = new Control.BaseControl("当前转速")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocVoltage = new Control.BaseControl("母线电压")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocCurrent = new Control.BaseControl("母线电流")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocTMos = new Control.BaseControl("MOS温度")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocTCap = new Control.BaseControl("Cap温度")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocVsFactor = new Control.BaseControl("VS调制比")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocPhaseCurrent = new Control.BaseControl("线电流")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocLoadStatus = new Control.BaseControl("负载状态")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocAcceleration = new Control.BaseControl("加速度")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocPpmErrCnt = new Control.BaseControl("PPM错误计数")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocCommErrCnt = new Control.BaseControl("通信错误计数")
            {
                Content = "无",
                IsReadOnly = true
            };
            this.TxtFocErrorInfo = new Control.BaseControl("错误信息")
            {
                Content = "无",
                IsReadOnly = true
            };
            // The debugger window button and the engineering-mode button start collapsed, and the
            // debugger button also disabled; both are revealed only when DebugOption.isEnable is
            // set, at the end of this method.
            this.BtnOpenDebuggerWindow = new Control.BaseControl("打开调试窗口")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnOpenDebugerWindow, false),
                IsEnabled = false,
                Visibility = Visibility.Collapsed
            };
            this.FocCtrl1 = new Control.BaseControl("获取电机控制数据1")
            {
                Content = "无",
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnGetFocCtrl1, false),
            };
            this.BtnFocDebugMode = new Control.BaseControl("进入工程模式")
            {
                Visibility = Visibility.Collapsed,
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnDeviceDebugMode, false),
            };
            this.BtnFocPIDMode = new Control.BaseControl("进入PID模式")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnDevicePIDMode, false),
            };
            this.BtnFocGetPid = new Control.BaseControl("读取PID")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(GetFocPidParam, false),
            };
            this.BtnFocSetPid = new Control.BaseControl("写入PID")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnSetPidParam, false),
            };

            this.TxtFocSpeedKp = new Control.BaseControl("速度环kp")
            {
                Content = "0",
            };
            this.TxtFocSpeedKi = new Control.BaseControl("速度环ki")
            {
                Content = "0",
            };
            this.TxtFocCurrentKp = new Control.BaseControl("电流环kp")
            {
                Content = "0",
            };
            this.TxtFocCurrentKi = new Control.BaseControl("电流环ki")
            {
                Content = "0",
            };
            // The PPM slider and PPM input both start at 1000 with a step of 100; the slider's
            // command receives WPF value-changed arguments and the input's command receives the
            // numeric box's event arguments.
            this.SliderFocPPM = new Control.BaseControl("PPM滑块")
            {
                DoubleValue = 1000,
                Command = new GalaSoft.MvvmLight.Command.RelayCommand<RoutedPropertyChangedEventArgs<double>>(OnSliderPPMChange, false),
            };
            this.TxtFocPPMInput = new Control.BaseControl("PPM设置")
            {
                Content = "1000",
                DoubleValue = 1000,
                Command = new GalaSoft.MvvmLight.Command.RelayCommand<HandyControl.Data.FunctionEventArgs<double>>
                (
                    OnTxtFocPPMInputChange, false
                ),
            };
            this.TxtFocPPMStep = new Control.BaseControl("PPM步进")
            {
                Content = "100",
                DoubleValue = 100,
            };

            this.ChkPPMSync = new Control.BaseControl("PPM同步")
            {
                IsChecked = false,
            };
            this.BtnSetPPM = new Control.BaseControl("更新PPM")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnUpdatePPM, false),

            };

            this.BtnLoadScript = new Control.BaseControl("加载脚本")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnLoadScript, false),
                IsEnabled = true,
            };
            // Executing a script and saving its result start disabled, while loading a script and
            // clearing the log are available from the start.
            this.BtnExeScript = new Control.BaseControl("执行脚本")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnExeScript, false),
                IsEnabled = false,
            };
            this.BtnSaveScriptLog = new Control.BaseControl("保存结果")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnSaveScriptLog, false),
                IsEnabled = false,
            };
            this.StepList = new ObservableCollection<ItemList.TestItem>();
            this.StepList.Clear();
            this.BtnScriptClearLog = new Control.BaseControl("清除记录")
            {
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(OnClearScriptLog, false),
            };

            this.ScriptButtonList = new ObservableCollection<Control.BaseControl>();
            this.ScriptButtonLog = new ObservableCollection<ItemList.TestItem>();
            // From here on every page change goes through OnSwitchToDeviceStatusPage, which
            // decides whether to start monitoring.
            this.PageSwitchEvent += OnSwitchToDeviceStatusPage;

            if (DebugOption.isEnable)
            {
                this.BtnFocDebugMode.Visibility = Visibility.Visible;
                this.BtnOpenDebuggerWindow.IsEnabled = true;
                this.BtnOpenDebuggerWindow.Visibility = Visibility.Visible;
            }

        }
        /// <summary>
        /// Opens the debugger window non-modally and keeps its reference in escDebuggerWindow;
        /// IsEscDebuggerWindowClosing clears that reference on close.
        /// </summary>
        void OnOpenDebugerWindow()
        {
            this.escDebuggerWindow = new EscLink.Views.EscDebugger(mainViewModel);
            this.escDebuggerWindow.Show();
        }

        /// <summary>
        /// Called with true when the debugger window closes, which drops the window reference and
        /// re-enables the open button, and with false otherwise, which disables the button.
        /// </summary>
        public void IsEscDebuggerWindowClosing(bool closing)
        {
            if (closing)
            {
                this.escDebuggerWindow = null;
                this.BtnOpenDebuggerWindow.IsEnabled = true;
            }
            else
            {
                this.BtnOpenDebuggerWindow.IsEnabled = false;
            }
        }

        /// <summary>
        /// 是否使能设备状态检测
        /// </summary>
        /// <returns></returns>
        private bool IsDeviceMonitorEnable(string currentPageName)
        {
            // Decides whether the request cycle should start now and, as a side effect, sets the
            // record buttons' states. It returns true only when the page is the monitoring page,
            // the link is connected and not upgrading, TiFocEsc is connected in App run mode with
            // no device upgrade running and IsLegendStatusProtocol false, and BtnRecordRunning was
            // unchecked without a user pause; in that case it checks BtnRecordRunning itself.
            bool ret = false;//不跳
            if (currentPageName == "设备监控")
            {//当前页面为设备状态
             //当前连接设备支持读写数据
                if (this.CurrentLink.IsConnected && !this.LinkUpgrade.IsUpgrading)
                {
                    if (this.TiFocEsc.IsConnected && this.TiFocEsc.RunMode == Helpers.Device.DeviceHelper.DeviceRunMode.App && !this.deviceUpgrade.IsUpgrading && !this.TiFocEsc.IsLegendStatusProtocol)
                    {
                        this.BtnRecordData.IsEnabled = true;
                        this.BtnRecordRunning.IsEnabled = true;

                        // When recording was disabled, re-enabling it also checks
                        // BtnRecordRunning, so the test below fails and this call returns false;
                        // the recorder loop then starts polling by itself because its run
                        // conditions now hold.
                        if (!this.BtnRecordEnable.IsEnabled)
                        {
                            this.BtnRecordEnable.IsEnabled = true;
                            this.BtnRecordRunning.IsChecked = true;
                        }
                        // IsUserPause blocks the automatic resume, so a pause chosen through
                        // OnRecodingEnable survives page switches as long as the device stays
                        // ready.
                        if (!this.BtnRecordRunning.IsChecked && !this.IsUserPause)
                        {
                            this.BtnRecordRunning.IsChecked = true;
                            ret = true;
                        }
                    }
                    else
                    {
                        // Device not ready: stop the running state and disable recording and
                        // save-as, but only if it was running, so an already stopped state is left
                        // untouched.
                        if (this.BtnRecordRunning.IsChecked)
                        {
                            this.BtnRecordData.IsEnabled = false;
                            this.BtnRecordData.IsChecked = false;

                            this.BtnRecordRunning.IsChecked = false;
                            this.BtnRecordDataSaveAs.IsEnabled = false;
                        }
                    }
                }
                else
                {
                    // Link lost or upgrading: the same reset, and the user pause is cleared so
                    // monitoring resumes automatically after the link comes back.
                    if (this.BtnRecordRunning.IsChecked)
                    {
                        this.BtnRecordData.IsEnabled = false;
                        this.BtnRecordData.IsChecked = false;

                        this.BtnRecordRunning.IsChecked = false;

                        this.BtnRecordDataSaveAs.IsEnabled = false;
                    }
                    this.IsUserPause = false;
                }
            }
            else
            {
                // Leaving the page resets recording when it was enabled or running and clears the
                // user pause; the recorder loop separately disables BtnRecordEnable while another
                // page is shown.
                if (this.BtnRecordEnable.IsEnabled || this.BtnRecordRunning.IsChecked)
                {
                    this.BtnRecordData.IsEnabled = false;
                    this.BtnRecordData.IsChecked = false;
                    this.BtnRecordRunning.IsChecked = false;

                    this.BtnRecordDataSaveAs.IsEnabled = false;
                    this.IsUserPause = false;
                }
            }


            return ret;
        }
        /// <summary>
        /// Page-switch handler, also called by the recorder loop every second while it idles. When
        /// IsDeviceMonitorEnable allows, it resets DataReadyEvent before creating a fresh
        /// TempDataRecordItem and requesting data, so a signal left from an earlier request is not
        /// taken as the answer to this one.
        /// </summary>
        private void OnSwitchToDeviceStatusPage(string name)
        {
            if (IsDeviceMonitorEnable(name))
            {
                DataReadyEvent.Reset();
                TempDataRecordItem = new DataRecordItem();
                GetDevicePlotData(this.TiFocEsc.Address);
            }
        }
        /// <summary>
        /// Endless worker loop behind the monitoring page. On the page with recording enabled and
        /// running and both the link and TiFocEsc connected, it repeats a request-wait cycle: wait
        /// up to 200 ms on DataReadyEvent, consume TempDataRecordItem, then reset the event,
        /// replace the item and call GetDevicePlotData for the next sample. Otherwise it sleeps one
        /// second between checks.
        /// </summary>
        private void Thread_DateRecorder_handler()
        {
            var gridLineColorConverter = new System.Windows.Media.BrushConverter();

            DateTime lastColorTime = DateTime.Now;
            DateTime lastDataTime = DateTime.Now;
            Int64 lastGetDataTick = DateTime.Now.Ticks;
            TimeSpan deltaTimeSpan = new TimeSpan();
            DateTime lastCalcFpsTime = DateTime.Now;
            int frameCount = 0;
            double FPS = 0.0;
            bool RecordFlag = false;

            // The brushes are frozen because they are created on this worker thread but assigned
            // to UI properties; a frozen WPF brush can be used from threads other than the one
            // that created it.
            var NormalColor = gridLineColorConverter.ConvertFromInvariantString("#FFFFFFFF") as System.Windows.Media.Brush;
            var RedColor = gridLineColorConverter.ConvertFromInvariantString("#FFFA5A57") as System.Windows.Media.Brush;
            NormalColor.Freeze();
            RedColor.Freeze();
            this.DevicePlot.SetDataLengthLimit(10000);
            while (true)
            {
                if (this.CurrentPageName == "设备监控")//当前页面为设备状态显示界面
                {
                    if (this.BtnRecordEnable.IsEnabled && this.BtnRecordRunning.IsChecked && this.CurrentLink.IsConnected && this.TiFocEsc.IsConnected)
                    {
                        //记录到界面显示使能
                        {
                            if (this.BtnRecordData.IsChecked)
                            {
                                // While recording the button blinks between the normal and red
                                // brush; only the Second fields of the two times are compared, so
                                // it toggles whenever the seconds value changes, including from 59
                                // to 0.
                                if (Math.Abs(DateTime.Now.Second - lastColorTime.Second) >= 1)
                                {
                                    lastColorTime = DateTime.Now;
                                    // The toggle runs through the dispatcher so the button's
                                    // appearance changes on the UI thread; Value 1 marks the red
                                    // phase and 0 the normal one, which the not-recording branch
                                    // uses to restore the normal brush.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        RecordFlag = !RecordFlag;
                                        if (RecordFlag)
                                        {
                                            this.BtnRecordData.Background = NormalColor;
                                            this.BtnRecordData.Value = 0;
                                        }
                                        else
                                        {
                                            this.BtnRecordData.Background = RedColor;
                                            this.BtnRecordData.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                                            this.BtnRecordData.Value = 1;
                                        }
                                    });
                                }
                                // Once more than 500 samples are queued, SaveRecordData writes
                                // them to the file named when recording started.
                                if (DataRecordItems.Count > 500)
                                {
                                    SaveRecordData(DataRecordItems, ChartLogFileFullName);
                                }
                            }
                            else
                            {
                                if (this.BtnRecordData.Value != 0)
                                {
                                    this.BtnRecordData.Background = NormalColor;
                                    this.BtnRecordData.Value = 0;
                                }
                            }
                        }
                        // No request or wait happens while the link reports busy.
                        if (!this.CurrentLink.IsBusy)
                        {
                            // On a 200 ms timeout the sample is not consumed, but control still
                            // reaches the new request below, so a lost reply costs one wait.
                            if (this.DataReadyEvent.WaitOne(200))
                            {
                                // Samples are queued only while recording; the temperature check,
                                // FPS and plot update run either way.
                                if (this.BtnRecordData.IsChecked)
                                {
                                    //加入数据
                                    DataRecordItems.Enqueue(this.TempDataRecordItem);
                                }

                                double curTCap = TempDataRecordItem.Status.TCap;
                                double curTMos = TempDataRecordItem.Status.TMos;
                                // Over-temperature warning with hysteresis: it fires once when
                                // either temperature reaches 90 and re-arms only when both are at
                                // or below 88, so a reading of 89 after a warning neither repeats
                                // nor clears it.
                                if (curTCap >= 90 || curTMos >= 90)
                                {//开启过温报警功能
                                    if (!this.HighTempWarning)
                                    {
                                        this.HighTempWarning = true;
                                        this.WindowsNotify(Status.Error, $"设备温度过高，请加强散热或降低运行功率！");
                                    }
                                }
                                else if (curTCap <= 88 && curTMos <= 88)
                                {//温度降下来2度复位开关
                                    this.HighTempWarning = false;
                                }

                                // FPS is recomputed once more than 100 ms have passed, as frames
                                // per elapsed time, e.g. 12 frames in 120 ms give 1000 / (120 /
                                // 12) = 100 FPS; the counter and timer then restart.
                                frameCount++;
                                deltaTimeSpan = DateTime.Now - lastCalcFpsTime;
                                if (deltaTimeSpan.TotalMilliseconds > 100d)
                                {
                                    FPS = 1000.0 / (deltaTimeSpan.TotalMilliseconds / frameCount);
                                    this.TxtPlotFPS.Content = " FPS:" + FPS.ToString("F0");
                                    frameCount = 0;
                                    lastCalcFpsTime = DateTime.Now;
                                }
                                bool isNeedCache;
                                // A sample is flagged for caching only if at least 50 ms passed
                                // since the last flagged one, e.g. samples 20 and 40 ms after it
                                // are unflagged and one at 60 ms is flagged and restarts the
                                // interval.
                                if ((DateTime.Now - lastDataTime).TotalMilliseconds < 50)
                                {//缓存数据
                                    isNeedCache = false;
                                }
                                else
                                {
                                    lastDataTime = DateTime.Now;
                                    isNeedCache = true;
                                }
                                this.DevicePlot.AddRecordItemsData(this.TempDataRecordItem, isNeedCache);
                                // The short sleep after each processed sample caps the loop rate.
                                Thread.Sleep(8);
                            }
                            // Reset comes before replacing the item and issuing the next request,
                            // in the same order as OnSwitchToDeviceStatusPage.
                            this.DataReadyEvent.Reset();
                            this.TempDataRecordItem = new DataRecordItem();
                            GetDevicePlotData(this.TiFocEsc.Address);
                        }
                    }
                    else
                    {
                        // Not ready: wait a second and rerun the page-switch check, which may
                        // re-enable recording and issue the first request.
                        Thread.Sleep(1000);
                        OnSwitchToDeviceStatusPage(this.CurrentPageName);
                    }
                }
                else
                {
                    // On any other page recording is disabled, which makes IsDeviceMonitorEnable
                    // re-check BtnRecordRunning when the user returns.
                    this.BtnRecordEnable.IsEnabled = false;
                    Thread.Sleep(1000);
                }

            }

        }
        /// <summary>
        /// Command of the pause and resume button. Devices flagged IsLegendStatusProtocol or in
        /// Loader run mode only get a warning. Otherwise an unchecked BtnRecordRunning sets
        /// IsUserPause so IsDeviceMonitorEnable will not resume on its own, and a checked one
        /// clears it.
        /// </summary>
        private void OnRecodingEnable()
        {
            if (this.TiFocEsc.IsLegendStatusProtocol)
            {
                this.WindowsNotify(Status.Warning, "当前设备协议版本不受支持，请升级至最新固件");
            }
            else if (this.TiFocEsc.RunMode == Helpers.Device.DeviceHelper.DeviceRunMode.Loader)
            {
                this.WindowsNotify(Status.Warning, "当前设备处于引导模式");
            }
            else
            {
                if (!this.BtnRecordRunning.IsChecked)
                {//从暂停到开始，表示用户操作
                    this.IsUserPause = true;
                }
                else
                {//从开始到暂停，不能由用户操作完成
                    this.IsUserPause = false;
                }
                if (this.BtnRecordRunning.IsChecked)
                {
                    if (this.TiFocEsc.RunMode == Helpers.Device.DeviceHelper.DeviceRunMode.Loader)
                    {
                        //当前设备处于引导模式
                        if (this.ChkForceProductAddr.IsChecked)
                        {//强制更新地址
                            this.TiFocEsc.Address = (byte)this.ProductAddrSelect.Value;
                        }
                        GetDeviceInfo(this.TiFocEsc.Address);
                    }
                }
            }
        }

        /// <summary>
        /// Toggles recording. Stopping flushes DataRecordItems to the current file with
        /// SaveRecordData, enables save-as and calls OnSaveRecordData. Starting creates the
        /// product's subfolder under ChartLogDirRoot and names a new file
        /// tmp_{ProductName}_{yyyyMMdd_HHmmss}.csv, which SaveRecordData then uses for this
        /// recording.
        /// </summary>
        private void OnRecordingData()
        {
            if (this.BtnRecordData.IsChecked)
            {
                this.BtnRecordData.Content = "开始记录";
                this.BtnRecordData.IsChecked = false;
                this.BtnRecordData.Value = 0;
                this.BtnRecordDataSaveAs.IsEnabled = true;

                SaveRecordData(DataRecordItems, ChartLogFileFullName);
                OnSaveRecordData();
            }
            else
            {
                ChartLogDir = ChartLogDirRoot + TiFocEsc.ProductName;
                if (!Directory.Exists(ChartLogDir))
                {
                    Directory.CreateDirectory(ChartLogDir);
                }

                ChartLogFileName = string.Format("tmp_{0}_{1}.csv", TiFocEsc.ProductName, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                ChartLogFileFullName = ChartLogDir + "\\" + ChartLogFileName;

                this.BtnRecordData.Content = "停止记录";
                this.BtnRecordData.IsChecked = true;
                this.BtnRecordData.Value = 0;
                this.BtnRecordDataSaveAs.IsEnabled = false;
            }
        }

        /// <summary>
        /// Clears the plotted data only; samples queued in DataRecordItems are not touched.
        /// </summary>
        private void OnPlotClear()
        {
            this.DevicePlot.Clear();
        }

        #endregion
    }

}
