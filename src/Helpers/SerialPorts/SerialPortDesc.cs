/*
 * Describes one serial port by product and vendor ID, port name and display name, starting with
 * zero IDs and empty strings.
 */
namespace Helpers.SerialPorts
{
    public class SerialPortDesc
    {
        public int PID { get; set; }
        public int VID { get; set; }
        public string PortName { get; set; }
        public string FriendlyName { get; set; }

        public SerialPortDesc()
        {
            PID = 0;
            VID = 0;
            PortName = string.Empty;
            FriendlyName = string.Empty;
        }
    }
}
