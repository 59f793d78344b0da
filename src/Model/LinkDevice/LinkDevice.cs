/*
 * Adds to DeviceHelper a link kind, SerialPort by default, and a non-null serial-port description.
 */
using Helpers.Device;
using Helpers.SerialPorts;

namespace Model.LinkDevice
{
    /// <summary>
    /// Link 设备
    /// </summary>
    public class LinkDevice : DeviceHelper
    {
        public LinkType LinkType { get; set; } = LinkType.SerialPort;
        public SerialPortDesc SerialPortDesc { get; set; } = new SerialPortDesc();
    }
}
