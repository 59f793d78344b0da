using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using LinkUtils;

namespace CanHub.Logger
{
    /// 当前日志文件实体和解析器
    /// 解析器直接附加到日志记录器，一一对应
    public class CanHubLogger
    {

        /// 日志文件版本号 0x00010001
        public const uint LOG_VERSION = 0x00010001;
        /// 表明文件的类型，版本号之前的一个字节总为0xf0。
        /// 表示这是一个logging文件。
        public const uint FILE_TYPE_LOG = 0x000000f0;

        #region 解析器函数

        private const int FIELD_DATA_INDEX = 0;
        private const int FIELD_DATA_LENGTH = 4;
        private const int FIELD_DATA_TIME = 8;
        private const int FIELD_DATA_TYPE = 12;
        /// 日志数据区偏移量, 数据字段前13个字节为记录: 1)条目索引 2)长度 3)时间 4)类型
        private const int LOG_DATA_OFFSET = 13;
        /// 极简日志条目数据长度：1）记录索引(4) 2）长度(4) 3)时间戳(4) 4)类型(1) 5)CRC(2)  -> 15 Bytes
        private const int LOG_CTRL_LEN = 15;
        private const int LOG_CMD_VER_01 = 0x01;

        /// 调试函数
        public void Debug(string info)
        {
            DebugHandler?.Invoke(info);
        }

        public delegate void LogTrace(string info);

        /// <summary>
        /// 重放/打印/调试接口
        /// 此接口供外部程序进行重放/打印/调试
        /// </summary>
        public LogTrace DebugHandler;

        #endregion

        /// 当前日志文件
        public LogFile logFile = new LogFile();

        /// <summary>
        /// 向当前日志记录器中载入文件
        /// </summary>
        /// <param name="path">需要载入的文件</param>
        /// <returns>返回错误码</returns>
        public uint LoadFile(string path)
        {
            if (File.Exists(path))
            {
                Debug("Open Log:" + path);
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    uint FileType, Version;

                    int ptr = 0;
                    byte[] bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, (int)fs.Length);

                    #region 顶部文件头

                    FileType = BitConverter.ToUInt32(bytes, ptr);
                    ptr += 4;
                    if (FileType != FILE_TYPE_LOG)
                    {
                        return (uint)ErrorType.NotLogFile; // no a log file
                    }
                    Version = BitConverter.ToUInt32(bytes, ptr);
                    ptr += 4;
                    if (Version != LOG_VERSION)
                    {
                        return (uint)ErrorType.VersionError; //  wrong version log file
                    }

                    logFile.FileType = FileType;
                    logFile.FileVersion = Version;
                    logFile.TimeStamp = BitConverter.ToUInt32(bytes, ptr);
                    ptr += 4;
                    logFile.DateTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                    logFile.DateTime = logFile.DateTime.AddSeconds(logFile.TimeStamp);
                    logFile.userData.HubBoot = BitConverter.ToUInt32(bytes, ptr);
                    ptr += 4;
                    Debug("Can Hub Boot:" + Converter.UintToVersionString(logFile.userData.HubBoot));
                    logFile.userData.HubApp = BitConverter.ToUInt32(bytes, ptr);
                    ptr += 4;
                    Debug("Can Hub App:" + Converter.UintToVersionString(logFile.userData.HubApp));

                    byte[] tmp = new byte[16];
                    Array.Copy(bytes, ptr, tmp, 0, 16);
                    ptr += 16;
                    string str_hd = Encoding.UTF8.GetString(tmp, 0, 16);
                    logFile.userData.HubMajor = str_hd.Replace("\0", "");
                    Debug("Can Hub Hardware:" + logFile.userData.HubMajor);

                    Array.Copy(bytes, ptr, tmp, 0, 16);
                    ptr += 16;
                    string str_sn = Encoding.UTF8.GetString(tmp, 0, 16);
                    logFile.userData.HubSn = str_sn.Replace("\0", "");
                    Debug("Can Hub Sn:" + logFile.userData.HubSn);

                    ptr = 128;
                    #endregion
                    // 从0x000080开始(128 bytes之后)是记录单项。
                    // 每条记录经CRC校验正确，即表示该记录有效，否则抛出异常。
                    while (ptr < fs.Length)
                    {
                        int adr = ptr;                      // 本条日志开始地址
                        uint lenData = 0;                   // 数据段长度
                        LogItem log = new LogItem();        // 本条日志内容
                        log.isVaild = false;
                        try
                        {
                            log.Index = BitConverter.ToUInt32(bytes, adr);      // 本条日志序列编号
                            adr += 4;
                            log.Length = BitConverter.ToUInt32(bytes, adr);     // 本条日志长度
                            if (log.Length < LOG_CTRL_LEN || log.Length > (uint)(bytes.Length - ptr))
                            {
                                throw new Exception("length");
                            }
                            lenData = log.Length - LOG_CTRL_LEN;                // 日志数据长度
                            adr += 4;
                            byte[] item = new byte[log.Length];
                            Array.Copy(bytes, ptr, item, 0, log.Length);        // 本条日志完整数据
                            log.Bytes.AddRange(item);                           // 添加到日志字节信息
                            log.TimeStamp = BitConverter.ToUInt32(bytes, adr);  // 本条日志的时间戳
                            DateTime dt = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
                            log.DateTime = dt.AddSeconds(log.TimeStamp);
                            adr += 4;
                            byte type = bytes[adr];
                            log.Type = (LogType)type;                           // 本条日志的类型
                            adr += 1;
                            adr += (int)lenData;                                // 会直接跳过数据域，不用研究数据域怎么解析的。
                            log.CRC16 = BitConverter.ToUInt16(bytes, adr);      // 本条日志记录的校验值
                            adr += 2;
                            // 做CRC校验，如果校验值正确则保存该条记录到当前文件
                            ushort crc = Crc.CalcXmodemCrc(bytes, ptr, log.Length - 2);
                            if (log.CRC16 == crc)
                            {
                                log.isVaild = true;
                                logFile.Items.Add(log);
                            }
                            else
                            {
                                throw new Exception("crc");
                            }
                        }
                        catch (Exception e)
                        {
                            throw new Exception(e.ToString());
                        }
                        ptr += (int)log.Length;
                        Debug($"Log{log.Index} len:{log.Length} time:{log.TimeStamp} type:{log.Type} crc:{log.CRC16}");
                    }
                }
                ParseLogDataItem();
            };
            logFile.isVaild = true;
            return (uint)ErrorType.NoError;
        }

        /// 日志项目内容解析
        public bool ParseLogDataItem()
        {
            foreach (LogItem log in logFile.Items)
            {
                LogItem item = new LogItem();
                item = log;
                if (!log.isVaild)
                    continue;
                switch (log.Type)
                {
                    case LogType.Text:
                        log.Data = Encoding.UTF8.GetString(log.Bytes.ToArray(), LOG_DATA_OFFSET, log.Bytes.Count - LOG_DATA_OFFSET - 2);
                        break;
                    case LogType.Cmd_Generic:
                    case LogType.Cmd_EscStatus:
                    case LogType.Cmd_Version:
                        ParseCmdLog(ref item);
                        break;
                }
            }
            return false;
        }
        /// 解析内容
        private bool ParseCmdLog(ref LogItem logItem)
        {
            CmdLogItem Log = new CmdLogItem();
            string title = "";

            byte[] bytes = logItem.Bytes.ToArray();
            if ((logItem.Type != LogType.Cmd_Generic) &&
                (logItem.Type != LogType.Cmd_Version) &&
                (logItem.Type != LogType.Cmd_EscStatus))
                return false;
            int offset = LOG_DATA_OFFSET;
            Log.Version = bytes[offset]; offset++;
            Log.Vbus = BitConverter.ToUInt16(bytes, offset); offset += 2;
            Log.ChannelMask = BitConverter.ToUInt16(bytes, offset); offset += 2;
            Log.Channels = bytes[offset]; offset++;
            while (offset < bytes.Length - 2)
            {
                ChannelItem item = new ChannelItem();
                item.Channel = bytes[offset]; offset++;
                item.Length = BitConverter.ToUInt16(bytes, offset); offset += 2;
                if (offset + item.Length >= bytes.Length)   break;
                byte[] tmp = new byte[item.Length];
                Array.Copy(bytes, offset, tmp, 0, item.Length);
                item.Bytes.AddRange(tmp);
                offset += item.Length;
                Log.items.Add(item);
            }
            switch ((byte)Log.Version)
            {
                case LOG_CMD_VER_01:
                    ParseCmdData_V01(ref Log);                  break;
                default:
                    break;
            }
            if (Log.items.Count >= 1)
            {
                if (Log.Channels >= 1)
                {
                    foreach (ChannelItem item in Log.items)
                    {
                        foreach (string str in item.Values.Title)
                        {
                            title += str + $"[{item.Channel}],";
                        }
                    }
                }
                else
                {
                    foreach (string str in Log.items[0].Values.Title)
                    {
                        title += str + ",";
                    }
                }
            }
            logItem.Title = title;
            logItem.Data = Log;
            return true;
        }

        public bool ExportToCsv(string path)
        {
            if (string.IsNullOrEmpty(path) || !logFile.isVaild)
                return false;
            Debug("Log export csv: " + path);

            string exportStr = "";
            exportStr = exportStr + "Type:" + logFile.FileType.ToString("X8") + Environment.NewLine;
            exportStr = exportStr + "Version:" + Converter.UintToHexVersionString(logFile.FileVersion) + Environment.NewLine;
            exportStr = exportStr + "CreatTime:" + logFile.DateTime.ToString() + Environment.NewLine;
            exportStr = exportStr + "Boot:" + Converter.UintToHexVersionString(logFile.userData.HubBoot) + Environment.NewLine;
            exportStr = exportStr + "App:" + Converter.UintToHexVersionString(logFile.userData.HubApp) + Environment.NewLine;
            exportStr = exportStr + "Hardware:" + logFile.userData.HubMajor + Environment.NewLine;
            exportStr = exportStr + "SN:" + logFile.userData.HubSn + Environment.NewLine;
            string item_title = "";
            string log_title = "序号,时间,类型,";
            string cmd_title = "通道掩码,总通道数,HUB电压,";
            if (logFile.Items.Count > 0)
            {
                foreach (LogItem log in logFile.Items)
                {
                    string itemvalue = "";

                    if (log.Title != item_title)
                    {
                        item_title = log.Title;
                        string h = log_title + cmd_title + item_title;
                        exportStr = exportStr + h + Environment.NewLine;
                        Debug("Log title: " + h);
                    }
                    
                    exportStr = exportStr + log.Index.ToString() + ",";
                    exportStr = exportStr + log.TimeStamp.ToString() + ",";
                    exportStr = exportStr + log.Type.ToString() + ",";
                    {
                        if (log.Data.GetType() == typeof(CmdLogItem))
                        {
                            CmdLogItem data = (CmdLogItem)log.Data;
                            exportStr = exportStr + data.ChannelMask.ToString() + ",";
                            exportStr = exportStr + data.Channels.ToString() + ",";
                            exportStr = exportStr + data.Vbus.ToString() + ",";
                            foreach (ChannelItem item in data.items)
                            {
                                foreach ( object o in item.Values.Value)
                                {
                                    itemvalue = itemvalue + o.ToString() + ",";
                                }
                            }
                        }
                    }
                    Debug("Log value: " + itemvalue);
                    exportStr = exportStr + itemvalue + Environment.NewLine;
                }   
            }
            
            StreamWriter sw = new StreamWriter(path, false , Encoding.UTF8);
            sw.Write(exportStr);
            sw.Close();
            Debug("Export Done");
            return true;
        }


        public class ValueItem
        {
            public List<string> Title = new List<string>();
            public List<object> Value = new List<object>();
        }

        public class LogFile
        {
            public bool isVaild;
            public uint FileType;
            public uint FileVersion;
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
            public bool isVaild;
            public string Title;
            public uint Index;
            public uint Length;
            public uint TimeStamp;
            public DateTime DateTime;
            public LogType Type;
            public object Data;
            public ushort CRC16;
            public List<byte> Bytes = new List<byte>();
        }

        /// 控制器输出日志类型
        public enum LogType
        {
            Text = 208,
            Cmd_Generic = 209,
            Cmd_Version = 210,
            Cmd_EscStatus = 211,
        }

        public enum ErrorType
        {
            NoError = 0,
            NotLogFile = 1,
            VersionError = 2,
        }


        public class ChannelItem
        {
            public byte Channel;
            public ushort Length;
            public List<byte> Bytes = new List<byte>();
            public ValueItem Values = new ValueItem();
        }

        /// <summary>
        ///  Generic 日志项
        /// </summary>
        public class CmdLogItem
        {
            public byte Version;
            public ushort Vbus;
            public ushort ChannelMask;
            public byte Channels;
            public List<ChannelItem> items= new List<ChannelItem>();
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

        /// <summary>
        /// 文本日志项 
        /// </summary>
        public class TextLogItem
        {
            public string Data;
        }

        #region 报文解析

        /// 命令日志解析
        /// 命令日志格式, 第一个字节命令日志版本，之后为命令包
        /// |  命令  ID (1)  |  数据长度 (1)  |  数据  |
        private bool ParseCmdData_V01(ref CmdLogItem Log)
        {
            if (Log.Version != LOG_CMD_VER_01)
                return false;
            foreach (ChannelItem ch in Log.items)
            {
                int offset = 0;
                byte[] bytes = ch.Bytes.ToArray();
                while (offset < bytes.Length)
                {
                    byte cmd = bytes[offset++];
                    byte length = bytes[offset++];
                    ParseCmd(cmd, bytes, offset , ref ch.Values);
                    offset += length;
                }
            } 
            return true;
        }

        private bool ParseCmd(byte cmd, byte[] bytes , int offset , ref ValueItem values)
        {
            int max = bytes.Length;
            int ptr = offset;
            switch (cmd)
            {
                case 0x01:
                    if (ptr + 2 > max)    return false;
                    values.Title.Add("运行模式"); values.Value.Add(bytes[ptr]);  ptr++;
                    values.Title.Add("最大包长"); values.Value.Add(bytes[ptr]); 
                    break;
                case 0x02:
                    if (offset + 34 > max)    return false;
                    values.Title.Add("硬件"); String str = Encoding.UTF8.GetString(bytes, ptr, 16); str = str.Replace("\0", ""); values.Value.Add(str); ptr += 16;
                    values.Title.Add("序列号"); String str1 = Encoding.UTF8.GetString(bytes, ptr, 10); str1 = str1.Replace("\0", ""); values.Value.Add(str1); ptr += 10;
                    values.Title.Add("引导"); values.Value.Add(Converter.UintToVersionString(BitConverter.ToUInt32(bytes, ptr))); ptr += 4;
                    values.Title.Add("固件"); values.Value.Add(Converter.UintToVersionString(BitConverter.ToUInt32(bytes, ptr)));
                    break;
                case 0x13:
                    if (ptr + 16 > max)    return false;
                    values.Title.Add("电机"); String str3 = Encoding.UTF8.GetString(bytes, ptr, 16); str3 = str3.Replace("\0", ""); values.Value.Add(str3);
                    break;
                case 0x10:
                    if (offset + 19 > max)    return false;
                    values.Title.Add("状态"); values.Value.Add(bytes[ptr]); ptr++;
                    values.Title.Add("PPM"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
                    UInt32 TargetRPM = (UInt32)0; TargetRPM |= ((UInt32)bytes[ptr]) << 16; TargetRPM |= ((UInt32)bytes[ptr + 1]) << 8; TargetRPM |= bytes[ptr + 2];
                    values.Title.Add("目标转速"); values.Value.Add(TargetRPM); ptr += 3;
                    UInt32 Rpm = (UInt32)0; Rpm |= ((UInt32)bytes[ptr]) << 16; Rpm |= ((UInt32)bytes[ptr + 1]) << 8; Rpm |= bytes[ptr + 2];
                    values.Title.Add("当前转速"); values.Value.Add(Rpm); ptr += 3;
                    values.Title.Add("母线电压"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
                    values.Title.Add("母线电流"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
                    values.Title.Add("TMos"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
                    values.Title.Add("TCap"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); 
                    break;
                case 0x11:
                    if (ptr + 11 > max)    return false;
                    values.Title.Add("调制比"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
                    values.Title.Add("线电流"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
                    values.Title.Add("负载状态"); values.Value.Add(bytes[ptr]); ptr ++;
                    values.Title.Add("加速度"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
                    values.Title.Add("PPM错误"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
                    values.Title.Add("通信错误"); values.Value.Add(BitConverter.ToUInt16(bytes, ptr)); ptr += 2;
                    break;
                case 0x12:
                    if (ptr + 32 > max)    return false;
                    values.Title.Add("错误状态"); if (bytes[ptr] == 0)  values.Value.Add("无"); 
                    else 
                    {
                        String ErrStr = "";
                        for (int i = 0; i < 32; i++ )
                        {
                            ErrStr += bytes[ptr + i].ToString("X2") + " ";
                        }
                        values.Value.Add(ErrStr);
                    } 
                    break;
                default:
                    values.Title.Add("未识别(" + cmd.ToString("X2") + ")");
                    String NoneErrStr = "";
                    for (int i = ptr; i < bytes.Length; i++)
                    {
                        NoneErrStr += bytes[i].ToString("X2") + " ";
                    }
                    values.Value.Add(NoneErrStr);
                    break;
            }
            return true;
        }
        #endregion
    }
}
