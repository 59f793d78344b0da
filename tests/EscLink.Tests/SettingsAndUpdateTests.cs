/*
 * Tests AppConfigHelper saving and reading settings, its handling of damaged or missing files, and
 * UpdateHelper fetching update.xml from a local HttpListener, then reading the version and URL
 * from it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ConfigHelper;
using Model.DebugPolt;
using Update;
using Xunit;

namespace EscLink.Tests
{
    public class SettingsAndUpdateTests
    {
        [Fact]
        public void SaveThenReadRestoresEverySetting()
        {
            // GetTempFileName creates an empty file that Save then overwrites.
            string path = Path.GetTempFileName();
            var saved = new AppConfigHelper();
            saved.Setting.PlotX1Maximum = 500;
            saved.Setting.PlotY1Minimum = -10;
            saved.Setting.PlotY1Maximum = 5000;
            saved.Setting.PlotY2Minimum = 1;
            saved.Setting.PlotY2Maximum = 200.5;
            saved.Setting.UpdateServer = "http://127.0.0.1:1/update.xml";
            saved.Setting.IsCheckFirmwareUpdate = false;
            saved.Setting.PlotList.Add(new DebugPlotItem { Title = "曲线1", Address = "0x02", Cmd = "0xE2", Param = "0x0004", Data = "00 01", IsDraw = true });
            Assert.True(saved.Save(path));

            var read = new AppConfigHelper();
            read.Read(path);
            Assert.True(read.Available);
            var s = read.Setting;
            // PlotX1Minimum is never set, so 0.0 checks that an unset default also round-trips.
            Assert.Equal((0.0, 500.0, -10.0, 5000.0, 1.0, 200.5), (s.PlotX1Minimum, s.PlotX1Maximum, s.PlotY1Minimum, s.PlotY1Maximum, s.PlotY2Minimum, s.PlotY2Maximum));
            // IsCheckSoftwareUpdate is not set either and must come back true.
            Assert.Equal(("http://127.0.0.1:1/update.xml", false, true), (s.UpdateServer, s.IsCheckFirmwareUpdate, s.IsCheckSoftwareUpdate));
            var item = Assert.Single(s.PlotList);
            Assert.Equal(("曲线1", "0x02", "0xE2", "0x0004", "00 01", true), (item.Title, item.Address, item.Cmd, item.Param, item.Data, item.IsDraw));
        }

        [Fact]
        public void DamagedSettingFileLeavesItUnavailable()
        {
            string path = Path.GetTempFileName();
            // Truncated XML with a non-numeric value must leave Available false rather than throw.
            File.WriteAllText(path, "<AppSetting><PlotX1Maximum>abc");
            var config = new AppConfigHelper();
            config.Read(path);
            Assert.False(config.Available);
            // A path that does not exist must also leave Available false.
            config.Read(path + ".missing");
            Assert.False(config.Available);
        }

        /// <summary>
        /// Binds port 0 so the OS picks a free port, then releases it; the port is only likely to
        /// still be free when the test reuses it.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task UpdateInfoIsDownloadedAndRead()
        {
            int port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var serve = Task.Run(() =>
            {
                // GetContext blocks for exactly one request and answers it whatever the path, so
                // the /release/update.xml request is served.
                var context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("<Update><Software Version=\"2.1.0.0\" Url=\"http://127.0.0.1/EscLink.zip\" /></Update>");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });

            var update = new UpdateHelper();
            update.SetUpdateSource($"http://127.0.0.1:{port}/release/update.xml");
            // UpdateInfoFile writes the download to update.xml in the application base directory,
            // which the next assertion reads back.
            Assert.True(update.UpdateInfoFile());
            await serve;
            Assert.Contains("2.1.0.0", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update.xml")));
            Assert.True(update.ReadUpdateInfo());
            Assert.Equal("http://127.0.0.1/EscLink.zip", update.SoftwareUrl);
            Assert.True(update.IsNewerThan("2.0.9.9"));
            Assert.False(update.IsNewerThan("2.1.0.0"));

            // A fresh port with no listener makes the download fail, so UpdateInfoFile returns
            // false.
            update.SetUpdateSource($"http://127.0.0.1:{FreePort()}/release/update.xml");
            Assert.False(update.UpdateInfoFile());
        }
    }
}
