/*
 * Connects the motor controller's status, mode and PID parameter commands to the WPF view model
 * and to a CSV log. Request methods build a Packet with ProtocolHelper.CreatPacket and attach a
 * callback, a retry count and a timeout. They then hand it to SendPacket, and the callback later
 * decodes fields from RawData in host byte order, starting at Field.Data (or at offset 9 for PID
 * parameters). Each callback stores the result on TiFocEsc.Ctrl and writes padded text into the
 * status labels. The plot status callback also copies the decoded status into TempDataRecordItem
 * and, while recording is on, sets DataReadyEvent; SaveRecordData drains a queue of DataRecordItem
 * records into a CSV file. Mode toggles pick their direction from button captions and restore the
 * caption when the device does not confirm with a zero result byte.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using Helpers.Protocol;
using TiFocDevices;

namespace Link.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public partial class MainViewModel : ViewModelBase
    {
        // Save record data
        private void SaveRecordData(ConcurrentQueue<DataRecordItem> items, string fileName)
        {
            // The BOM goes out only when the header writer below creates the file. The append
            // writer opens an existing non-empty file, so StreamWriter does not emit a second BOM
            // in the middle of the file.
            UTF8Encoding encode = new UTF8Encoding(true);   //设置带BOM,UTF8格式存储

            // The header is written only when the file does not exist yet, so repeated calls with
            // the same fileName keep adding rows under a single header line.
            if (!File.Exists(fileName))
            {
                using (StreamWriter writer = new StreamWriter(fileName, false, encode))
                {
                    // Nineteen column names, in the same order as the nineteen comma-terminated
                    // values each row writes below.
                    string head = "时间,UTC时间,运行状态,运行状态,油门脉宽,目标转速,当前转速,母线电压,母线电流,电机电流,场管温度,电容温度,芯片温度,调制比率,负载状态,负载状态,加速度值,油门错误,通信错误";
                    writer.WriteLine(head);
                    writer.Close();
                }
            }

            // Rows are appended with the same encoding. The loop runs until Count reads zero, so
            // items another thread enqueues during the write are also written in this pass. If
            // another consumer takes an item first, TryDequeue fails and that iteration writes
            // nothing.
            using (StreamWriter writer = new StreamWriter(fileName, true, encode))
            {
                while (items.Count > 0)
                {
                    if (items.TryDequeue(out DataRecordItem item))
                    {
                        string str = "";
                        // Local time to the millisecond, with a two-digit year and an underscore
                        // joining the date and the time.
                        str += $"{item.TimeStamp.ToString("yy/MM/dd_HH:mm:ss.fff")},";
                        // Ticks count 100 ns units, so dividing by 10000 gives whole milliseconds
                        // since DateTime.MinValue for the local timestamp. Because the division is
                        // integer, the F3 fraction is always .000.
                        str += $"{((item.TimeStamp.Ticks) / 10000).ToString("F3")},";
                        // The raw status byte as two hex digits (5 becomes 05), followed by its
                        // decoded text in the next column.
                        str += $"{item.Status.Status.ToString("X2")},";
                        str += $"{item.Status.StatusContent},";
                        str += $"{item.Status.PPM.ToString("F3")},";
                        str += $"{item.Status.RPM_Target.ToString("F3")},";
                        str += $"{item.Status.RPM.ToString("F3")},";
                        str += $"{item.Status.Voltage.ToString("F3")},";
                        str += $"{item.Status.Current.ToString("F3")},";
                        str += $"{item.Status.PhaseCurrent.ToString("F3")},";
                        str += $"{item.Status.TMos.ToString("F3")},";
                        str += $"{item.Status.TCap.ToString("F3")},";
                        str += $"{item.Status.TCpu.ToString("F3")},";
                        str += $"{item.Status.VsFactor.ToString("F3")},";
                        // The load status is written the same way as the status byte: hex code
                        // first, then its text.
                        str += $"{item.Status.LodeStatus.ToString("X2")},";
                        str += $"{item.Status.LodeStatusContent},";
                        str += $"{item.Status.Acceleration.ToString("F3")},";
                        // The error counters are written as plain integers, unlike the
                        // F3-formatted measurements.
                        str += $"{item.Status.PPMErrCnt.ToString()},";
                        str += $"{item.Status.CommErrCnt.ToString()},";
                        writer.WriteLine(str);
                    }
                }
                writer.Close();
            }
        }

        /// <summary>
        /// Keeps the working chart log by moving ChartLogFileFullName into ChartLogDir under
        /// ChartLogFileName without its first four characters. After the move the working file is
        /// gone, so a second call reports no data until a new log is written.
        /// </summary>
        private void OnSaveRecordData()
        {
            if (File.Exists(ChartLogFileFullName))
            {
                // Example: a name of ABCDrun.csv gives run.csv. A name shorter than four
                // characters makes Substring throw.
                string sn = ChartLogFileName.Substring(4);
                string fileTo = ChartLogDir + "\\" + sn;
                // File.Move throws if fileTo already exists, so a second save under the same
                // shortened name fails while the earlier file is still there.
                File.Move(ChartLogFileFullName, fileTo);
                WindowsNotify(Status.Info, "记录已保存" + Environment.NewLine + fileTo);
            }
            else
            {
                WindowsNotify(Status.Warning, "无记录数据");
            }
        }

        /// <summary>
        /// Copies the kept log (the file OnSaveRecordData moved into ChartLogDir) to a path the
        /// user picks, offering the same shortened name as the default.
        /// </summary>
        private void OnRecordDataSaveAs()
        {
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
            string sn = ChartLogFileName.Substring(4);
            sfd.Title = "选择记录存放路径";
            sfd.InitialDirectory = ChartLogDir;
            sfd.Filter = "(*.csv)|*.csv";
            sfd.FileName = sn;
            // ShowDialog returns a nullable bool. Comparing with true treats both false (Cancel)
            // and null as no choice.
            if (sfd.ShowDialog() == true)
            {
                string from = ChartLogDir + "\\" + sn;
                // Full paths are compared case-insensitively, so choosing the kept file itself
                // skips File.Copy, which cannot copy a file onto itself. The success message is
                // shown either way.
                if (!string.Equals(Path.GetFullPath(from), Path.GetFullPath(sfd.FileName), StringComparison.OrdinalIgnoreCase))
                {
                    // With overwrite true, an existing target file is replaced. If the kept file
                    // does not exist, File.Copy throws.
                    File.Copy(from, sfd.FileName, true);
                }
                WindowsNotify(Status.Succeess, "记录已保存" + Environment.NewLine + sfd.FileName);
            }
        }

        /// <summary>
        /// CheckPlotPPM is never changed here, so its choice survives a switch between groups.
        /// </summary>
        private void OnPlotGroupSelect()
        {
            //为了提高“电机分析”界面的易操作性，点击“控制组”、“电压组”、“温度组”，后台自动检查对应组下余下点击项
            //响应点击“控制组”、“电压组”、“温度组”
            //1.首先所有项“取消勾选”
            //2.根据被点击组的状态自动勾选

            RadioControlGroup.IsEnabled = false;
            RadioVoltageGroup.IsEnabled = false;
            RadioTemperatureGroup.IsEnabled = false;
            //取消勾选,并在图表中隐藏对应项
            CheckPlotTargetRPM.IsChecked = false;
            CheckPlotCurrentRPM.IsChecked = false;
            CheckPlotPhaseCurrent.IsChecked = false;
            CheckPlotVs.IsChecked = false;

            //取消勾选,并在图表中隐藏对应项
            CheckPlotVoltage.IsChecked = false;
            CheckPlotCurrent.IsChecked = false;

            //取消勾选,并在图表中隐藏对应项
            CheckPlotTMos.IsChecked = false;
            CheckPlotTCap.IsChecked = false;

            // The groups overlap. Vs and PhaseCurrent belong to all three groups, and Current
            // belongs to the voltage and temperature groups. Only the first checked radio, in the
            // order control, voltage, temperature, is applied; if none is checked, every group box
            // stays cleared.
            if (RadioControlGroup.IsChecked)
            {
                //根据被点击组的状态自动勾选,并在图表中显示对应项
                CheckPlotTargetRPM.IsChecked = true;
                CheckPlotCurrentRPM.IsChecked = true;
                CheckPlotPhaseCurrent.IsChecked = true;
                CheckPlotVs.IsChecked = true;

                //满足“控制组”所有项
            }
            else if (RadioVoltageGroup.IsChecked)
            {
                //根据被点击组的状态自动勾选,并在图表中显示对应项
                CheckPlotVoltage.IsChecked = true;
                CheckPlotCurrent.IsChecked = true;
                CheckPlotVs.IsChecked = true;
                CheckPlotPhaseCurrent.IsChecked = true;

                //满足“电压组”所有项
            }
            else if (RadioTemperatureGroup.IsChecked)
            {
                CheckPlotVs.IsChecked = true;
                CheckPlotCurrent.IsChecked = true;
                CheckPlotPhaseCurrent.IsChecked = true;
                CheckPlotTMos.IsChecked = true;
                CheckPlotTCap.IsChecked = true;

                //满足“温度组”所有项
            }
            // This call must come after the boxes are set, because the mask is built from their
            // IsChecked state and not from the selected group.
            OnPlotSerialSelect();
        }

        /// <summary>
        /// Builds a 9-bit visibility mask with one bit per series: bit 0 PPM, 1 target RPM, 2
        /// current RPM, 3 Voltage, 4 Current, 5 TMos, 6 TCap, 7 PhaseCurrent, 8 Vs. Example: the
        /// control group with PPM off sets bits 1, 2, 7 and 8, giving 2+4+128+256 = 390 (0x186).
        /// The voltage group gives 8+16+128+256 = 408.
        /// </summary>
        private void OnPlotSerialSelect()
        {
            int SerialMask = 0;
            if (CheckPlotPPM.IsChecked)
            {
                SerialMask |= 1 << 0;
            }
            else
            {
                SerialMask &= ~(1 << 0);
            }
            if (CheckPlotTargetRPM.IsChecked)
            {
                SerialMask |= 1 << 1;
            }
            else
            {
                SerialMask &= ~(1 << 1);
            }
            if (CheckPlotCurrentRPM.IsChecked)
            {
                SerialMask |= 1 << 2;
            }
            else
            {
                SerialMask &= ~(1 << 2);
            }
            if (CheckPlotVoltage.IsChecked)
            {
                SerialMask |= 1 << 3;
            }
            else
            {
                SerialMask &= ~(1 << 3);
            }
            if (CheckPlotCurrent.IsChecked)
            {
                SerialMask |= 1 << 4;
            }
            else
            {
                SerialMask &= ~(1 << 4);
            }
            if (CheckPlotTMos.IsChecked)
            {
                SerialMask |= 1 << 5;
            }
            else
            {
                SerialMask &= ~(1 << 5);
            }
            if (CheckPlotTCap.IsChecked)
            {
                SerialMask |= 1 << 6;
            }
            else
            {
                SerialMask &= ~(1 << 6);
            }
            if (CheckPlotPhaseCurrent.IsChecked)
            {
                SerialMask |= 1 << 7;
            }
            else
            {
                SerialMask &= ~(1 << 7);
            }
            if (CheckPlotVs.IsChecked)
            {
                SerialMask |= 1 << 8;
            }
            else
            {
                SerialMask &= ~(1 << 8);
            }

            // The whole mask is passed in one call, so the bit positions above and those used by
            // DevicePlot.SetSeriesVisiable must agree.
            DevicePlot.SetSeriesVisiable(SerialMask);
        }

        private void OnPlotReset()
        {
        }

        private void OnDrawCharts(TiFocDevice.FocControlStatus status)
        {
        }

        /// <summary>
        /// Sends the GetFocStatus request only while TiFocEsc reports a connection. Otherwise the
        /// user gets an offline warning and nothing is sent.
        /// </summary>
        private void OnGetFocCtrl1()
        {
            if (TiFocEsc.IsConnected)
            {
                GetFocStatus(1);
            }
            else
            {
                WindowsNotify(Status.Warning, "设备不在线");
            }
        }

        /// <summary>
        /// Requests the GetStatus1 frame for the plot path with 2 retries and timeout 50, while
        /// GetDeviceStatus1 uses 3 retries. The reply goes to GetDevicePlotDataAck, which decodes
        /// the longer combined status layout.
        /// </summary>
        private void GetDevicePlotData(byte addr)
        {
            Packet packet = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, FocCmd.GetStatus1, NeedAck.NotAck, ref packet);
            packet.Handler = GetDevicePlotDataAck;
            packet.Retry = 2;
            packet.Timeout = 50;
            SendPacket(packet, true);
        }

        /// <summary>
        /// Decodes one reply into a FocStatus, starting at Field.Data. The fields are: status (1
        /// byte), PPM (u16, tenths), target RPM and RPM (signed 24-bit, tenths), Voltage (u16,
        /// hundredths) and Current (i16, tenths). They continue with VsFactor and PhaseCurrent
        /// (u16, tenths), TMos and TCap (i16, tenths), TCpu (u16, tenths), load status (1 byte),
        /// Acceleration (u16, hundredths) and two u16 error counters, 30 bytes in all.
        /// </summary>
        private void GetDevicePlotDataAck(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                int index = Field.Data;
                TiFocDevice.FocStatus focStatus = new TiFocDevice.FocStatus();

                // Any acknowledged reply resets the offline count, even if the decoding below
                // fails.
                DeviceOfflineCountReset();

                try
                {
                    // A four-byte scratch buffer lets ToInt32 read a 3-byte field. It is cleared
                    // before each copy so that its top byte is zero before sign extension.
                    byte[] updateData = new byte[4];

                    // ToChar reads two bytes, and the cast keeps the low one, which on a
                    // little-endian host is the byte at index. The following byte must still exist
                    // in RawData.
                    focStatus.Status = (byte)System.BitConverter.ToChar(packet.RawData, index);
                    index += 1;
                    // Codes 0 to 6 have fixed texts. Every other value, such as 7 or 255, maps to
                    // the hardware-error text.
                    switch (focStatus.Status)
                    {
                        case 0:
                            focStatus.StatusContent = "设备初始化";
                            break;
                        case 1:
                            focStatus.StatusContent = "硬件自检";
                            break;
                        case 2:
                            focStatus.StatusContent = "互联自检";
                            break;
                        case 3:
                            focStatus.StatusContent = "STOP";
                            break;
                        case 4:
                            focStatus.StatusContent = "RAMP UP";
                            break;
                        case 5:
                            focStatus.StatusContent = "SPIN";
                            break;
                        case 6:
                            focStatus.StatusContent = "RAMP DOWN";
                            break;
                        default:
                            focStatus.StatusContent = "硬件错误";
                            break;
                    }
                    // Example: a raw value of 15000 gives 1500.0, the same tenths scale
                    // OnUpdatePPM uses when sending.
                    focStatus.PPM = System.BitConverter.ToUInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    System.Array.Clear(updateData, 0, updateData.Length);
                    System.Array.Copy(packet.RawData, index, updateData, 0, 3);
                    int raw = System.BitConverter.ToInt32(updateData, 0);
                    // Sign-extends the 24-bit value. Bytes 18 FC FF give 0x00FFFC18; bit 23 is
                    // set, so the OR with 0xFF000000 yields -1000 and the field becomes -100.0.
                    // Bytes E8 03 00 stay 1000, which is 100.0.
                    if ((raw & 0x800000) == 0x800000)
                    {
                        raw = (int)(raw | 0xFF000000);
                    }
                    focStatus.RPM_Target = raw / 10.0f;
                    index += 3;
                    System.Array.Clear(updateData, 0, updateData.Length);
                    System.Array.Copy(packet.RawData, index, updateData, 0, 3);
                    raw = System.BitConverter.ToInt32(updateData, 0);
                    if ((raw & 0x800000) == 0x800000)
                    {
                        raw = (int)(raw | 0xFF000000);
                    }
                    focStatus.RPM = raw / 10.0f;
                    index += 3;
                    // Hundredths: a raw value of 2520 gives 25.20.
                    focStatus.Voltage = System.BitConverter.ToUInt16(packet.RawData, index) / 100.0f;
                    index += 2;
                    // Current, TMos and TCap are read as signed, so negative values decode
                    // correctly. VsFactor, PhaseCurrent and TCpu are read as unsigned.
                    focStatus.Current = System.BitConverter.ToInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.VsFactor = System.BitConverter.ToUInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.PhaseCurrent = System.BitConverter.ToUInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.TMos = System.BitConverter.ToInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.TCap = System.BitConverter.ToInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.TCpu = System.BitConverter.ToUInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    // Read the same way as the status byte. Codes 0 and 1 have texts, and anything
                    // else shows N/A.
                    focStatus.LodeStatus = (byte)System.BitConverter.ToChar(packet.RawData, index);
                    index += 1;
                    switch (focStatus.LodeStatus)
                    {
                        case 0:
                            focStatus.LodeStatusContent = "空载";
                            break;
                        case 1:
                            focStatus.LodeStatusContent = "带载";
                            break;
                        default:
                            focStatus.LodeStatusContent = "N/A";
                            break;
                    }
                    // Hundredths. The label below shows this value in krpm.
                    focStatus.Acceleration = System.BitConverter.ToUInt16(packet.RawData, index) / 100.0f;
                    index += 2;
                    focStatus.PPMErrCnt = System.BitConverter.ToUInt16(packet.RawData, index);
                    index += 2;
                    focStatus.CommErrCnt = System.BitConverter.ToUInt16(packet.RawData, index);
                    index += 2;

                    // Reached only when every field decoded. An exception anywhere above jumps to
                    // the empty catch, which leaves Ctrl.Status, the labels and TempDataRecordItem
                    // at their previous values.
                    TiFocEsc.Ctrl.Status = focStatus;
                    // PadRight gives each label a minimum width of 10 to 13 characters; longer
                    // texts are not cut.
                    TxtFocStatus.Content = focStatus.StatusContent.PadRight(10);
                    TxtFocPPM.Content = (focStatus.PPM.ToString("F1") + " us").PadRight(11);
                    TxtFocRpmTarget.Content = (focStatus.RPM_Target.ToString("F0") + " rpm").PadRight(11);
                    TxtFocRpm.Content = (focStatus.RPM.ToString("F0") + " rpm").PadRight(11);
                    TxtFocVoltage.Content = (focStatus.Voltage.ToString("F2") + " V").PadRight(12);
                    TxtFocCurrent.Content = (focStatus.Current.ToString("F1") + " A").PadRight(13);
                    TxtFocTMos.Content = (focStatus.TMos.ToString("F1") + " ℃").PadRight(11);
                    TxtFocTCap.Content = (focStatus.TCap.ToString("F1") + " ℃").PadRight(11);
                    TxtFocVsFactor.Content = (focStatus.VsFactor.ToString("F1") + " %").PadRight(13);
                    TxtFocPhaseCurrent.Content = (focStatus.PhaseCurrent.ToString("F1") + " A").PadRight(11);
                    TxtFocLoadStatus.Content = (focStatus.LodeStatusContent.PadRight(12));
                    TxtFocAcceleration.Content = (focStatus.Acceleration.ToString("F2") + " krpm").PadRight(11);
                    TxtFocPpmErrCnt.Content = (focStatus.PPMErrCnt.ToString() + " CNT").PadRight(11);
                    TxtFocCommErrCnt.Content = (focStatus.CommErrCnt.ToString() + " CNT").PadRight(11);

                    // Save record
                    TempDataRecordItem.TimeStamp = DateTime.Now;
                    // The timestamp is the time this reply was handled, not a time sent by the
                    // device. Each successful reply overwrites TempDataRecordItem.
                    TempDataRecordItem.Status = focStatus;
                }
                catch
                {

                }
            }
            else
            {
                // Handles any non-ack event. errcnt is a running total that this method only
                // increments, and the log line shows the command byte in hex together with that
                // total.
                errcnt++;
                LogAppend(string.Format("Status Nak:cmd:{0},total:{1}", packet.RawData[Field.Cmd].ToString("X2"), errcnt));
            }
            // This runs for both ack and non-ack events. While recording is on, every completed
            // request signals DataReadyEvent, even one whose data failed to decode.
            if (BtnRecordRunning.IsChecked)
            {
                DataReadyEvent.Set();
            }
        }

        /// <summary>
        /// Requests GetStatus1 like GetDevicePlotData, but with 3 retries, and routes the reply to
        /// the shorter FocStatus1 decoder.
        /// </summary>
        private void GetDeviceStatus1(byte addr)
        {
            Packet txPacket = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, FocCmd.GetStatus1, NeedAck.NotAck, ref txPacket);
            txPacket.Handler = DeviceGetStatus1Callback;
            txPacket.Retry = 3;
            txPacket.Timeout = 50;
            SendPacket(txPacket, true);
        }

        /// <summary>
        /// Decodes the reply as FocStatus1, 19 bytes from Field.Data: status, PPM, target RPM, RPM,
        /// Voltage, Current, TMos, TCap and a reserved u16. It uses the same scales as the plot
        /// decoder. Non-ack events are ignored here: no error count, no log line and no
        /// DataReadyEvent.
        /// </summary>
        private void DeviceGetStatus1Callback(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                int index = Field.Data;
                TiFocDevice.FocStatus1 focStatus = new TiFocDevice.FocStatus1();

                DeviceOfflineCountReset();

                try
                {
                    byte[] updateData = new byte[4];
                    focStatus.Status = (byte)System.BitConverter.ToChar(packet.RawData, index);
                    index += 1;
                    focStatus.PPM = System.BitConverter.ToUInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    System.Array.Clear(updateData, 0, updateData.Length);
                    System.Array.Copy(packet.RawData, index, updateData, 0, 3);
                    // Sign-extends by shifting. 0x00FFFC18 << 8 is 0xFFFC1800, and the arithmetic
                    // >> 8 on an int copies the sign bit back, giving 0xFFFFFC18 = -1000, or
                    // -100.0. This matches the OR used in GetDevicePlotDataAck.
                    focStatus.RPM_Target = ((System.BitConverter.ToInt32(updateData, 0) << 8) >> 8) / 10.0f;
                    index += 3;
                    System.Array.Clear(updateData, 0, updateData.Length);
                    System.Array.Copy(packet.RawData, index, updateData, 0, 3);
                    focStatus.RPM = ((System.BitConverter.ToInt32(updateData, 0) << 8) >> 8) / 10.0f;
                    index += 3;
                    focStatus.Voltage = System.BitConverter.ToUInt16(packet.RawData, index) / 100.0f;
                    index += 2;
                    focStatus.Current = System.BitConverter.ToInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.TMos = System.BitConverter.ToInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.TCap = System.BitConverter.ToInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.reserve = System.BitConverter.ToUInt16(packet.RawData, index);
                    index += 2;
                    // The status text is set only after all fields decode. A reply that is too
                    // short throws before this point, so Ctrl.Status1 is not replaced.
                    switch (focStatus.Status)
                    {
                        case 0:
                            focStatus.StatusContent = "设备初始化";
                            break;
                        case 1:
                            focStatus.StatusContent = "硬件自检";
                            break;
                        case 2:
                            focStatus.StatusContent = "互联自检";
                            break;
                        case 3:
                            focStatus.StatusContent = "STOP";
                            break;
                        case 4:
                            focStatus.StatusContent = "RAMP UP";
                            break;
                        case 5:
                            focStatus.StatusContent = "SPIN";
                            break;
                        case 6:
                            focStatus.StatusContent = "RAMP DOWN";
                            break;
                        default:
                            focStatus.StatusContent = "硬件错误";
                            break;
                    }

                    TiFocEsc.Ctrl.Status1 = focStatus;
                    // The labels read back from TiFocEsc.Ctrl.Status1, which holds the values just
                    // assigned from the local focStatus.
                    TxtFocStatus.Content = (TiFocEsc.Ctrl.Status1.StatusContent.PadRight(10));
                    TxtFocPPM.Content = (TiFocEsc.Ctrl.Status1.PPM.ToString("F1") + " us").PadRight(11);
                    TxtFocRpmTarget.Content = (TiFocEsc.Ctrl.Status1.RPM_Target.ToString("F0") + " rpm").PadRight(11);
                    TxtFocRpm.Content = (TiFocEsc.Ctrl.Status1.RPM.ToString("F0") + " rpm").PadRight(11);
                    TxtFocVoltage.Content = (TiFocEsc.Ctrl.Status1.Voltage.ToString("F2") + " V").PadRight(12);
                    TxtFocCurrent.Content = (TiFocEsc.Ctrl.Status1.Current.ToString("F1") + " A").PadRight(13);
                    TxtFocTMos.Content = (TiFocEsc.Ctrl.Status1.TMos.ToString("F1") + " ℃").PadRight(11);
                    TxtFocTCap.Content = (TiFocEsc.Ctrl.Status1.TCap.ToString("F1") + " ℃").PadRight(11);

                }
                catch
                {

                }
            }
            else
            {

            }
        }

        /// <summary>
        /// Requests the second status frame with 3 retries. Its reply carries the fields FocStatus1
        /// lacks: VsFactor, PhaseCurrent, load status, Acceleration and the error counters.
        /// </summary>
        private void DeviceGetStatus2(byte addr)
        {
            Packet txPacket = new Packet();
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, FocCmd.GetStatus2, NeedAck.NotAck, ref txPacket);
            txPacket.Handler = Handler_DeviceGetStatus2;
            txPacket.Retry = 3;
            txPacket.Timeout = 50;
            SendPacket(txPacket, true);
        }

        /// <summary>
        /// Decodes 11 bytes from Field.Data: VsFactor and PhaseCurrent (u16, tenths), load status
        /// (1 byte), Acceleration (u16, hundredths), and the PPM and comm error counters (u16).
        /// </summary>
        private void Handler_DeviceGetStatus2(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                int index = Field.Data;
                TiFocDevice.FocStatus2 focStatus = new TiFocDevice.FocStatus2();

                DeviceOfflineCountReset();

                try
                {
                    byte[] updateData = new byte[4];
                    focStatus.VsFactor = System.BitConverter.ToUInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.PhaseCurrent = System.BitConverter.ToUInt16(packet.RawData, index) / 10.0f;
                    index += 2;
                    focStatus.LodeStatus = (byte)System.BitConverter.ToChar(packet.RawData, index);
                    index += 1;
                    focStatus.Acceleration = System.BitConverter.ToUInt16(packet.RawData, index) / 100.0f;
                    index += 2;
                    focStatus.PPMErrCnt = System.BitConverter.ToUInt16(packet.RawData, index);
                    index += 2;
                    focStatus.CommErrCnt = System.BitConverter.ToUInt16(packet.RawData, index);
                    index += 2;

                    TiFocEsc.Ctrl.Status2 = focStatus;
                }
                catch
                {
                    // A decode failure returns at once, so the labels stay unchanged and
                    // DataReadyEvent is not set for this reply. An acknowledged reply that
                    // decodes, or any non-ack event, reaches the recording signal below.
                    return;
                }
                TxtFocVsFactor.Content = (focStatus.VsFactor.ToString("F1") + " %").PadRight(13);
                TxtFocPhaseCurrent.Content = (focStatus.PhaseCurrent.ToString("F1") + " A").PadRight(11);
                // Uses the same 0 / 1 / other mapping as GetDevicePlotDataAck.
                switch (focStatus.LodeStatus)
                {
                    case 0:
                        focStatus.LodeStatusContent = "空载";
                        break;
                    case 1:
                        focStatus.LodeStatusContent = "带载";
                        break;
                    default:
                        focStatus.LodeStatusContent = "N/A";
                        break;
                }
                TxtFocLoadStatus.Content = (focStatus.LodeStatusContent.PadRight(12));
                TxtFocAcceleration.Content = (focStatus.Acceleration.ToString("F2") + " krpm").PadRight(11);
                TxtFocPpmErrCnt.Content = (focStatus.PPMErrCnt.ToString() + " CNT").PadRight(11);
                TxtFocCommErrCnt.Content = (focStatus.CommErrCnt.ToString() + " CNT").PadRight(11);
            }
            else
            {

            }
            if (BtnRecordRunning.IsChecked)
            {
                DataReadyEvent.Set();
            }
        }

        /// <summary>
        /// The button caption is the only state checked. The enter caption sends the enter request,
        /// and any other caption sends the exit request.
        /// </summary>
        private void OnDeviceDebugMode()
        {
            if (BtnFocDebugMode.Content == "进入工程模式")
            {
                EnterDebugMode(true);
            }
            else
            {
                EnterDebugMode(false);
            }
        }

        /// <summary>
        /// Enter sends EnterFactoryMode with a 4-byte zero parameter, and exit sends
        /// ExitFactoryMode with none. Both target TiFocEsc.Address with 3 retries and timeout 100.
        /// </summary>
        private void EnterDebugMode(bool enable)
        {
            Packet txPacket = new Packet();
            if (enable)
            {
                byte[] parm = { 0x00, 0x00, 0x00, 0x00 };
                ProtocolHelper.CreatPacket(Addr.Host, TiFocEsc.Address, 0, GenericCmd.EnterFactoryMode, parm, 0x00, 4, NeedAck.NotAck, ref txPacket);
                txPacket.Handler = Handler_DeviceEnterDebugMode;
                txPacket.Retry = 3;
                txPacket.Timeout = 100;
            }
            else
            {
                ProtocolHelper.CreatPacket(Addr.Host, TiFocEsc.Address, 0, GenericCmd.ExitFactoryMode, NeedAck.NotAck, ref txPacket);
                txPacket.Handler = Handler_DeviceExitDebugMode;
                txPacket.Retry = 3;
                txPacket.Timeout = 100;
            }
            SendPacket(txPacket, true);
        }

        /// <summary>
        /// Success needs both an ack and a zero first data byte. Any other result, including a
        /// timeout or a non-zero status byte, resets the button to the enter caption and unchecked
        /// state, so it again matches the mode the device is in, and warns the user.
        /// </summary>
        private void Handler_DeviceEnterDebugMode(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[Field.Data] == 0)
                {
                    BtnFocDebugMode.Content = "退出工程模式";
                    BtnFocDebugMode.IsChecked = true;
                    return;
                }
            }
            BtnFocDebugMode.Content = "进入工程模式";
            BtnFocDebugMode.IsChecked = false;
            WindowsNotify(Status.Warning, "进入工程模式失败");
        }

        /// <summary>
        /// Mirrors the enter handler. Success shows the enter caption again, while failure keeps
        /// the exit caption and checked state because the device has not confirmed leaving the
        /// mode.
        /// </summary>
        private void Handler_DeviceExitDebugMode(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[Field.Data] == 0)
                {
                    BtnFocDebugMode.Content = "进入工程模式";
                    BtnFocDebugMode.IsChecked = false;
                    return;
                }
            }
            BtnFocDebugMode.Content = "退出工程模式";
            BtnFocDebugMode.IsChecked = true;
            WindowsNotify(Status.Warning, "退出工程模式失败");
        }

        /// <summary>
        /// Entering PID mode is SetDeviceStatus code 2 and leaving it is code 3, each with no
        /// payload, 3 retries and timeout 100. The direction is chosen by the button caption, as
        /// with the debug toggle. IsFactoryMode is cleared before the enter request and set again
        /// only when the exit is confirmed.
        /// </summary>
        private void OnDevicePIDMode()
        {
            Packet txPacket = new Packet();
            if (BtnFocPIDMode.Content == "进入PID模式")
            {
                TiFocEsc.IsFactoryMode = false;
                SetDeviceStatus(TiFocEsc.Address, 2, null, Handler_DeviceEnterPIDMode, 3, 100);
            }
            else
            {
                SetDeviceStatus(TiFocEsc.Address, 3, null, Handler_DeviceExitPIDMode, 3, 100);
            }
            SendPacket(txPacket, true);
        }

        /// <summary>
        /// Confirms PID mode only on an ack with a zero result byte. Otherwise it restores the
        /// enter caption and unchecked state and warns the user.
        /// </summary>
        private void Handler_DeviceEnterPIDMode(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[Field.Data] == 0)
                {
                    BtnFocPIDMode.Content = "退出PID模式";
                    BtnFocPIDMode.IsChecked = true;
                    return;
                }
            }
            BtnFocPIDMode.Content = "进入PID模式";
            BtnFocPIDMode.IsChecked = false;
            WindowsNotify(Status.Warning, "进入PID模式失败");
        }

        /// <summary>
        /// A confirmed exit also sets TiFocEsc.IsFactoryMode back to true, the counterpart of
        /// OnDevicePIDMode clearing it on enter. A failed exit leaves the flag as it was.
        /// </summary>
        private void Handler_DeviceExitPIDMode(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                if (packet.RawData[Field.Data] == 0)
                {
                    BtnFocPIDMode.Content = "进入PID模式";
                    BtnFocPIDMode.IsChecked = false;
                    TiFocEsc.IsFactoryMode = true;
                    return;
                }
            }
            BtnFocPIDMode.Content = "退出PID模式";
            BtnFocPIDMode.IsChecked = true;
            WindowsNotify(Status.Warning, "退出PID模式失败");
        }

        private void OnSetPidParam()
        {
            double _kp24 = LinkUtils.FixedDecimal.ToDouble(TxtFocSpeedKp.Value, 24);
            double _ki24 = LinkUtils.FixedDecimal.ToDouble(TxtFocSpeedKi.Value, 24);
            double _kp24_1 = LinkUtils.FixedDecimal.ToDouble(TxtFocCurrentKp.Value, 24);
            double _ki24_1 = LinkUtils.FixedDecimal.ToDouble(TxtFocCurrentKi.Value, 24);
            double _kp = TxtFocSpeedKp.DoubleValue;
            double _ki = TxtFocSpeedKi.DoubleValue;
            double _kp_1 = TxtFocCurrentKp.DoubleValue;
            double _ki_1 = TxtFocCurrentKi.DoubleValue;

            List<byte> data = new List<byte>();
            int value = 0;

            // Reusing the raw Value when the double matches sends an unedited gain back with
            // exactly the bits the device reported, with no round trip through ToFixedDecimal.
            value = (_kp.Equals(_kp24)) ? TxtFocSpeedKp.Value : LinkUtils.FixedDecimal.ToFixedDecimal(_kp, 24);
            data.AddRange(System.BitConverter.GetBytes(value));
            value = (_ki.Equals(_ki24)) ? TxtFocSpeedKi.Value : LinkUtils.FixedDecimal.ToFixedDecimal(_ki, 24);
            data.AddRange(System.BitConverter.GetBytes(value));
            value = (_kp_1.Equals(_kp24_1)) ? TxtFocCurrentKp.Value : LinkUtils.FixedDecimal.ToFixedDecimal(_kp_1, 24);
            data.AddRange(System.BitConverter.GetBytes(value));
            value = (_ki_1.Equals(_ki24_1)) ? TxtFocCurrentKi.Value : LinkUtils.FixedDecimal.ToFixedDecimal(_ki_1, 24);
            data.AddRange(System.BitConverter.GetBytes(value));

            SetDeviceParam(TiFocEsc.Address, 2, data.ToArray(), Handler_SetDevicePidParam, 3, 100);
        }

        /// <summary>
        /// After a confirmed write, the parameters are read back with GetFocPidParam so the boxes
        /// show the device's values. An ack with a non-zero result byte, or no ack, only shows a
        /// warning.
        /// </summary>
        private void Handler_SetDevicePidParam(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                DeviceOfflineCountReset();

                if (packet.RawData[Field.Data] == 0)
                {
                    GetFocPidParam();
                    return;
                }
            }
            WindowsNotify(Status.Warning, "PI设置失败");
        }

        /// <summary>
        /// Reads parameter 1 with 3 retries and timeout 100. Handler_DevicePidParam decodes the
        /// reply.
        /// </summary>
        private void GetFocPidParam()
        {
            GetDeviceParam(TiFocEsc.Address, 1, null, Handler_DevicePidParam, 3, 100);
        }

        /// <summary>
        /// Reads eight consecutive Int32 gains from offset 9: id Kp and Ki, iq Kp and Ki, debug
        /// speed Kp and Ki, and no-load speed Kp and Ki, 32 bytes ending at offset 41. There is no
        /// try/catch here, so a reply shorter than 41 bytes lets BitConverter's exception leave
        /// this handler.
        /// </summary>
        private void Handler_DevicePidParam(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                int index = 9;
                int val = 0;
                DeviceOfflineCountReset();

                // Get pid param
                val = System.BitConverter.ToInt32(packet.RawData, index);
                index += 4;
                TiFocEsc.Ctrl.Pid.iq24_id_kp = LinkUtils.FixedDecimal.ToDouble(val, 24);
                TxtFocCurrentKp.Value = val;

                val = System.BitConverter.ToInt32(packet.RawData, index);
                index += 4;
                TiFocEsc.Ctrl.Pid.iq24_id_ki = LinkUtils.FixedDecimal.ToDouble(val, 24);
                TxtFocCurrentKi.Value = val;

                val = System.BitConverter.ToInt32(packet.RawData, index);
                index += 4;
                TiFocEsc.Ctrl.Pid.iq24_iq_kp = LinkUtils.FixedDecimal.ToDouble(val, 24);

                val = System.BitConverter.ToInt32(packet.RawData, index);
                index += 4;
                TiFocEsc.Ctrl.Pid.iq24_iq_ki = LinkUtils.FixedDecimal.ToDouble(val, 24);

                val = System.BitConverter.ToInt32(packet.RawData, index);
                index += 4;
                TiFocEsc.Ctrl.Pid.iq24_iq_debug_speed_kp_seting = LinkUtils.FixedDecimal.ToDouble(val, 24);
                TxtFocSpeedKp.Value = val;

                val = System.BitConverter.ToInt32(packet.RawData, index);
                index += 4;
                TiFocEsc.Ctrl.Pid.iq24_iq_debug_speed_ki_seting = LinkUtils.FixedDecimal.ToDouble(val, 24);
                TxtFocSpeedKi.Value = val;

                val = System.BitConverter.ToInt32(packet.RawData, index);
                index += 4;
                TiFocEsc.Ctrl.Pid.iq24_iq_no_load_mode_speed_kp = LinkUtils.FixedDecimal.ToDouble(val, 24);

                val = System.BitConverter.ToInt32(packet.RawData, index);
                index += 4;
                TiFocEsc.Ctrl.Pid.iq24_iq_no_load_mode_speed_ki = LinkUtils.FixedDecimal.ToDouble(val, 24);

                // The current boxes show the id gains, not the iq gains, and the speed boxes show
                // the debug speed gains. The iq and no-load gains are stored on TiFocEsc.Ctrl.Pid
                // only.
                TxtFocSpeedKp.DoubleValue = TiFocEsc.Ctrl.Pid.iq24_iq_debug_speed_kp_seting;
                TxtFocSpeedKi.DoubleValue = TiFocEsc.Ctrl.Pid.iq24_iq_debug_speed_ki_seting;
                TxtFocCurrentKp.DoubleValue = TiFocEsc.Ctrl.Pid.iq24_id_kp;
                TxtFocCurrentKi.DoubleValue = TiFocEsc.Ctrl.Pid.iq24_id_ki;
            }
            else
                WindowsNotify(Status.Warning, "获取失败");
        }

        /// <summary>
        /// Writes the PPM as two bytes, low byte first: 15000 (0x3A98) becomes 98 3A. The request
        /// asks for an ack. TiFocEsc.PPM is set before sending, so it holds the requested value
        /// until Handler_SetDevicePPM resets it to 0 on failure.
        /// </summary>
        private void SetDevicePPM(byte addr, ushort ppm)
        {
            Packet txPacket = new Packet();
            byte[] parm = new byte[2];
            parm[0] = (byte)ppm;
            parm[1] = (byte)(ppm >> 8);
            ProtocolHelper.CreatPacket(Addr.Host, addr, 0, FocCmd.SetPPM, parm, 0x00, 2, NeedAck.Ack, ref txPacket);
            txPacket.Handler = Handler_SetDevicePPM;
            txPacket.Retry = 3;
            txPacket.Timeout = 100;
            TiFocEsc.PPM = ppm;
            SendPacket(txPacket, true);
        }

        /// <summary>
        /// Any non-ack event, including a timeout after the retries, sets TiFocEsc.PPM to 0 so it
        /// no longer holds the unconfirmed value.
        /// </summary>
        private void Handler_SetDevicePPM(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                return;
            }
            TiFocEsc.PPM = 0;
            WindowsNotify(Status.Warning, "PPM更新失败");
        }

        private void OnUpdatePPM()
        {
            // Converts the entered microseconds to tenths by multiplying by 10 and truncating:
            // 1500.05 gives 15000. A ushort holds at most 6553.5 in these units.
            ushort _ppm = (ushort)(TxtFocPPMInput.DoubleValue * 10);
            SetDevicePPM(TiFocEsc.Address, _ppm);
            LogAppend("PPM=" + _ppm.ToString());
        }

        private void OnTxtFocPPMInputChange(HandyControl.Data.FunctionEventArgs<double> e)
        {
            // The text box and the slider mirror each other: each change handler writes the new
            // value into the other control.
            SliderFocPPM.DoubleValue = e.Info;
        }

        private void OnSliderPPMChange(RoutedPropertyChangedEventArgs<double> e)
        {
            TxtFocPPMInput.DoubleValue = e.NewValue;
        }

        /// <summary>
        /// Updates every step whose Name matches, so duplicate names all receive the same result.
        /// If nothing matches, nothing changes.
        /// </summary>
        private void SetResultListByName(string name, string result, string value)
        {
            foreach (ItemList.TestItem v in this.StepList)
            {
                if (v.Name == name)
                {
                    v.Result = result;
                    v.Value = value;
                }
            }
        }

        /// <summary>
        /// Writes only when the index is inside the list and the item at that position has an Index
        /// equal to it. Entries whose Index does not match their position are left unchanged.
        /// </summary>
        private void SetResultListByIndex(int index, string result, string value)
        {
            if (index >= StepList.Count)
            {
                return;
            }
            if (index != StepList[index].Index)
            {
                return;
            }
            StepList[index].Result = result;
            StepList[index].Value = value;
        }

        /// <summary>
        /// Sends cmd without asking for an ack and returns true as soon as SendPacket returns. The
        /// true says nothing about delivery; the outcome arrives later in ScriptPacketHandler.
        /// retry defaults to 0, so without an argument a lost reply is not retried.
        /// </summary>
        private bool ScriptSendPacket(byte receiver, byte cmd, int retry = 0, int timeout = 100)
        {
            var tx = new Packet();
            tx.Handler = ScriptPacketHandler;
            tx.Retry = retry;
            tx.Timeout = timeout;
            ProtocolHelper.CreatPacket(Addr.Host, receiver, 0, cmd, NeedAck.NotAck, ref tx);
            SendPacket(tx, true);
            return true;
        }
    }
}
