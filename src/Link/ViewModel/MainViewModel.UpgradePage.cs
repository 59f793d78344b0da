/*
 * Declares bindable auto-properties for the link and upgrade page, each initialised to a new
 * BaseControl, with two of them given a preset Name. It also declares an ObservableCollection of
 * FirmwareListInfo entries and a selected entry. No logic runs here.
 */
using Link.Control;
using System.Collections.ObjectModel;

namespace Link.ViewModel
{
    public partial class MainViewModel
    {
        //Control Defines
        public BaseControl PageLinkProt { get; set; } = new BaseControl();
        public BaseControl PageLinkUpgrade { get; set; } = new BaseControl();
        public BaseControl LinkDeviceSelected { get; set; } = new BaseControl() { Name = "LinkDeviceSelected" };
        public BaseControl LinkHwVer { get; set; } = new BaseControl();
        public BaseControl LinkAppVer { get; set; } = new BaseControl();
        public BaseControl LinkSN { get; set; } = new BaseControl();
        public BaseControl ChkLinkFirmwareList { get; set; } = new BaseControl() { Name = "ChkLinkFirmwareList" };
        public BaseControl LinkDownloadFw { get; set; } = new BaseControl();//Download Link firmeware list
        public BaseControl LinkDeleteSelect { get; set; } = new BaseControl();
        public BaseControl LinkDeleteAll { get; set; } = new BaseControl();
        /// <summary>
        /// 固件列表
        /// </summary>
        public ObservableCollection<FirmwareList.FirmwareListInfo> LinkFirmwareList { get; set; } = new ObservableCollection<FirmwareList.FirmwareListInfo>();
        /// <summary>
        /// Starts null, so code that reads it must handle the case where nothing is selected.
        /// </summary>
        public FirmwareList.FirmwareListInfo LinkFirmwareListSelected { get; set; } = null;

        public BaseControl BtnLinkUpgrade { get; set; } = new BaseControl();
        public BaseControl BtnDownloadToLink { get; set; } = new BaseControl();
        public BaseControl BtnLinkOpenFirmware { get; set; } = new BaseControl();

    }
}
