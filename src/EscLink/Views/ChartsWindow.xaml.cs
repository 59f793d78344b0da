/*
 * Hosts an embedded browser page that draws charts and links it to MainViewModel in both
 * directions. The constructor loads charts.html from the application folder and gives the page a
 * WebAdapter, through which page script can write to the view model's log, raise notices and
 * report events. In the other direction, WebInvokeScript turns chart commands into calls to script
 * functions, sending series lists as JSON, and window resizes are passed on through SetSize.
 * Script calls only work once the page has loaded, so both paths check load state and catch script
 * failures.
 */
using Link.ViewModel;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;

namespace EscLink.Views
{
    /// <summary>
    /// ChartsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ChartsWindow : Window
    {
        /// <summary>
        /// Also read by WebAdapter, which reaches the view model through this window for logging.
        /// </summary>
        private MainViewModel mainViewModel;


        public ChartsWindow(MainViewModel vm, ref ChartsWindow wnd)
        {
            InitializeComponent();
            mainViewModel = vm;
            DataContext = mainViewModel;
            // The caller's variable is set before navigation starts, so it refers to this window
            // even while the page is still loading.
            wnd = this;

            Web.ObjectForScripting = new WebAdapter(this); // 允许 JS 调用
            // The page is expected at resources\echart\charts.html under the application base
            // folder.
            Web.Navigate(new Uri(AppDomain.CurrentDomain.BaseDirectory + "resources\\echart\\charts.html"));
            this.Title = mainViewModel.BDLinkOnline.Content;
            this.SizeChanged += this.Window_SizeChanged;
        }


        /// <summary>
        /// Nothing happens when DataContext is null, and Msg must not be null because ToString is
        /// called on it.
        /// </summary>
        public void Notify(MainViewModel.Status status, Object Msg)
        {
            if (this.DataContext != null)
                ((MainViewModel)this.DataContext).WindowsNotify(status, Msg.ToString());
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resize events that arrive before the window has loaded are dropped rather than sent
            // to the page.
            if (!this.IsLoaded)
                return;
            try
            {
                Web.InvokeScript("SetSize", new object[] {
                    (int)this.ActualWidth,
                    (int)this.ActualHeight
                });
            }
            catch (Exception)
            {
                // 页面尚未加载完成
            }
        }

        /// <summary>
        /// Returns false when the browser is not loaded or a call throws, which also raises a
        /// Warning naming the command and exception; an unknown cmd matches no case and still
        /// returns true. For series commands args[0] is passed as is and args[1] must be a
        /// List&lt;object&gt;: addSeries with ("a", [1, 2]) calls addSeries("a", "[1,2]").
        /// </summary>
        public bool WebInvokeScript(string cmd, params Object[] args)
        {
            if (!Web.IsLoaded)
                return false;
            try
            {
                switch (cmd)
                {
                    case "addSeries":
                        List<object> newSeries = (List<object>)args[1];
                        string newSeriesStr = System.Text.Json.JsonSerializer.Serialize(newSeries);
                        Web.InvokeScript(cmd, new object[] { args[0], newSeriesStr });
                        break;
                    case "addSeriesToY":
                        List<object> newSeries2 = (List<object>)args[1];
                        // Convert.ToInt32 accepts any convertible value, so an index given as a
                        // long or numeric string also works.
                        int idx = Convert.ToInt32(args[2]);
                        string newSeriesStr2 = System.Text.Json.JsonSerializer.Serialize(newSeries2);
                        Web.InvokeScript(cmd, new object[] { args[0], newSeriesStr2, idx });
                        break;
                    case "updateSeries":
                        List<object> newSeries1 = (List<object>)args[1];
                        string newSeriesStr1 = System.Text.Json.JsonSerializer.Serialize(newSeries1);
                        Web.InvokeScript(cmd, new object[] { args[0], newSeriesStr1 });
                        break;
                    case "removeSeries":
                        Web.InvokeScript(cmd, new object[] { args[0] });
                        break;
                    case "showLoading":
                        Web.InvokeScript(cmd, new object[] { args[0] });
                        break;
                    case "clear":
                        Web.InvokeScript("clear");
                        break;
                }
            }
            catch (Exception ex)
            {
                Notify(MainViewModel.Status.Warning, string.Format("数据处理失败：{0},{1}", cmd, ex.ToString()));
                return false;
            }
            return true;
        }

        public void js_test()
        {
            Web.InvokeScript("click1");
        }

        /// <summary>
        /// COM visibility lets the object be exposed to page script through ObjectForScripting.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        [ComVisibleAttribute(true)]
        public class WebAdapter
        {
            ChartsWindow Page { get; set; }
            WebBrowser web;

            public WebAdapter(ChartsWindow page)
            {
                this.Page = page;
                this.web = page.Web;
            }

            /// <summary>
            /// Writes the message to the view model log under a "Form Web:" header line.
            /// </summary>
            public void Log(Object Msg)
            {
                Page.mainViewModel.LogAppend("Form Web:" + Environment.NewLine + Msg.ToString());
            }

            public void Notify(Object Msg)
            {
                Page.Notify(MainViewModel.Status.Info, Msg.ToString());
            }


            public void OnEvent(string eventName, object args )
            {
                // Calls with an empty event name or null arguments are ignored without any notice.
                if (string.IsNullOrEmpty(eventName) || args == null )
                    return;

                switch( eventName )
                {
                    // Accepted with no action; any other name is reported back as an Info notice.
                    case "clickEvent":
                        break;
                    default:
                        Notify("无法识别的事件:" + eventName);
                        break;
                }
            }
        }
    }
}
