/*
 * Hosts an embedded browser that loads a local chart page and links it both ways with the main
 * view model. Outgoing, WebInvokeScript maps a command name to a page script call and serializes
 * series lists to JSON, and the size handler keeps the chart at 97% of the control. Incoming, the
 * nested WebAdapter is the page's scripting object. Its Log, Notify and OnEvent calls come back
 * through this control's private helpers, which do nothing while no view model is set.
 */
using MainWindowViewModel = Link.ViewModel.MainViewModel;
using CanHub.Logger;
using LinkUtils;
using Newtonsoft.Json;
using Protocol;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;


namespace BriroZo
{
    /// <summary>
    /// PageWeb.xaml 的交互逻辑
    /// </summary>
    public partial class PageWeb : UserControl
    {
        private MainWindowViewModel mainWindowModel { get; set; }
        public PageWeb(MainWindowViewModel model)
        {
            InitializeComponent();
            mainWindowModel = model;

            // Registered before Navigate so the adapter is in place when the page's scripts start;
            // the WebBrowser control requires this object's class to be COM-visible.
            Web.ObjectForScripting = new WebAdapter(this);
            Web.Navigate(new Uri(AppDomain.CurrentDomain.BaseDirectory + $"resources\\echart\\logviewer.html"));

            this.SizeChanged += this.Window_SizeChanged;
        }

        private void LogAppend(string msg)
        {
            if(mainWindowModel != null)
            {
                // Each line gets a month-day, millisecond-precision time prefix and a trailing
                // newline.
                mainWindowModel.LogAppend(DateTime.Now.ToString("[MM-dd HH:mm:ss:fff] ") + msg + Environment.NewLine);
            }
        }
        private void Notify(MainWindowViewModel.Status level, string msg)
        {
            if(mainWindowModel != null)
            {
                mainWindowModel.WindowsNotify( level, msg);
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Size changes before the control is loaded are ignored. After that, the exception
            // thrown while the page's SetSize script is not ready yet is swallowed.
            if (!this.IsLoaded) return;
            try
            {
                // Example: a 1000 by 600 control asks the chart for 970 by 582, with the int cast
                // dropping any fraction.
                this.Web.InvokeScript("SetSize", (int)(ActualWidth * 0.97), (int)(ActualHeight * 0.97));
            }
            catch (Exception)
            {
                // 页面尚未加载完成
            }
        }

        /// <summary>
        /// Returns false and raises a warning when any cast or script call throws; an unrecognised
        /// cmd invokes nothing and still returns true.
        /// </summary>
        public bool WebInvokeScript(string cmd, params object[] args)
        {
            try
            {
                switch (cmd)
                {
                    case "addSeries":
                        // args[1] must be a List<object> itself, otherwise the cast throws and the
                        // call reports failure; the list reaches the page as one JSON string.
                        List<object> channel = (List<object>)args[1];
                        Web.InvokeScript(cmd, args[0], JsonConvert.SerializeObject(channel));
                        break;
                    case "addSeriesToY":
                        List<object> channel2 = (List<object>)args[1];
                        // The third argument goes through Convert.ToInt32, so numeric strings and
                        // other convertible values are accepted.
                        int HighLine = Convert.ToInt32(args[2]);
                        Web.InvokeScript(cmd, args[0], JsonConvert.SerializeObject(channel2), HighLine);
                        break;
                    case "updateSeries":
                        List<object> channel_up = (List<object>)args[1];
                        Web.InvokeScript(cmd, args[0], JsonConvert.SerializeObject(channel_up));
                        break;
                    case "removeSeries":
                        Web.InvokeScript(cmd, args[0]);
                        break;

                    case "showLoading":
                        Web.InvokeScript(cmd, args[0]);
                        break;
                    case "clear":
                        Web.InvokeScript("clear");
                        break;
                }
            }
            catch (Exception e)
            {
                Notify(MainWindowViewModel.Status.Warning,
                    string.Format("数据处理失败：{0},{1}", cmd, e.ToString()));
                return false;
            }
            return true;
        }

        public void js_test()
        {
            Web.InvokeScript("click1");
        }

        [ComVisible(true)]
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public class WebAdapter
        {
            WebBrowser web;

            private PageWeb Page { get; set; }
            public WebAdapter(PageWeb page)
            {
                Page = page;
                web = page.Web;
            }

            public void Log(object Msg) { Page.LogAppend("Form Web:" + Environment.NewLine + Msg.ToString()); }
            public void Notify(object Msg) { Page.Notify(MainWindowViewModel.Status.Info, Msg.ToString()); }
            public void OnEvent(string eventName, object args) 
            {
                // Calls with no event name or a null argument are dropped without notice.
                if (string.IsNullOrEmpty(eventName) || args == null) return;

                switch (eventName)
                {
                    case "clickEvent":
                        Page.mainWindowModel.SeriesCompute.Name = args.ToString();
                        break;
                    default:
                        // Unknown names come back to the user as an Info-level notification
                        // through this adapter's own Notify.
                        Notify("无法识别的事件:" + eventName);
                        break;
                }
            }
        }
    }
}
