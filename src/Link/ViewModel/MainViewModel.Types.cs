/*
 * Declares the small types nested in MainViewModel: notification levels, license and script action
 * states, a timestamped status record, the script's wait-for-reply slot, navigation page entries
 * and the page-switch delegate.
 */
using System;
using System.Threading;
using Helpers.Protocol;
using TiFocDevices;

namespace Link.ViewModel
{
    public partial class MainViewModel
    {
        /// <summary>
        /// 通知级别
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// WindowsNotify maps these to colours: Error red, Warning dark orange, Succeess green,
            /// and Info black.
            /// </summary>
            Info,
            Succeess,
            Warning,
            Error
        }

        /// <summary>
        /// 激活状态
        /// </summary>
        public enum LicenseStatus
        {
            None,
            LicenseNone,
            Licensing,
            LicenseOK,
            LicenseFail
        }

        /// <summary>
        /// 状态记录项
        /// </summary>
        public class DataRecordItem
        {
            /// <summary>
            /// The timestamp is taken when the record is constructed, not when the status is filled
            /// in.
            /// </summary>
            public DateTime TimeStamp = DateTime.Now;
            public TiFocDevice.FocStatus Status = new TiFocDevice.FocStatus();
        }

        /// <summary>
        /// 脚本动作执行状态
        /// </summary>
        public enum ActionStatus
        {
            Excute,
            WaitResponse
        }

        /// <summary>
        /// 脚本等待应答
        /// </summary>
        public class TestWaitResponse
        {
            public bool IsWaitResponse;
            public byte Cmd;
            public Packet AckPacket;
            /// <summary>
            /// Starts unsignalled, so a waiter blocks until a reply sets it, and each Set releases
            /// one wait.
            /// </summary>
            public AutoResetEvent ResponseEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// 导航页面
        /// </summary>
        public class NavigatePage
        {
            /// <summary>
            /// PageSwitch looks pages up by Name, so names need to be unique.
            /// </summary>
            public string Name { get; set; }
            public object Page { get; set; }
        }

        public delegate void PageSwitchEvents(string pageName);
    }
}
