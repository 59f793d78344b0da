/*
 * Builds CanHub log files byte by byte in the temp folder and checks that CanHubLogger loads the
 * header, text items and ESC status items, decodes scaled channel values and exports a CSV. A
 * second test checks the error codes for a wrong file type, a wrong version and a missing file.
 */
using System.Text;
using CanHub.Logger;
using LinkUtils;
using Xunit;

namespace EscLink.Tests
{
    public class CanHubLoggerTests
    {
        /// <summary>
        /// Item layout is index, total length, time, type byte, data, then a CRC-16 over all
        /// preceding bytes. The length 15 + data counts the 13 fixed bytes and the 2 CRC bytes. The
        /// time is 1000 + index, so item 1 shows time 1001 in the CSV.
        /// </summary>
        static byte[] Item(uint index, byte type, byte[] data)
        {
            var item = new List<byte>();
            item.AddRange(BitConverter.GetBytes(index));
            item.AddRange(BitConverter.GetBytes((uint)(15 + data.Length)));
            item.AddRange(BitConverter.GetBytes(1000u + index));
            item.Add(type);
            item.AddRange(data);
            byte[] raw = item.ToArray();
            item.AddRange(BitConverter.GetBytes(Crc.CalcXmodemCrc(raw, raw.Length)));
            return item.ToArray();
        }

        /// <summary>
        /// A 128-byte file header with the type at offset 0, the version at 4, HUB-1 at 24 and SN42
        /// at 40; the loader returns the last two as HubMajor and HubSn.
        /// </summary>
        static byte[] Header(uint type, uint version)
        {
            var head = new byte[128];
            BitConverter.GetBytes(type).CopyTo(head, 0);
            BitConverter.GetBytes(version).CopyTo(head, 4);
            BitConverter.GetBytes(0x01000000u).CopyTo(head, 16);
            Encoding.UTF8.GetBytes("HUB-1").CopyTo(head, 24);
            Encoding.UTF8.GetBytes("SN42").CopyTo(head, 40);
            return head;
        }

        static string Write(params byte[][] parts)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            File.WriteAllBytes(path, parts.SelectMany(p => p).ToArray());
            return path;
        }

        [Fact]
        public void LoadsTextAndEscStatusItemsAndExportsCsv()
        {
            // Record 0x10 holds the type, a payload length of 30 and run state 2, then fields the
            // loader scales. 15000 ÷ 10 = 1500.0. The 24-bit signed values 0x0003E8 = 1000 and
            // 0xFFFC18 = -1000, each ÷ 10, give ±100.0. 2520 ÷ 100 = 25.2. The 19 zero bytes bring
            // the payload to 30.
            var status10 = new List<byte> { 0x10, 30, 2 };
            status10.AddRange(BitConverter.GetBytes((ushort)15000));      // 油门脉宽 1500.0
            status10.AddRange(new byte[] { 0xE8, 0x03, 0x00 });             // 目标转速 100.0
            status10.AddRange(new byte[] { 0x18, 0xFC, 0xFF });             // 当前转速 -100.0
            status10.AddRange(BitConverter.GetBytes((ushort)2520));       // 母线电压 25.2
            status10.AddRange(new byte[30 - 11]);
            // Record 0x11 has an 11-byte payload whose first field, 77, comes back unscaled as
            // 调制比.
            var status11 = new List<byte> { 0x11, 11 };
            status11.AddRange(BitConverter.GetBytes((ushort)77));
            status11.AddRange(new byte[9]);
            // Channel 3 is followed by the combined length of both records. The command carries
            // HUB voltage 2500, channel mask 0x0008 (bit 3 for that channel) and a channel count
            // of 1, which the CSV shows as 8,1,2500.
            var channel = new List<byte> { 3 };
            channel.AddRange(BitConverter.GetBytes((ushort)(status10.Count + status11.Count)));
            channel.AddRange(status10);
            channel.AddRange(status11);
            var cmd = new List<byte> { 0x01 };
            cmd.AddRange(BitConverter.GetBytes((ushort)2500));
            cmd.AddRange(BitConverter.GetBytes((ushort)0x0008));
            cmd.Add(1);
            cmd.AddRange(channel);

            string path = Write(Header(CanHubLogger.FILE_TYPE_LOG, CanHubLogger.LOG_VERSION),
                Item(0, (byte)CanHubLogger.LogType.Text, Encoding.UTF8.GetBytes("上电")),
                Item(1, (byte)CanHubLogger.LogType.Cmd_EscStatus, cmd.ToArray()));

            var logger = new CanHubLogger();
            Assert.Equal((uint)CanHubLogger.ErrorType.NoError, logger.LoadFile(path));
            Assert.Equal("HUB-1", logger.logFile.userData.HubMajor);
            Assert.Equal("SN42", logger.logFile.userData.HubSn);
            Assert.Equal(2, logger.logFile.Items.Count);
            Assert.Equal("上电", logger.logFile.Items[0].Data);

            var status = Assert.IsType<CanHubLogger.CmdLogItem>(logger.logFile.Items[1].Data);
            Assert.Equal(2500, status.Vbus);
            var values = status.items.Single().Values;
            Assert.Equal(1500.0, values.Value[values.Title.IndexOf("油门脉宽[3]")]);
            Assert.Equal(100.0, (double)values.Value[values.Title.IndexOf("目标转速[3]")], 3);
            Assert.Equal(-100.0, (double)values.Value[values.Title.IndexOf("当前转速[3]")], 3);
            Assert.Equal(25.2, (double)values.Value[values.Title.IndexOf("母线电压[3]")], 3);
            Assert.Equal((ushort)77, values.Value[values.Title.IndexOf("调制比[3]")]);
            // Each title in the list is followed by a comma.
            Assert.Contains("通信错误[3],", logger.logFile.Items[1].Title);

            string csv = path + ".csv";
            Assert.True(logger.ExportToCsv(csv));
            string text = File.ReadAllText(csv);
            Assert.Contains("Hardware:HUB-1", text);
            Assert.Contains("序号,时间,类型,通道掩码,总通道数,HUB电压,运行状态[3],", text);
            Assert.Contains("1,1001,Cmd_EscStatus,8,1,2500,2,1500,", text);
        }

        [Fact]
        public void OtherTypeAndOtherVersionGiveTheirErrors()
        {
            var logger = new CanHubLogger();
            // Each wrong header gives its own error code, while a missing file only has to fail
            // somehow; export after the failed loads returns false.
            Assert.Equal((uint)CanHubLogger.ErrorType.NotLogFile, logger.LoadFile(Write(Header(0xF1, CanHubLogger.LOG_VERSION))));
            Assert.Equal((uint)CanHubLogger.ErrorType.VersionError, logger.LoadFile(Write(Header(CanHubLogger.FILE_TYPE_LOG, 0x00010002))));
            Assert.NotEqual((uint)CanHubLogger.ErrorType.NoError, logger.LoadFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat")));
            Assert.False(logger.ExportToCsv(Path.GetTempFileName()));
        }
    }
}
