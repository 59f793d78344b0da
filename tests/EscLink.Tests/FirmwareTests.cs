/*
 * Writes a small EPK file to the temp folder and checks that DeviceUpgrade reads it into NewApp.
 * It also checks that the image is split into data packets sized by a byte limit, and that the
 * prepare, verify and firmware-info packets are built. Other tests check that a changed header or
 * a missing file is refused, that a plain .bin image is padded with 0xFF, and that FirmwareDecrypt
 * keeps the whole EPK bytes.
 */
using System.Security.Cryptography;
using System.Text;
using Devices.Upgrade;
using Helpers.Protocol;
using LinkUtils;
using Xunit;

namespace EscLink.Tests
{
    public class FirmwareTests
    {
        static byte[] Fixed(string text, int length)
        {
            var bytes = new byte[length];
            Encoding.UTF8.GetBytes(text).CopyTo(bytes, 0);
            return bytes;
        }

        /// <summary>
        /// EPK layout is a 4096-byte plain header, which holds among other fields the major name
        /// and a 16-byte AES key. A body encrypted with that key in ECB mode with PKCS7 padding
        /// follows. The body ends with the image length, its CRC and the image itself.
        /// </summary>
        static string BuildEpk(byte[] app, uint version, string major)
        {
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            var head = new List<byte>();
            foreach (uint v in new uint[] { 0x7E7E7E7E, 0, 0, 2, 0, 1, 0x01000000 })
                head.AddRange(BitConverter.GetBytes(v));
            head.AddRange(Fixed(major, 16));
            head.AddRange(Fixed("A", 16));
            head.AddRange(new byte[16]);
            head.AddRange(BitConverter.GetBytes(1u));
            head.AddRange(BitConverter.GetBytes((uint)key.Length));
            head.AddRange(key);
            head.AddRange(new byte[4096 - head.Count]);

            var body = new List<byte>();
            foreach (uint v in new uint[] { 0, 1, 0 })
                body.AddRange(BitConverter.GetBytes(v));
            body.AddRange(Fixed("app", 32));
            foreach (uint v in new uint[] { version, 0x00000001, 0x00000002 })
                body.AddRange(BitConverter.GetBytes(v));
            body.AddRange(Fixed(major, 16));
            body.AddRange(Fixed("B", 16));
            body.AddRange(Fixed("SN", 16));
            body.AddRange(BitConverter.GetBytes((uint)app.Length));
            body.AddRange(BitConverter.GetBytes(Crc.CalcXmodemCrc(app, app.Length)));
            body.AddRange(app);

            using var aes = Aes.Create();
            aes.Key = key;
            head.AddRange(aes.EncryptEcb(body.ToArray(), PaddingMode.PKCS7));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".epk");
            File.WriteAllBytes(path, head.ToArray());
            return path;
        }

        [Fact]
        public void OpenEpkFillsNewAppAndUpgradePacketsFollowTheLimit()
        {
            byte[] app = Enumerable.Range(0, 512).Select(i => (byte)i).ToArray();
            var upgrade = new DeviceUpgrade();
            string path = BuildEpk(app, 0x01020304, "ESC.40A");
            Assert.True(upgrade.OpenEpkPacket(path));
            Assert.True(upgrade.Available);
            Assert.Equal(app, upgrade.NewApp.AppData);
            Assert.Equal(0x01020304u, upgrade.NewApp.AppVer);
            Assert.Equal("ESC_V1.2.3.4", upgrade.NewApp.Name);
            Assert.Equal(Crc.CalcXmodemCrc(app, app.Length), upgrade.NewApp.AppCrc);

            // The limit includes the 9 bytes of an empty packet, so 64 + 9 gives 64 data bytes per
            // packet: 512 / 64 = 8 packets, and the last holds bytes 448 to 511.
            Assert.True(upgrade.CreatUpgradePacket(Addr.Host, Addr.Device, (byte)DataType.App, 1, 64 + 9, ref upgrade));
            Assert.Equal(8, upgrade.DataPackets.Count);
            Assert.All(upgrade.DataPackets, p => Assert.Equal(64, p.Length));
            Assert.Equal(app.Skip(448).Take(64), upgrade.DataPackets[7].RawData.Take(64));

            // With 100 data bytes per packet, 5 full packets hold 500 bytes and a sixth holds the
            // remaining 12.
            Assert.True(upgrade.CreatUpgradePacket(Addr.Host, Addr.Device, (byte)DataType.App, 1, 100 + 9, ref upgrade));
            Assert.Equal(6, upgrade.DataPackets.Count);
            Assert.Equal(12, upgrade.DataPackets[5].Length);

            // The verify data is the image CRC, low byte first. In the prepare data, 00 02 00 00
            // and 06 00 read little-endian as 512 and 6: the image size and the packet count of
            // the latest build.
            Assert.Equal(new byte[] { (byte)upgrade.NewApp.AppCrc, (byte)(upgrade.NewApp.AppCrc >> 8) }, upgrade.VerifyPacket.RawData.Take(upgrade.VerifyPacket.Length));
            Assert.Equal(new byte[] { 1, 1, 0x00, 0x02, 0, 0, 6, 0 }, upgrade.PreparePacket.RawData.Take(upgrade.PreparePacket.Length));
            // Version 0x01020304 appears little-endian at offset 9, and the major name starts at
            // offset 13.
            Assert.Equal(13 + 17 + 17, upgrade.LinkSetFwInfoPacket.Length);
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, upgrade.LinkSetFwInfoPacket.RawData.Skip(9).Take(4));
            Assert.Equal("ESC.40A", Encoding.UTF8.GetString(upgrade.LinkSetFwInfoPacket.RawData, 13, 7));

            // Data type 1 with a 32-byte chunk is refused.
            Assert.False(upgrade.CreatUpgradePacket(Addr.Host, Addr.Device, 1, 1, 32 + 9, ref upgrade));

            var firm = new global::Firmware.Decrypt.FirmwareDecrypt();
            // After two decrypts EpkPacket equals one file length, so each call replaces the bytes
            // rather than adding to them.
            Assert.True(firm.DecryptEpk(path) && firm.DecryptEpk(path));
            Assert.Equal(new FileInfo(path).Length, firm.EpkPacket.Count);
        }

        [Fact]
        public void BrokenOrMissingEpkIsRefused()
        {
            string path = BuildEpk(new byte[256], 1, "ESC.40A");
            byte[] bytes = File.ReadAllBytes(path);
            // The header value at offset 12, written as 2 by BuildEpk, is changed to 3.
            bytes[12] = 3; // 大包版本
            File.WriteAllBytes(path, bytes);
            var upgrade = new DeviceUpgrade();
            Assert.False(upgrade.OpenEpkPacket(path));
            Assert.False(upgrade.OpenEpkPacket(path + ".none"));
            Assert.False(upgrade.Available);
        }

        [Fact]
        public void OpenBinFirmwarePadsToWholePagesWithFF()
        {
            string path = Path.GetTempFileName();
            // The 300 bytes are padded with 0xFF up to 512, and the CRC covers the padded image.
            File.WriteAllBytes(path, Enumerable.Repeat((byte)0x11, 300).ToArray());
            var upgrade = new DeviceUpgrade();
            Assert.True(upgrade.OpenBinFirmware(path));
            Assert.Equal(512u, upgrade.NewApp.AppSize);
            Assert.Equal(512, upgrade.NewApp.AppData.Count);
            Assert.All(upgrade.NewApp.AppData.Skip(300), b => Assert.Equal(0xFF, b));
            Assert.Equal(0x11, upgrade.NewApp.AppData[299]);
            Assert.Equal(Crc.CalcXmodemCrc(upgrade.NewApp.AppData.ToArray(), 512), upgrade.NewApp.AppCrc);
            Assert.True(upgrade.CreatUpgradePacket(Addr.Host, Addr.Device, (byte)DataType.App, 1, 64 + 9, ref upgrade));
            Assert.Equal(8, upgrade.DataPackets.Count);
        }
    }
}
