/*
 * Fetches an XML description of the newest software from a set URL and saves it as update.xml
 * beside the program. It then reads the Version and Url attributes of the Software element and
 * compares that version with a given one. The steps run in order: SetUpdateSource, UpdateInfoFile,
 * ReadUpdateInfo, then IsNewerThan. The read step also works on a file left from an earlier
 * download.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Xml;

namespace Update
{
    /// <summary>
    /// 在线更新: 下载更新信息 update.xml 并读取最新软件版本
    /// &lt;Update&gt;&lt;Software Version="1.2.3.4" Url="http://..." /&gt;&lt;/Update&gt;
    /// </summary>
    public class UpdateHelper
    {
        private string UpdateSource = "";
        private readonly string InfoFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.xml");
        public string SoftwareVersion { get; private set; } = "";
        public string SoftwareUrl { get; private set; } = "";

        public void SetUpdateSource(string url)
        {
            UpdateSource = url;
        }

        /// <summary>
        /// 从更新源下载更新信息到 update.xml
        /// </summary>
        public bool UpdateInfoFile()
        {
            try
            {
                // Blocks the caller for up to five seconds; any network, URL or file error ends in
                // false, and a failed download writes nothing.
                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) })
                {
                    byte[] data = client.GetByteArrayAsync(UpdateSource).GetAwaiter().GetResult();
                    File.WriteAllBytes(InfoFilePath, data);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 读取 update.xml 中的最新软件版本和下载地址
        /// </summary>
        public bool ReadUpdateInfo()
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(InfoFilePath);
                var software = (XmlElement)doc.DocumentElement.SelectSingleNode("Software");
                SoftwareVersion = software.GetAttribute("Version");
                SoftwareUrl = software.GetAttribute("Url");
                // Version and Url are stored even when the version text does not parse, and in
                // that case the result is false.
                return Version.TryParse(SoftwareVersion, out _);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 更新信息中的软件版本比当前版本新
        /// </summary>
        public bool IsNewerThan(string currentVersion)
        {
            // Compares part by part as numbers, so remote 1.2.10 beats current 1.2.9; if either
            // text fails to parse the result is false.
            return Version.TryParse(SoftwareVersion, out Version remote) && Version.TryParse(currentVersion, out Version current) && remote > current;
        }
    }
}
