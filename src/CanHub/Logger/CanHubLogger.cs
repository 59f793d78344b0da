/*
 * Loads a hub binary log into memory, decodes its records into named values and writes them out as
 * CSV. LoadFile checks the type and version words, reads the hub identity block and walks the
 * records from byte 128, keeping each one whose CRC matches. It then calls ParseLogDataItem, which
 * decodes text records into strings and command records into per-channel title and value lists.
 * All results live in the shared logFile field, and ExportToCsv runs only after LoadFile has
 * marked it valid. Items is appended to and never cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Helpers.Protocol;
using LinkUtils;

namespace CanHub.Logger
{
    public class CanHubLogger
    {
        public const uint LOG_VERSION = 0x00010001;
        public const uint FILE_TYPE_LOG = 0xF0;

        /// <summary>
        /// Byte offsets inside one record: index at 0, length at 4, time at 8, type at 12 and
        /// payload from 13.
        /// </summary>
        private const int FIELD_DATA_INDEX = 0;
        private const int FIELD_DATA_LENGTH = 4;
        private const int FIELD_DATA_TIME = 8;
        private const int FIELD_DATA_TYPE = 12;
        private const int LOG_DATA_OFFSET = 13;
        /// <summary>
        /// Fixed bytes per record: 4 index, 4 length, 4 time, 1 type and 2 CRC, so the payload
        /// length is Length minus 15.
        /// </summary>
        private const int LOG_CTRL_LEN = 15;
        /// <summary>
        /// Only command payloads whose version byte equals this get their values decoded.
        /// </summary>
        private const int LOG_CMD_VER_01 = 1;

        /// <summary>
        /// Parallel lists: Title[i] names Value[i].
        /// </summary>
        public class ValueItem
        {
            public List<string> Title = new List<string>();
            public List<object> Value = new List<object>();
        }

        public class LogFile
        {
            /// <summary>
            /// Set only when LoadFile finishes without error; ExportToCsv refuses to run until
            /// then.
            /// </summary>
            public bool isVaild;
            public uint FileType;
            public uint FileVersion;
            /// <summary>
            /// Seconds added to the Unix epoch, taken in local time, to form DateTime.
            /// </summary>
            public uint TimeStamp;
            public DateTime DateTime;
            public UserData userData = new UserData();
            public List<LogItem> Items = new List<LogItem>();
        }

        public class UserData
        {
            public uint HubBoot;
            public uint HubApp;
            public string HubMajor;
            public string HubSn;
            public List<byte> Rsvd = new List<byte>();
        }

        public class LogItem
        {
            /// <summary>
            /// Set when the stored CRC matched; only such items are added to Items.
            /// </summary>
            public bool isVaild;
            /// <summary>
            /// For command records, the titles of every channel joined with trailing commas; null
            /// for other records.
            /// </summary>
            public string Title;
            public uint Index;
            public uint Length;
            public uint TimeStamp;
            public DateTime DateTime;
            public LogType Type;
            /// <summary>
            /// A string for text records or a CmdLogItem for command records.
            /// </summary>
            public object Data;
            public ushort CRC16;
            /// <summary>
            /// The record's raw bytes, from its index field through its CRC.
            /// </summary>
            public List<byte> Bytes = new List<byte>();
        }

        /// <summary>
        /// One channel entry from a command payload: the channel number, data length and data, plus
        /// the values decoded from it.
        /// </summary>
        public class ChannelItem
        {
            public byte Channel;
            public ushort Length;
            public List<byte> Bytes = new List<byte>();
            public ValueItem Values = new ValueItem();
        }

        public class CmdLogItem
        {
            public byte Version;
            public ushort Vbus;
            public ushort ChannelMask;
            public byte Channels;
            public List<ChannelItem> items = new List<ChannelItem>();
        }

        public class VersionLogItem
        {
            public byte Version;
            public ushort Vbus;
            public byte Channels;
            public List<ChannelItem> items = new List<ChannelItem>();
        }

        public class EscLogItem
        {
            public byte Version;
            public ushort Vbus;
            public ushort ChannelMask;
            public byte Channels;
            public List<ChannelItem> items = new List<ChannelItem>();
        }

        public class TextLogItem
        {
            public string Data;
        }

        public enum ErrorType
        {
            NoError = 0,
            NotLogFile = 1,
            VersionError = 2,
        }

        public enum LogType
        {
            Text = 0xD0,
            Cmd_Generic = 0xD1,
            Cmd_Version = 0xD2,
            Cmd_EscStatus = 0xD3,
        }

        public delegate void LogTrace(string info);

        /// <summary>
        /// Optional sink for progress text; with no handler attached, Debug does nothing.
        /// </summary>
        public LogTrace DebugHandler;

        public LogFile logFile = new LogFile();

        public void Debug(string info)
        {
            DebugHandler?.Invoke(info);
        }

        /// <summary>
        /// 加载日志文件
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public uint LoadFile(string path)
        {
            // A missing path returns NotLogFile.
            if (File.Exists(path))
            {
                Debug("Open Log:" + path);
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    uint fileType, fileVersion;
                    int pos = 0;
                    // The whole file is read into memory; files shorter than 52 bytes make the
                    // header reads below throw.
                    byte[] bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, (int)fs.Length);

                    // The header holds words read with BitConverter: type at 0, version at 4,
                    // creation time at 8, boot version at 12 and application version at 16.
                    fileType = BitConverter.ToUInt32(bytes, pos);
                    pos += 4;
                    if (fileType != FILE_TYPE_LOG)
                    {
                        // A wrong type or version returns an error code before logFile is touched.
                        return (uint)ErrorType.NotLogFile;
                    }

                    fileVersion = BitConverter.ToUInt32(bytes, pos);
                    pos += 4;
                    if (fileVersion != LOG_VERSION)
                    {
                        return (uint)ErrorType.VersionError;
                    }

                    logFile.FileType = fileType;
                    logFile.FileVersion = fileVersion;
                    logFile.TimeStamp = BitConverter.ToUInt32(bytes, pos);
                    pos += 4;
                    // The epoch is shifted into the current local zone, and the stamp is added to
                    // it as seconds.
                    DateTime fileStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                    logFile.DateTime = fileStart.AddSeconds(logFile.TimeStamp);

                    logFile.userData.HubBoot = BitConverter.ToUInt32(bytes, pos);
                    pos += 4;
                    Debug("Can Hub Boot:" + Converter.UintToVersionString(logFile.userData.HubBoot));

                    logFile.userData.HubApp = BitConverter.ToUInt32(bytes, pos);
                    pos += 4;
                    Debug("Can Hub App:" + Converter.UintToVersionString(logFile.userData.HubApp));

                    // The hardware name at 20 and the serial number at 36 are 16 bytes each,
                    // decoded as UTF-8 with the NUL padding removed.
                    byte[] major = new byte[16];
                    Array.Copy(bytes, pos, major, 0, 16);
                    pos += 16;
                    string majorStr = Encoding.UTF8.GetString(major, 0, 16);
                    logFile.userData.HubMajor = majorStr.Replace("\0", "");
                    Debug("Can Hub Hardware:" + logFile.userData.HubMajor);

                    byte[] sn = new byte[16];
                    Array.Copy(bytes, pos, sn, 0, 16);
                    pos += 16;
                    string snStr = Encoding.UTF8.GetString(sn, 0, 16);
                    logFile.userData.HubSn = snStr.Replace("\0", "");
                    Debug("Can Hub Sn:" + logFile.userData.HubSn);

                    /* 日志条目起始位置 */
                    pos = 128;
                    // Records follow back to back from offset 128 to the end of the file; each
                    // pass consumes one record.
                    while (pos < fs.Length)
                    {
                        int itemPos = pos;
                        uint dataLen = 0;
                        LogItem item = new LogItem();
                        item.isVaild = false;
                        try
                        {
                            item.Index = BitConverter.ToUInt32(bytes, itemPos);
                            itemPos += 4;
                            item.Length = BitConverter.ToUInt32(bytes, itemPos);
                            // A length under 15 cannot hold the fixed fields, and a length past
                            // the file end cannot be copied; both abort the load.
                            if (item.Length < LOG_CTRL_LEN || item.Length > (uint)(bytes.Length - pos))
                            {
                                throw new Exception("length");
                            }
                            // Example: Length 40 gives 25 payload bytes at record offsets 13 to 37
                            // and the CRC at 38 and 39.
                            dataLen = item.Length - LOG_CTRL_LEN;
                            itemPos += 4;

                            byte[] raw = new byte[(int)item.Length];
                            Array.Copy(bytes, pos, raw, 0, (int)item.Length);
                            item.Bytes.AddRange(raw);

                            item.TimeStamp = BitConverter.ToUInt32(bytes, itemPos);
                            DateTime itemStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                            item.DateTime = itemStart.AddSeconds(item.TimeStamp);
                            itemPos += 4;

                            item.Type = (LogType)bytes[itemPos];
                            itemPos++;
                            itemPos += (int)dataLen;

                            // The stored CRC is read right after the payload is skipped.
                            item.CRC16 = BitConverter.ToUInt16(bytes, itemPos);
                            itemPos += 2;

                            // The CRC covers the record from its index field up to, but not
                            // including, its own two bytes.
                            ushort crc = Crc.CalcXmodemCrc(bytes, pos, item.Length - 2);
                            if (item.CRC16 == crc)
                            {
                                item.isVaild = true;
                                logFile.Items.Add(item);
                            }
                            else
                            {
                                throw new Exception("crc");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure inside a record is rethrown with the original text,
                            // including a length or CRC mismatch or a read past the buffer.
                            // LoadFile then throws instead of returning a code, and no later
                            // record is read.
                            throw new Exception(ex.ToString());
                        }

                        pos += (int)item.Length;
                        Debug(string.Format("Log{0} len:{1} time:{2} type:{3} crc:{4}", item.Index, item.Length, item.TimeStamp, item.Type, item.CRC16));
                    }
                }
                // Payload decoding runs only after every record has been read and checked.
                ParseLogDataItem();
            }
            else
            {
                return (uint)ErrorType.NotLogFile;
            }
            logFile.isVaild = true;
            return (uint)ErrorType.NoError;
        }

        /// <summary>
        /// 解析日志条目
        /// </summary>
        /// <returns></returns>
        public bool ParseLogDataItem()
        {
            // Invalid items are skipped, and types outside the four known ones keep Data null.
            foreach (LogItem log in logFile.Items)
            {
                // item and log are the same object, so the changes ParseCmdLog makes through ref
                // reach the listed item.
                LogItem item = log;
                if (!log.isVaild)
                {
                    continue;
                }

                switch (log.Type)
                {
                    case LogType.Text:
                        // The text starts at byte 13 and stops before the two CRC bytes at the
                        // end.
                        log.Data = Encoding.UTF8.GetString(log.Bytes.ToArray(), LOG_DATA_OFFSET, log.Bytes.Count - LOG_DATA_OFFSET - 2);
                        break;
                    case LogType.Cmd_Generic:
                    case LogType.Cmd_Version:
                    case LogType.Cmd_EscStatus:
                        ParseCmdLog(ref item);
                        break;
                }
            }
            // The result is false in every case, and LoadFile does not read it.
            return false;
        }

        private bool ParseCmdLog(ref LogItem logItem)
        {
            CmdLogItem cmdLog = new CmdLogItem();
            string title = "";
            byte[] bytes = logItem.Bytes.ToArray();

            if (logItem.Type != LogType.Cmd_Generic && logItem.Type != LogType.Cmd_Version && logItem.Type != LogType.Cmd_EscStatus)
            {
                return false;
            }

            int pos = LOG_DATA_OFFSET;
            // The payload header needs 6 bytes after offset 13 for version, Vbus, channel mask and
            // channel count, so records shorter than 19 bytes are left undecoded.
            if (bytes.Length < pos + 6)
            {
                return false;
            }
            cmdLog.Version = bytes[pos];
            pos++;
            cmdLog.Vbus = BitConverter.ToUInt16(bytes, pos);
            pos += 2;
            cmdLog.ChannelMask = BitConverter.ToUInt16(bytes, pos);
            pos += 2;
            cmdLog.Channels = bytes[pos];
            pos++;

            // Channel entries are read up to the two trailing CRC bytes. Each is one channel byte,
            // a two-byte length, then that many data bytes.
            while (pos < bytes.Length - 2)
            {
                ChannelItem channel = new ChannelItem();
                channel.Channel = bytes[pos];
                pos++;
                channel.Length = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                // An entry whose data would reach the last byte ends the scan. In a 40-byte record
                // with data starting at 22, length 16 ends at 38 and is kept, while length 18
                // reaches 40 and is dropped.
                if (pos + channel.Length >= bytes.Length)
                {
                    break;
                }
                byte[] channelBytes = new byte[channel.Length];
                Array.Copy(bytes, pos, channelBytes, 0, channel.Length);
                channel.Bytes.AddRange(channelBytes);
                pos += channel.Length;
                cmdLog.items.Add(channel);
            }

            // Other versions keep their raw channel bytes but get no titles or values.
            if (cmdLog.Version == LOG_CMD_VER_01)
            {
                ParseCmdData_V01(ref cmdLog);
            }

            // Titles are concatenated over all channels in order, each followed by a comma;
            // ExportToCsv compares these strings to decide when to write a new header row.
            for (int i = 0; i < cmdLog.items.Count; i++)
            {
                for (int j = 0; j < cmdLog.items[i].Values.Title.Count; j++)
                {
                    title = title + cmdLog.items[i].Values.Title[j] + ",";
                }
            }

            logItem.Title = title;
            logItem.Data = cmdLog;
            return true;
        }

        private bool ParseCmdData_V01(ref CmdLogItem Log)
        {
            if (Log.Version != LOG_CMD_VER_01)
            {
                return false;
            }

            foreach (ChannelItem channel in Log.items)
            {
                int pos = 0;
                byte[] bytes = channel.Bytes.ToArray();
                // Channel data is a run of entries, each a command byte, a length byte, then the
                // value; at least two bytes must remain to start one.
                while (pos + 1 < bytes.Length)
                {
                    byte cmd = bytes[pos++];
                    byte len = bytes[pos++];
                    ParseCmd(cmd, bytes, pos, ref channel.Values);
                    // The cursor always advances by the stated length, whatever ParseCmd read and
                    // even if it returned false.
                    pos += len;
                }

                // Each title is tagged with its channel so columns from different channels stay
                // apart; channel 3 turns 母线电压 into 母线电压[3].
                for (int i = 0; i < channel.Values.Title.Count; i++)
                {
                    channel.Values.Title[i] += string.Format("[{0}]", channel.Channel);
                }
            }
            return true;
        }

        private bool ParseCmd(byte cmd, byte[] bytes, int offset, ref ValueItem values)
        {
            // Bounds are checked against the whole channel buffer, not against the entry's own
            // length byte.
            int total = bytes.Length;
            int pos = offset;

            switch (cmd)
            {
                case GenericCmd.Ping:
                    // Each case returns false without adding anything when too few bytes remain,
                    // and the caller ignores the result.
                    if (pos + 2 > total)
                    {
                        return false;
                    }
                    values.Title.Add("运行模式");
                    values.Value.Add(bytes[pos]);
                    pos++;
                    values.Title.Add("最大包长");
                    values.Value.Add(bytes[pos]);
                    break;

                case GenericCmd.GetVersion:
                    // The hardware name, serial number and two 32-bit version words are read from
                    // this 34-byte span.
                    if (offset + 34 > total)
                    {
                        return false;
                    }
                    values.Title.Add("硬件");
                    string hardware = Encoding.UTF8.GetString(bytes, pos, ProtocolHelper.HardwareMajorLength);
                    hardware = hardware.Replace("\0", "");
                    values.Value.Add(hardware);
                    pos += ProtocolHelper.HardwareMajorLength;

                    values.Title.Add("序列号");
                    string sn = Encoding.UTF8.GetString(bytes, pos, ProtocolHelper.SerialNumberLength);
                    sn = sn.Replace("\0", "");
                    values.Value.Add(sn);
                    pos += ProtocolHelper.SerialNumberLength;

                    values.Title.Add("引导");
                    values.Value.Add(Converter.UintToVersionString(BitConverter.ToUInt32(bytes, pos)));
                    pos += 4;

                    values.Title.Add("固件");
                    values.Value.Add(Converter.UintToVersionString(BitConverter.ToUInt32(bytes, pos)));
                    break;

                case FocCmd.GetHardwareMinor:
                    if (pos + 16 > total)
                    {
                        return false;
                    }
                    values.Title.Add("电机");
                    string motor = Encoding.UTF8.GetString(bytes, pos, ProtocolHelper.HardwareMinorLength);
                    motor = motor.Replace("\0", "");
                    values.Value.Add(motor);
                    break;

                case FocCmd.GetStatus1:
                    // 30 bytes, consumed in order: a 1-byte state, a 2-byte pulse width, two
                    // 3-byte signed speeds, then ten 2-byte fields with a 1-byte load state among
                    // them.
                    if (offset + 30 > total)
                    {
                        return false;
                    }
                    values.Title.Add("运行状态");
                    values.Value.Add(bytes[pos]);
                    pos++;

                    values.Title.Add("油门脉宽");
                    // Raw readings are scaled by division, here by 10, so 15000 becomes 1500.0.
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos) / 10d);
                    pos += 2;

                    /* 24位有符号数 */
                    byte[] buf = new byte[4];
                    // The 24-bit little-endian value is copied into the low three bytes of a
                    // zeroed buffer and sign-extended when bit 23 is set. Bytes 18 FC FF give
                    // 0xFFFC18, widened to -1000 and shown as -100.
                    Array.Clear(buf, 0, buf.Length);
                    Array.Copy(bytes, pos, buf, 0, 3);
                    int raw = BitConverter.ToInt32(buf, 0);
                    if ((raw & 0x800000) == 0x800000)
                    {
                        raw = (int)(raw | 0xFF000000);
                    }
                    double targetSpeed = raw / 10f;
                    values.Title.Add("目标转速");
                    values.Value.Add(targetSpeed);
                    pos += 3;

                    Array.Clear(buf, 0, buf.Length);
                    Array.Copy(bytes, pos, buf, 0, 3);
                    raw = BitConverter.ToInt32(buf, 0);
                    if ((raw & 0x800000) == 0x800000)
                    {
                        raw = (int)(raw | 0xFF000000);
                    }
                    double currentSpeed = raw / 10f;
                    values.Title.Add("当前转速");
                    values.Value.Add(currentSpeed);
                    pos += 3;

                    values.Title.Add("母线电压");
                    // Divided by 100, so 2480 reads as 24.8; the fields read with ToInt16 below
                    // keep negative readings.
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos) / 100d);
                    pos += 2;

                    values.Title.Add("母线电流");
                    values.Value.Add(BitConverter.ToInt16(bytes, pos) / 10d);
                    pos += 2;

                    values.Title.Add("调制比率");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;

                    values.Title.Add("电机电流");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos) / 10d);
                    pos += 2;

                    values.Title.Add("场管温度");
                    values.Value.Add(BitConverter.ToInt16(bytes, pos) / 10d);
                    pos += 2;

                    values.Title.Add("电容温度");
                    values.Value.Add(BitConverter.ToInt16(bytes, pos) / 10d);
                    pos += 2;

                    values.Title.Add("芯片温度");
                    values.Value.Add(BitConverter.ToInt16(bytes, pos) / 10d);
                    pos += 2;

                    values.Title.Add("负载状态");
                    values.Value.Add(bytes[pos]);
                    pos++;

                    values.Title.Add("加速度值");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;

                    values.Title.Add("油门错误");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;

                    values.Title.Add("通信错误");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;
                    break;

                case FocCmd.GetStatus2:
                    // Eleven bytes: five 2-byte fields and one load-state byte, all stored
                    // unscaled.
                    if (pos + 11 > total)
                    {
                        return false;
                    }
                    values.Title.Add("调制比");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;

                    values.Title.Add("线电流");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;

                    values.Title.Add("负载状态");
                    values.Value.Add(bytes[pos]);
                    pos++;

                    values.Title.Add("加速度");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;

                    values.Title.Add("PPM错误");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;

                    values.Title.Add("通信错误");
                    values.Value.Add(BitConverter.ToUInt16(bytes, pos));
                    break;

                case FocCmd.GetErrorStatus:
                    if (pos + 32 > total)
                    {
                        return false;
                    }
                    values.Title.Add("错误状态");
                    // A zero first byte is shown as 00 alone; otherwise all 32 bytes are listed as
                    // two-digit hex separated by spaces.
                    if (bytes[pos] == 0)
                    {
                        values.Value.Add("00");
                    }
                    else
                    {
                        string errors = "";
                        for (int i = 0; i < 32; i++)
                        {
                            errors = errors + bytes[pos + i].ToString("X2") + " ";
                        }
                        values.Value.Add(errors);
                    }
                    break;

                default:
                    // An unknown command gets a title with its code in hex. Its value is every
                    // byte from the value start to the end of the channel buffer in hex, which can
                    // take in later entries.
                    values.Title.Add("未识别(" + cmd.ToString("X2") + ")");
                    string unknown = "";
                    for (int i = pos; i < bytes.Length; i++)
                    {
                        unknown = unknown + bytes[i].ToString("X2") + " ";
                    }
                    values.Value.Add(unknown);
                    break;
            }
            return true;
        }

        /// <summary>
        /// 导出CSV
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool ExportToCsv(string path)
        {
            // Needs a non-empty path and a successfully loaded file.
            if (string.IsNullOrEmpty(path) || !logFile.isVaild)
            {
                return false;
            }

            Debug("Log export csv: " + path);

            string content = "";
            // Seven key:value lines describe the file before any table rows.
            content = content + "Type:" + logFile.FileType.ToString("X8") + Environment.NewLine;
            content = content + "Version:" + Converter.UintToHexVersionString(logFile.FileVersion) + Environment.NewLine;
            content = content + "CreatTime:" + logFile.DateTime.ToString() + Environment.NewLine;
            content = content + "Boot:" + Converter.UintToHexVersionString(logFile.userData.HubBoot) + Environment.NewLine;
            content = content + "App:" + Converter.UintToHexVersionString(logFile.userData.HubApp) + Environment.NewLine;
            content = content + "Hardware:" + logFile.userData.HubMajor + Environment.NewLine;
            content = content + "SN:" + logFile.userData.HubSn + Environment.NewLine;

            string lastTitle = "";
            string baseTitle = "序号,时间,类型,";
            string hubTitle = "通道掩码,总通道数,HUB电压,";

            if (logFile.Items.Count > 0)
            {
                foreach (LogItem item in logFile.Items)
                {
                    string values = "";
                    // A header row is written whenever an item's title differs from the previous
                    // item's, so consecutive items with the same channel layout share one header.
                    // A text item after a command item also starts a new header, since its Title
                    // is null.
                    if (item.Title != lastTitle)
                    {
                        lastTitle = item.Title;
                        string title = baseTitle + hubTitle + lastTitle;
                        content = content + title + Environment.NewLine;
                        Debug("Log title: " + title);
                    }

                    content = content + item.Index.ToString() + ",";
                    // The time column holds the raw seconds value, not the converted DateTime.
                    content = content + item.TimeStamp.ToString() + ",";
                    content = content + item.Type.ToString() + ",";

                    // Only command records add the hub columns and channel values; other records
                    // end after the type column.
                    if (item.Data is CmdLogItem)
                    {
                        CmdLogItem cmdLog = (CmdLogItem)item.Data;
                        content = content + cmdLog.ChannelMask.ToString() + ",";
                        content = content + cmdLog.Channels.ToString() + ",";
                        // Vbus is written unscaled.
                        content = content + cmdLog.Vbus.ToString() + ",";
                        foreach (ChannelItem channel in cmdLog.items)
                        {
                            foreach (object value in channel.Values.Value)
                            {
                                values = values + value.ToString() + ",";
                            }
                        }
                    }

                    Debug("Log value: " + values);
                    content = content + values + Environment.NewLine;
                }
            }

            // The built string is written in one go, overwriting the file as UTF-8 with a
            // byte-order mark.
            StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8);
            writer.Write(content);
            writer.Close();
            Debug("Export Done");
            return true;
        }
    }
}
