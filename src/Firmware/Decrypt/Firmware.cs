/*
 * Reads an EPK package file, checks its header, and AES-decrypts the body into a list of firmware
 * sub-packets. DecryptEpk loads the whole file into memory and reads fixed header fields at known
 * byte offsets, keeping them in EpkInfo. It then decrypts everything from offset 4096 onward with
 * the key stored in the header. The decrypted bytes are walked packet by packet into EncPackets,
 * while the text of every parsed field builds up in one string that Log hands to DebugHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Firmware.Decrypt
{
    /// <summary>
    /// Holds the results of the last DecryptEpk call in its public fields; each call clears and
    /// refills EncPackets and EpkPacket, so a caller should read them before calling again.
    /// </summary>
    public class FirmwareDecrypt
    {
        /// <summary>
        /// Compared with the first four bytes of the file, read with BitConverter in the platform's
        /// byte order.
        /// </summary>
        private const uint EpkPacketHeader = 0x7E7E7E7E;
        private const uint EpkPacketTail = 0xE7E7E7E7;
        /// <summary>
        /// DecryptEpk rejects any package whose version field at offset 12 differs from this value.
        /// </summary>
        private const uint EpkPacketVersion = 2;
        /// <summary>
        /// 头部信息大小
        /// </summary>
        private const uint EpkPacketInfoSize = 4096;

        private const byte HW_MAJ_LENGTH = 16; // 硬件主版本
        private const byte HW_SUB_LENGTH = 16; // 硬件次版本
        private const byte SN_LENGTH = 10; // 硬件版本
        /// <summary>
        /// Size of the serial number field in both the package header and each sub-packet.
        /// </summary>
        private const byte PACKET_SN_LENGTH = 16; // 兼容设备版本

        /// <summary>
        /// bin文件类型
        /// </summary>
        public enum FirmwareEncryptType : uint
        {
            /// <summary>
            /// Firmware-level encryption marker read from each sub-packet; DecryptEpk only records
            /// and logs it.
            /// </summary>
            NONE = 0,
            TYPE1 = 1
        }

        /// <summary>
        /// Epk包解密类型
        /// </summary>
        public enum EpkEncryptType : uint
        {
            /// <summary>
            /// Package-level encryption marker; DecryptEpk logs it, and the body goes through the
            /// AES decryptor whatever its value.
            /// </summary>
            NONE = 0,
            AES = 1
        }

        public enum EpkPacketType : uint
        {
            /// <summary>
            /// Only defined package type; DecryptEpk logs the type field and does not compare it
            /// with this.
            /// </summary>
            FIRMWARE = 0,
        }

        /// <summary>
        /// Receives each log text with a newline appended.
        /// </summary>
        public delegate void LogTrace(string info);
        /// <summary>
        /// May be left null; Log then only updates DebugInfo.
        /// </summary>
        public LogTrace DebugHandler;
        public string DebugInfo = "";
        /// <summary>
        /// Keeps the latest text in DebugInfo and forwards it to DebugHandler if one is attached.
        /// </summary>
        public void Log(string info)
        {
            DebugInfo = info;
            DebugHandler?.Invoke(info + Environment.NewLine);
        }

        /// <summary>
        /// 固件内存
        /// </summary>
        public class Firmware
        {
            /// <summary>
            /// Path of the firmware file tied to this entry after EPK decryption.
            /// </summary>
            public string Path;          // 为了EPK解密后找到相关固件
            public uint Index;          // 序列号
            public uint Type;            // 固件类型

            public FirmwareEncryptType EncryptType;    // 加密类型
            public string Name;            // 固件名称
            public uint AppVer;            // 软件版本
            public uint BootVerFilter;     // 加载版本
            public uint AppVerFilter;      // 兼容版本
            public string HardwareMajor;   // 硬件主版本
            public string HardwareSub;     // 硬件子版本
            public string SerialNumberFilter; // 锁定SN
            public ushort CheckSum;        // 校验和
            public List<byte> Data = new List<byte>();              // 数据
        }

        /// <summary>
        /// ENC包独立信息
        /// </summary>
        public class EncPacket
        {
            /// <summary>
            /// Sequence number read first from each decrypted sub-packet record.
            /// </summary>
            public uint Index;          // 序列号
            public uint Type;            // 固件类型

            public FirmwareEncryptType EncryptType;    // 加密类型

            /// <summary>
            /// Fixed 32-byte name field; unused trailing bytes stay in the array and show up in the
            /// decoded string.
            /// </summary>
            public byte[] Name = new byte[32];              // 名称
            public uint Version;              // 软件版本
            public uint BootFilter;           // 兼容加载版本
            public uint AppVerFilter;         // 兼容软件版本
            public byte[] HardwareMajor = new byte[HW_MAJ_LENGTH];       // 硬件主版本
            public byte[] HardwareSub = new byte[HW_SUB_LENGTH];        // 硬件子版本
            /// <summary>
            /// Holds all 16 bytes of the serial filter, though the log shows only the first 8.
            /// </summary>
            public byte[] SerialNumberFilter = new byte[PACKET_SN_LENGTH];  // 设备编号
            /// <summary>
            /// Number of data bytes that follow the 110-byte record header; it also sets where the
            /// next record begins.
            /// </summary>
            public uint Size;                 // 数据大小
            public ushort CheckSum;            // 数据校验和
            public byte PrivateKey;         // 私钥
            /// <summary>
            /// Firmware payload copied out of the decrypted buffer, still in whatever form
            /// EncryptType describes.
            /// </summary>
            public List<byte> Data = new List<byte>();                      // 数据
        }

        /// <summary>
        /// Cleared by DecryptEpk on every call.
        /// </summary>
        public List<Firmware> Firmwares = new List<Firmware>();
        /// <summary>
        /// Filled in file order, one entry per sub-packet, by DecryptEpk.
        /// </summary>
        public List<EncPacket> EncPackets = new List<EncPacket>();


        /// <summary>
        /// Mirrors the package header: the 4-byte fields sit at offsets 0 to 24, the hardware and
        /// serial strings at 28, 44 and 60, the encryption type at 76, the key length at 80 and the
        /// key itself at 84.
        /// </summary>
        public class EpkPacketInfo
        {
            public uint Header = 0;                                    // 协议头，代表EPK包
            public uint Size = 0;                                      // 大包大小
            public uint CreatTime = 0;                                 // 生成时间
            public uint PacketVersion = 0;                             // EPK大包版本号
            public uint Type;                                   // 包类型
            public uint PacketNum;                                     // EPK大包中小包的数量（即全部打包在一起的文件数量）
            public uint SoftwareVersion;                               // 大包软件版本号
            public byte[] HardwareMajor = new byte[HW_MAJ_LENGTH];     // 硬件主版本，兼容哪些设备
            public byte[] HardwareSub = new byte[HW_SUB_LENGTH];       // 硬件次版本，兼容哪些设备
            public byte[] SerialNumberFilter = new byte[PACKET_SN_LENGTH];    // 特定设备版本
            public EpkEncryptType EncryptType = 0;                     // 加密类型
            public uint EncryptKeyLen = 0;                             // 密钥长度
            public byte[] EncryptKey = new byte[32];                   // 密钥
        };

        /// <summary>
        /// Reused across calls, so fields a failed parse did not reach keep their previous values.
        /// </summary>
        public EpkPacketInfo EpkInfo = new EpkPacketInfo();
        /// <summary>
        /// Raw bytes of the whole file, header included, in their undecrypted form.
        /// </summary>
        public List<byte> EpkPacket = new List<byte>();
        /// <summary>
        /// Copy of the AES key from the last parsed header, replaced on each call.
        /// </summary>
        private List<byte> EpkPacketKey = new List<byte>();



        /// <summary>
        /// Returns true only when the header checks pass and all PacketNum records are parsed; a
        /// missing file or a bad magic value returns false without logging, while a version
        /// mismatch or any thrown exception logs the collected text and returns false.
        /// </summary>
        public bool DecryptEpk(string path)
        {
            string info = "";
            info += Environment.NewLine;
            if (File.Exists(path))
            {
                try
                {
                    // Emptied before the file is read, so any failure leaves them empty or partly
                    // filled.
                    EncPackets.Clear();
                    Firmwares.Clear();
                    EpkPacket.Clear();
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        int idx = 0;
                        // The whole file is read in one pass, and all offsets below index into
                        // this array.
                        byte[] data = new byte[stream.Length];

                        stream.Read(data, 0, (int)stream.Length);
                        EpkPacket.AddRange(data);

                        // Magic number at offset 0.
                        var header = BitConverter.ToUInt32(data, idx);
                        if (header != EpkPacketHeader)
                        {
                            return false;
                        }
                        idx += 4;
                        //------------------------------------------------
                        uint size = BitConverter.ToUInt32(data, idx);
                        idx += 4;
                        info += "大包大小：" + size + Environment.NewLine;

                        //------------------------------------------------

                        //------------------------------------------------
                        EpkInfo.CreatTime = BitConverter.ToUInt32(data, idx);
                        idx += 4;
                        // 获取 1970.1.1 的 「本地时间」
                        DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
                        // CreatTime is a count of seconds after 1970-01-01, added to that date
                        // after it has been converted through the system time zone; for example, a
                        // value of 86400 gives 1970-01-02 at the same clock time.
                        startTime = startTime.AddSeconds(EpkInfo.CreatTime);
                        info += "生成时间：" + startTime.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;
                        //------------------------------------------------

                        //------------------------------------------------

                        EpkInfo.PacketVersion = BitConverter.ToUInt32(data, idx);
                        // The version is checked before idx moves past it, so a mismatch returns
                        // while idx is still 12.
                        if (EpkInfo.PacketVersion != EpkPacketVersion)
                        {
                            info += "大包版本解析错误，程序：" + EpkPacketVersion.ToString("X8") + " 大包：" + EpkInfo.PacketVersion.ToString("X8") + Environment.NewLine;
                            Log(info);
                            return false;
                        }
                        idx += 4;
                        info += "大包大小：" + EpkInfo.PacketVersion.ToString("X8") + Environment.NewLine;
                        //------------------------------------------------
                        EpkInfo.Type = BitConverter.ToUInt32(data, idx);
                        idx += 4;
                        info += "大包类型：" + EpkInfo.Type.ToString("X8") + Environment.NewLine;
                        //------------------------------------------------

                        EpkInfo.PacketNum = BitConverter.ToUInt32(data, idx);
                        info += "小包个数：" + EpkInfo.PacketNum + Environment.NewLine;
                        idx += 4;
                        //------------------------------------------------

                        EpkInfo.SoftwareVersion = BitConverter.ToUInt32(data, idx);
                        idx += 4;
                        info += "大包软件版本号：" + EpkInfo.SoftwareVersion.ToString("X8") + Environment.NewLine;
                        //------------------------------------------------

                        System.Array.Copy(data, idx, EpkInfo.HardwareMajor, 0, HW_MAJ_LENGTH);
                        // The following string fields are decoded as UTF-8 over their full fixed
                        // length, padding included.
                        idx += HW_MAJ_LENGTH;
                        info += "大包兼容硬件主版本号：" + Encoding.UTF8.GetString(EpkInfo.HardwareMajor, 0, HW_MAJ_LENGTH) + Environment.NewLine;
                        //------------------------------------------------
                        System.Array.Copy(data, idx, EpkInfo.HardwareSub, 0, HW_SUB_LENGTH);
                        idx += HW_SUB_LENGTH;
                        info += "大包兼容硬件子版本号：" + Encoding.UTF8.GetString(EpkInfo.HardwareSub, 0, HW_SUB_LENGTH) + Environment.NewLine;
                        //------------------------------------------------

                        System.Array.Copy(data, idx, EpkInfo.SerialNumberFilter, 0, PACKET_SN_LENGTH);
                        idx += PACKET_SN_LENGTH;
                        info += "大包兼容硬件版本号：" + Encoding.UTF8.GetString(EpkInfo.SerialNumberFilter, 0, PACKET_SN_LENGTH) + Environment.NewLine;

                        //------------------------------------------------
                        EpkInfo.EncryptType = (EpkEncryptType)BitConverter.ToUInt32(data, idx);
                        // Read from offset 76.
                        idx += 4;
                        info += "加密类型：" + EpkInfo.EncryptType + Environment.NewLine;
                        //------------------------------------------------

                        EpkInfo.EncryptKeyLen = BitConverter.ToUInt32(data, idx);
                        // Key length at offset 80; the key bytes start right after it, at 84.
                        idx += 4;
                        info += "密钥长度：" + EpkInfo.EncryptKeyLen + Environment.NewLine;
                        //------------------------------------------------

                        byte[] key = new byte[EpkInfo.EncryptKeyLen];
                        // Array.Copy throws if the key length runs past the end of the file, and
                        // the catch turns that into false.
                        System.Array.Copy(data, idx, key, 0, EpkInfo.EncryptKeyLen);
                        EpkPacketKey.Clear();
                        EpkPacketKey.AddRange(key);

                        // The key is masked in the log text.
                        info += "固件包密钥: ******" + Environment.NewLine;

                        //------------------------------------------------



                        RijndaelManaged rm = new RijndaelManaged();

                        // Rijndael accepts only 16, 24 or 32 byte keys; any other length throws
                        // here and ends up in the catch.
                        rm.Key = key;
                        // ECB decrypts each 16-byte block on its own with no IV, so only the key
                        // is needed.
                        rm.Mode = CipherMode.ECB;
                        rm.Padding = PaddingMode.PKCS7;
                        ICryptoTransform transform = rm.CreateDecryptor();
                        // Decrypts from offset 4096 to the end of the file; that span must be a
                        // multiple of 16 bytes with valid PKCS7 padding, or TransformFinalBlock
                        // throws, and the padding is stripped from result.
                        byte[] result = transform.TransformFinalBlock(data, (int)EpkPacketInfoSize, (int)(data.Length - EpkPacketInfoSize));

                        // From here idx is an offset into the decrypted buffer, not the file.
                        idx = 0;
                        // Records lie back to back: 110 header bytes, then Size data bytes, with
                        // no alignment between them.
                        for (int x = 0; x < EpkInfo.PacketNum; x++)
                        {
                            EncPacket data_t = new EncPacket();

                            data_t.Index = BitConverter.ToUInt32(result, idx);
                            idx += 4;
                            info += "固件编号: " + data_t.Index + Environment.NewLine;

                            data_t.Type = BitConverter.ToUInt32(result, idx);
                            idx += 4;
                            info += "固件类型: " + data_t.Type + Environment.NewLine;

                            data_t.EncryptType = (FirmwareEncryptType)BitConverter.ToUInt32(result, idx);
                            idx += 4;
                            info += "加密方式: " + data_t.EncryptType + Environment.NewLine;

                            // Name sits at offset 12 within the record, after the index, type and
                            // encryption fields.
                            System.Array.Copy(result, idx, data_t.Name, 0, 32);
                            idx += 32;
                            string name = Encoding.UTF8.GetString(data_t.Name, 0, 32);
                            info += "固件名称: " + name + Environment.NewLine;

                            data_t.Version = BitConverter.ToUInt32(result, idx);
                            idx += 4;
                            info += "软件版本: " + data_t.Version.ToString("X8") + Environment.NewLine;

                            data_t.BootFilter = BitConverter.ToUInt32(result, idx);
                            idx += 4;
                            info += "Boot版本: " + data_t.BootFilter.ToString("X8") + Environment.NewLine;

                            data_t.AppVerFilter = BitConverter.ToUInt32(result, idx);
                            idx += 4;
                            info += "App版本: " + data_t.AppVerFilter.ToString("X8") + Environment.NewLine;

                            System.Array.Copy(result, idx, data_t.HardwareMajor, 0, HW_MAJ_LENGTH);
                            idx += HW_MAJ_LENGTH;
                            string hw_maj = Encoding.UTF8.GetString(data_t.HardwareMajor, 0, HW_MAJ_LENGTH);
                            info += "硬件主版本: " + hw_maj + Environment.NewLine;

                            System.Array.Copy(result, idx, data_t.HardwareSub, 0, HW_SUB_LENGTH);
                            idx += HW_SUB_LENGTH;
                            string hw_sub = Encoding.UTF8.GetString(data_t.HardwareSub, 0, HW_SUB_LENGTH);
                            info += "硬件子版本: " + hw_sub + Environment.NewLine;


                            System.Array.Copy(result, idx, data_t.SerialNumberFilter, 0, PACKET_SN_LENGTH);
                            idx += PACKET_SN_LENGTH;
                            // Only the first 8 bytes go into the log, while all 16 are kept in the
                            // field.
                            string snstr = Encoding.UTF8.GetString(data_t.SerialNumberFilter, 0, 8);
                            info += "兼容SN: " + snstr + Environment.NewLine;

                            data_t.Size = BitConverter.ToUInt32(result, idx);
                            idx += 4;
                            info += "固件大小: " + data_t.Size + Environment.NewLine;

                            // The checksum is 2 bytes, which makes the record header 110 bytes
                            // long.
                            data_t.CheckSum = BitConverter.ToUInt16(result, idx);
                            idx += 2;
                            info += "固件校验和: " + data_t.CheckSum.ToString("X4") + Environment.NewLine;

                            // A Size that reaches past the decrypted data makes Array.Copy throw,
                            // which aborts the whole parse.
                            byte[] data_ = new byte[data_t.Size];
                            System.Array.Copy(result, idx, data_, 0, data_t.Size);
                            data_t.Data.Clear();
                            data_t.Data.AddRange(data_);
                            EncPackets.Add(data_t);

                            // For example, a first record with Size 100 puts the second record's
                            // Index at 4 + 4 + 4 + 32 + 4 + 4 + 4 + 16 + 16 + 16 + 4 + 2 + 100 =
                            // 210.
                            idx += (int)data_t.Size;
                        }
                        // All collected text is sent in one call once every record is parsed.
                        Log(info);

                        //------------------------------------------------

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text is appended to the fields already logged, which
                    // shows how far parsing got.
                    info += "异常：" + ex.ToString();
                    Log(info);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

    }
}
