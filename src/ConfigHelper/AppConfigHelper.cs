/*
 * Defines the persisted application settings (plot axis ranges, plot item list, update server and
 * update-check switches) and reads or writes them as XML. AppConfigHelper keeps one AppSetting in
 * Setting and uses one XmlSerializer shared by all instances. Save writes Setting to a file and
 * Read replaces it from a file. Both calls catch every exception and report the outcome through
 * Available, so callers never see the error itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Model.DebugPolt;

namespace ConfigHelper
{
    /// <summary>
    /// 软件设置(Setting.xml)
    /// </summary>
    public class AppSetting
    {
        public double PlotX1Minimum { get; set; }
        public double PlotX1Maximum { get; set; }
        public double PlotY1Minimum { get; set; }
        public double PlotY1Maximum { get; set; }
        public double PlotY2Minimum { get; set; }
        public double PlotY2Maximum { get; set; }
        public List<DebugPlotItem> PlotList { get; set; } = new List<DebugPlotItem>();
        public string UpdateServer { get; set; } = "http://release.example:8000/release/update.xml";
        public bool IsCheckFirmwareUpdate { get; set; } = true;
        public bool IsCheckSoftwareUpdate { get; set; } = true;
    }

    public class AppConfigHelper
    {
        /// <summary>
        /// Static, so every AppConfigHelper instance uses the same serializer for AppSetting.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AppSetting));

        /// <summary>
        /// 设置已读取或已保存
        /// </summary>
        public bool Available { get; private set; }

        /// <summary>
        /// Starts as a default AppSetting, so callers get the defaults when Read is never called or
        /// fails.
        /// </summary>
        public AppSetting Setting { get; private set; } = new AppSetting();

        /// <summary>
        /// Returns the same value it stores in Available: true when the whole object was
        /// serialized, false on any exception.
        /// </summary>
        public bool Save(string path)
        {
            try
            {
                // FileMode.Create replaces an existing file, so a failed serialize can leave a
                // partly written file.
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    Serializer.Serialize(stream, Setting);
                }
                Available = true;
            }
            catch (Exception)
            {
                Available = false;
            }
            return Available;
        }

        /// <summary>
        /// On failure Setting keeps its previous object (the defaults on first use) and Available
        /// becomes false.
        /// </summary>
        public void Read(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    Setting = (AppSetting)Serializer.Deserialize(stream);
                }
                Available = true;
            }
            catch (Exception)
            {
                Available = false;
            }
        }
    }
}
