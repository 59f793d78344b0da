/*
 * Builds one chart curve per named value column from the loaded hub log and pushes the curves into
 * the log chart through script calls. Records that are not command items are skipped. Values are
 * grouped by column title in the order titles first appear, and the chart is cleared before the
 * curves are added.
 */
using System;
using System.Collections.Generic;
using CanHub.Logger;

namespace Link.ViewModel
{
    public partial class MainViewModel
    {
        /// <summary>
        /// CanHub 日志图表
        /// </summary>
        public BriroZo.PageWeb LogChart { get; set; }

        /// <summary>
        /// 把已加载日志的每一列数值作为一条曲线显示
        /// </summary>
        private void ShowLogChart()
        {
            var columns = new Dictionary<string, List<object>>();
            var order = new List<string>();
            foreach (CanHubLogger.LogItem item in HubLogger.logFile.Items)
            {
                if (!(item.Data is CanHubLogger.CmdLogItem cmd))
                {
                    continue;
                }
                foreach (CanHubLogger.ChannelItem channel in cmd.items)
                {
                    // Pairs titles with values only up to the shorter of the two lists, so extra
                    // titles or values are dropped.
                    for (int i = 0; i < channel.Values.Title.Count && i < channel.Values.Value.Count; i++)
                    {
                        object value = channel.Values.Value[i];
                        // Strings and values that are not IConvertible are skipped. Other
                        // convertibles become doubles, so true becomes 1.
                        if (value is string || !(value is IConvertible))
                        {
                            continue;
                        }
                        string title = channel.Values.Title[i];
                        if (!columns.TryGetValue(title, out List<object> values))
                        {
                            values = new List<object>();
                            columns.Add(title, values);
                            order.Add(title);
                        }
                        // Points are appended per title, so a column missing from some records
                        // gives a shorter series that does not line up by record.
                        values.Add(Convert.ToDouble(value));
                    }
                }
            }
            LogChart.WebInvokeScript("clear");
            foreach (string title in order)
            {
                LogChart.WebInvokeScript("addSeries", title, columns[title]);
            }
            // The count is of all log items, including the non-command ones skipped above.
            WindowsNotify(Status.Info, string.Format("日志已加载: {0} 条记录, {1} 条曲线", HubLogger.logFile.Items.Count, order.Count));
        }
    }
}
