/*
 * Loads a firmware image into NewApp, either from a raw binary file padded to 256-byte blocks or
 * from an encrypted container through FirmwareDecrypt, and then turns that image into transfer
 * payloads. An open method must succeed before CreatUpgradePacket is called, because packet
 * building needs non-empty AppData and an AppSize that is a multiple of 256. CreatUpgradePacket
 * fills DataPackets, PreparePacket, VerifyPacket and LinkSetFwInfoPacket on the instance passed by
 * ref. Progress and errors from the container path are appended to DebugString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Helpers.Protocol;
using Firmware.Decrypt;
using System.IO;
using System.Security.Cryptography;
using LinkUtils;

namespace Devices.Upgrade
{
    public class DeviceUpgrade
    {
        private const int HARDWARE_MAJOR_LENGTH = 16;
        private const int HARDWARE_MINOR_LENGTH = 16;
        private const int SERIAL_NUMBER_LENGHT = 10;

        public List<Packet> AckPacket = new List<Packet>();

        /// <summary>
        /// Filled by CreatUpgradePacket with consecutive slices of the image, in image order.
        /// </summary>
        public List<Packet> DataPackets = new List<Packet>();

        /// <summary>
        /// Eight-byte payload: type, id, image size as 4 bytes little-endian, then data packet
        /// count as 2 bytes little-endian.
        /// </summary>
        public Packet PreparePacket = new Packet();

        /// <summary>
        /// Two-byte payload holding the image CRC, low byte first.
        /// </summary>
        public Packet VerifyPacket = new Packet();

        public Packet LinkSetFwInfoPacket = new Packet();

        public Firmware NewApp = new Firmware();

        public byte TargetAddr { get; set; }

        public int PacketLimit { get; set; }

        public int RETRY_MAX = 3;

        public int AppDataIndex { get; set; }

        public int Retry { get; set; }

        public TimeSpan StartTime { get; set; }

        public string DebugString { get; set; }

        /// <summary>
        /// Set true when OpenEpkPacket succeeds and false when it fails; OpenBinFirmware leaves it
        /// unchanged.
        /// </summary>
        public bool Available { get; set; }

        public bool IsUpgrading { get; set; }

        public DeviceUpgrade()
        {
            Available = false;
            IsUpgrading = false;
        }

        /// <summary>
        /// Reads a raw image and pads it with 0xFF up to a multiple of 256 bytes; returns false and
        /// empties AppData if the file is missing or reading throws.
        /// </summary>
        public bool OpenBinFirmware(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        long dummy = 0;
                        // A 1000-byte file gives 1000 % 256 = 232 and 24 pad bytes (AppSize 1024);
                        // a 100-byte file gets 156 (AppSize 256); a 512-byte file gets none; an
                        // empty file becomes 256 bytes of 0xFF.
                        if (fs.Length > 256)
                        {
                            if (fs.Length % 256 != 0)
                            {
                                dummy = 256 - (fs.Length % 256);
                            }
                        }
                        else
                        {
                            dummy = 256 - fs.Length;
                        }
                        if (dummy != 0)
                        {
                            NewApp.AppSize = (uint)(fs.Length + dummy);
                        }
                        else
                        {
                            NewApp.AppSize = (uint)fs.Length;
                        }
                        byte[] data = new byte[NewApp.AppSize];
                        // Only the real file bytes are read; the tail filled next stays 0xFF, and
                        // the CRC below covers the padded buffer.
                        fs.Read(data, 0, (int)fs.Length);
                        for (int i = 0; i < dummy; i++)
                        {
                            data[fs.Length + i] = 0xFF;
                        }
                        NewApp.AppData.Clear();
                        NewApp.AppData.AddRange(data);
                        // A raw image has no header, so version and hardware fields get fixed
                        // values.
                        NewApp.AppVer = 0xFFFFFFFF;
                        NewApp.HwMajor = "123456789012345";
                        NewApp.SNFilter = "12345678";
                        NewApp.AppCrc = Crc.CalcXmodemCrc(data, NewApp.AppSize);
                        fs.Close();
                        return true;
                    }
                }
                catch
                {
                }
            }
            NewApp.AppData.Clear();
            return false;
        }

        /// <summary>
        /// Decrypts a container file and copies the first packet's metadata and data into NewApp; a
        /// missing file or failed decryption clears AppData, sets Available false and returns
        /// false.
        /// </summary>
        public bool OpenEpkPacket(string path)
        {
            if (File.Exists(path))
            {
                DebugString += "固件存在:" + path;
                try
                {
                    FirmwareDecrypt firm = new FirmwareDecrypt();
                    firm.EncPackets.Clear();
                    if (firm.DecryptEpk(path))
                    {
                        NewApp.Size = firm.EncPackets[0].Size;
                        NewApp.AppSize = firm.EncPackets[0].Size;
                        NewApp.AppVer = firm.EncPackets[0].Version;
                        NewApp.AppVerFilter = firm.EncPackets[0].AppVerFilter;
                        NewApp.BootVerFilter = firm.EncPackets[0].BootFilter;
                        NewApp.HwMajor = Encoding.UTF8.GetString(firm.EncPackets[0].HardwareMajor);
                        NewApp.HwMinor = Encoding.UTF8.GetString(firm.EncPackets[0].HardwareSub);
                        NewApp.SNFilter = Encoding.UTF8.GetString(firm.EncPackets[0].SerialNumberFilter);

                        NewApp.AppCrc = firm.EncPackets[0].CheckSum;

                        // Name is HwMajor up to its last '.', then "_V" and the version text; with
                        // no '.' in HwMajor, Substring gets -1 and throws, landing in the catch
                        // below.
                        string name = NewApp.HwMajor.Substring(0, NewApp.HwMajor.LastIndexOf('.'));
                        name += "_V" + Converter.UintToVersionString(NewApp.AppVer);
                        NewApp.Name = name;

                        NewApp.AppData.Clear();
                        NewApp.AppData.AddRange(firm.EncPackets[0].Data);
                        Available = true;
                        return true;
                    }
                    else
                    {
                        DebugString += "解析固件失败:" + path + firm.DebugInfo + Environment.NewLine;
                    }
                }
                catch (Exception ex)
                {
                    DebugString += "固件异常:" + ex.ToString() + Environment.NewLine;
                    return false;
                }
            }
            else
            {
                DebugString += "固件不存在:" + path + Environment.NewLine;
            }
            NewApp.AppData.Clear();
            Available = false;
            return false;
        }

        /// <summary>
        /// Builds every upgrade payload into Upgrade from its NewApp; returns false without
        /// building payloads when the size or limit checks fail or an exception occurs.
        /// </summary>
        public bool CreatUpgradePacket(byte sender, byte reciever, byte type, byte id, uint packetlimit, ref DeviceUpgrade Upgrade)
        {
            Upgrade.DataPackets.Clear();
            // The limit covers the whole packet, so the protocol control field length is removed
            // to get the room for payload bytes.
            packetlimit -= ProtocolHelper.PacketControlFieldLength;
            // Requires a 256-aligned size, data to send and more than 32 payload bytes per packet.
            if (Upgrade.NewApp.AppSize % 256 == 0 && Upgrade.NewApp.AppData.Count != 0
                && packetlimit > 32)
            {
                try
                {
                    byte[] appdata = Upgrade.NewApp.AppData.ToArray();
                    // The size sent in the payloads is the real data count, not NewApp.AppSize.
                    uint appsize = (uint)Upgrade.NewApp.AppData.Count;
                    ushort appcrc = Upgrade.NewApp.AppCrc;
                    uint appver = Upgrade.NewApp.AppVer;
                    uint appfilter = Upgrade.NewApp.AppVerFilter;
                    uint bootfilter = Upgrade.NewApp.BootVerFilter;

                    long index = appsize;
                    ushort pieces = 0;
                    // index counts bytes still to send; with 1024 bytes and a limit of 200, five
                    // 200-byte packets and one 24-byte packet are made, so pieces = 6.
                    while (index > 0)
                    {
                        Packet packet = new Packet();
                        if (index >= packetlimit)
                        {
                            Array.Copy(appdata, appsize - index, packet.RawData, 0, (int)packetlimit);
                            packet.Length = (byte)packetlimit;
                            index -= packetlimit;
                        }
                        else
                        {
                            Array.Copy(appdata, appsize - index, packet.RawData, 0, (int)index);
                            packet.Length = (byte)index;
                            index = 0;
                        }
                        pieces++;

                        Upgrade.DataPackets.Add(packet);

                    }

                    byte[] data = new byte[256];
                    long offset = 0;

                    // The same scratch buffer is reused for each payload; each is copied out
                    // before offset is reset.
                    data[offset++] = (byte)appcrc;
                    data[offset++] = (byte)(appcrc >> 8);
                    Upgrade.VerifyPacket.Length = (byte)offset;
                    System.Array.Copy(data, Upgrade.VerifyPacket.RawData, offset);

                    offset = 0;
                    data[offset++] = type;
                    data[offset++] = id;
                    data[offset++] = (byte)appsize;
                    data[offset++] = (byte)(appsize >> 8);
                    data[offset++] = (byte)(appsize >> 16);
                    data[offset++] = (byte)(appsize >> 24);
                    data[offset++] = (byte)pieces;
                    data[offset++] = (byte)(pieces >> 8);
                    Upgrade.PreparePacket.Length = (byte)offset;
                    System.Array.Copy(data, Upgrade.PreparePacket.RawData, offset);

                    // Firmware info layout: type, id, 0x01, size (4 bytes LE), CRC (2 bytes LE),
                    // version (4 bytes LE), then two 17-byte hardware fields, 47 bytes in all.
                    offset = 0;
                    data[offset++] = type;
                    data[offset++] = id;
                    data[offset++] = 0x01;

                    data[offset++] = (byte)appsize;
                    data[offset++] = (byte)(appsize >> 8);
                    data[offset++] = (byte)(appsize >> 16);
                    data[offset++] = (byte)(appsize >> 24);
                    data[offset++] = (byte)appcrc;
                    data[offset++] = (byte)(appcrc >> 8);
                    data[offset++] = (byte)appver;
                    data[offset++] = (byte)(appver >> 8);
                    data[offset++] = (byte)(appver >> 16);
                    data[offset++] = (byte)(appver >> 24);
                    string major = Upgrade.NewApp.HwMajor;
                    // Hardware strings are cut to 16 characters and copied into a zeroed 17-byte
                    // field.
                    if (major.Length > HARDWARE_MAJOR_LENGTH)
                    {
                        major = major.Substring(0, HARDWARE_MAJOR_LENGTH);
                    }
                    byte[] majorbytes = new byte[17];
                    Array.Clear(majorbytes, 0, majorbytes.Length);
                    Array.Copy(Encoding.UTF8.GetBytes(major), 0, majorbytes, 0, major.Length);
                    Array.Copy(majorbytes, 0, data, offset, majorbytes.Length);
                    offset += majorbytes.Length;
                    // A null minor string is treated as empty, giving an all-zero field.
                    string minor = Upgrade.NewApp.HwMinor ?? "";
                    if (minor.Length > HARDWARE_MINOR_LENGTH)
                    {
                        minor = minor.Substring(0, HARDWARE_MINOR_LENGTH);
                    }
                    byte[] minorbytes = new byte[17];
                    Array.Clear(minorbytes, 0, minorbytes.Length);
                    Array.Copy(Encoding.UTF8.GetBytes(minor), 0, minorbytes, 0, minor.Length);
                    Array.Copy(minorbytes, 0, data, offset, minorbytes.Length);
                    offset += minorbytes.Length;

                    Upgrade.LinkSetFwInfoPacket.Length = (byte)offset;
                    Array.Copy(data, Upgrade.LinkSetFwInfoPacket.RawData, offset);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Upgrade steps, numbered from None = 0 upward in declaration order.
        /// </summary>
        public enum UpgradeState
        {
            None = 0x00,
            CheckBootMode,
            EnterBootMode,
            GetVersion,
            DataPrepare,
            DataPrepareResult,
            WriteAppData,
            VerifyApp,
            ExitBoot,
            SetFirmwareInfo,
            Error,
            Success,
            End,
        }

        /// <summary>
        /// Metadata and data bytes of the image being sent; AppData is replaced by each successful
        /// open call.
        /// </summary>
        public class Firmware
        {
            public uint UnixTime;

            public uint Size;

            public uint Type;

            public uint ID;

            public uint AppSize;

            public uint AppVer;

            public uint BootVerFilter;

            public uint AppVerFilter;

            public string Name;

            public string HwMajor;

            public string HwMinor;

            public string SNFilter;

            public ushort AppCrc;

            public List<byte> AppData = new List<byte>();
        }

    }
}
