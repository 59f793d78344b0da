/*
 * A bindable row for the firmware list held by a Link. It stores validity, type, slot id, name,
 * version, hardware major and minor, serial number and remark, plus size, checksum and app
 * version. The constructor fills the descriptive fields directly without raising notifications.
 * Every property setter raises PropertyChanged, so a WPF view bound to the row refreshes on each
 * assignment.
 */
using GalaSoft.MvvmLight;

namespace FirmwareList
{
    /// <summary>
    /// Link 固件列表项
    /// </summary>
    public class FirmwareListInfo : ViewModelBase
    {
        private bool _isVaild;
        private string _type;
        private uint _id;
        private string _name;
        private string _version;
        private string _hwMajor;
        private string _hwMinor;
        private string _serialNumber;
        private string _remark;
        private uint _size;
        private ushort _checksum;
        private uint _appVersion;

        /// <summary>
        /// Size, Checksum and AppVersion are not constructor parameters, so they stay 0 until set
        /// through their properties.
        /// </summary>
        public FirmwareListInfo(bool isVaild, string type, uint id, string name, string version, string hwMajor, string hwMinor, string serialNumber, string remark)
        {
            _isVaild = isVaild;
            _type = type;
            _id = id;
            _name = name;
            _version = version;
            _hwMajor = hwMajor;
            _hwMinor = hwMinor;
            _serialNumber = serialNumber;
            _remark = remark;
        }

        /// <summary>
        /// Every setter raises PropertyChanged even when the new value equals the old one.
        /// </summary>
        public bool IsVaild { get => _isVaild; set { _isVaild = value; RaisePropertyChanged(() => IsVaild); } }
        public string Type { get => _type; set { _type = value; RaisePropertyChanged(() => Type); } }
        /// <summary>
        /// Used as a one-based slot number: the device view model deletes slot ID - 1, so ID 3
        /// removes index 2.
        /// </summary>
        public uint ID { get => _id; set { _id = value; RaisePropertyChanged(() => ID); } }
        public string Name { get => _name; set { _name = value; RaisePropertyChanged(() => Name); } }
        public string Version { get => _version; set { _version = value; RaisePropertyChanged(() => Version); } }
        public string HwMajor { get => _hwMajor; set { _hwMajor = value; RaisePropertyChanged(() => HwMajor); } }
        public string HwMinor { get => _hwMinor; set { _hwMinor = value; RaisePropertyChanged(() => HwMinor); } }
        public string SerialNumber { get => _serialNumber; set { _serialNumber = value; RaisePropertyChanged(() => SerialNumber); } }
        public string Remark { get => _remark; set { _remark = value; RaisePropertyChanged(() => Remark); } }
        public uint Size { get => _size; set { _size = value; RaisePropertyChanged(() => Size); } }
        public ushort Checksum { get => _checksum; set { _checksum = value; RaisePropertyChanged(() => Checksum); } }
        public uint AppVersion { get => _appVersion; set { _appVersion = value; RaisePropertyChanged(() => AppVersion); } }
    }
}
