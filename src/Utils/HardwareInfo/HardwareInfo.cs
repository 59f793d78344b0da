/*
 * Collects identifying details of the local machine through WMI queries and the Environment class.
 * The static constructor runs the user name, MAC address, computer name, processor and volume
 * serial lookups once, on first use of the class, and keeps the results in read-only properties.
 * The remaining public methods query WMI each time they are called, and WMI_Name lists class names
 * for such queries.
 */
using System;
using System.Management;
using System.Text;

namespace Utils.HardwareInfo
{
    public static class HardwareInfo
    {
        public static string UserName { get; private set; }
        public static string MacAddress { get; private set; }
        public static string ComputerName { get; private set; }
        public static string ProcessorInformation { get; private set; }
        public static string HDDSerialNo { get; private set; }

        static HardwareInfo()
        {
            UserName = GetUserName();
            MacAddress = GetMACAddress();
            ComputerName = GetComputerName();
            ProcessorInformation = GetProcessorInformation();
            HDDSerialNo = GetHDDSerialNo();
        }


        /// <summary>
        /// Lists every property of every base board instance as "Name:Value" lines ending in CRLF.
        /// </summary>
        public static string GetBaseBoardInfo()
        {
            StringBuilder sb = new StringBuilder();

            ManagementClass m = new ManagementClass("Win32_BaseBoard");
            ManagementObjectCollection mm = m.GetInstances();
            foreach (ManagementObject mo in mm)
            {
                foreach (PropertyData pr in mo.Properties)
                {
                    sb.Append(string.Format("{0}:{1}\r\n", pr.Name, pr.Value));
                }

            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the MAC of the last IP-enabled adapter with colons removed, or the zero default
        /// without colons when none is enabled.
        /// </summary>
        public static string GetMACAddress()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            String MacAddress = "00:00:00:00:00:00";
            foreach (ManagementObject mo in moc)
            {
                if ((bool)mo["IPEnabled"] == true)
                    MacAddress = mo["MacAddress"].ToString();
                mo.Dispose();
            }
            MacAddress = MacAddress.Replace(":", "");
            return MacAddress;
        }

        public static string GetAccountName()
        {
            // Returns the Name of the first account that yields one; an exception on an item moves
            // on to the next, and the fixed text is returned when none succeeds.
            ManagementObjectSearcher ObjOSInfo = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_UserAccount");
            foreach (ManagementObject objItem in ObjOSInfo.Get())
            {
                try
                {
                    return objItem.GetPropertyValue("Name").ToString();
                }
                catch
                {
                }
            }
            return "User Account Name: Unknown";
        }
        public static string GetUserName()
        {
            return Environment.UserName;
            
        }
        public static string GetProcessorInformation()
        {
            ManagementClass m = new ManagementClass("win32_processor");
            ManagementObjectCollection moc = m.GetInstances();
            string info = string.Empty;

            foreach (ManagementObject mo in moc)
            {
                string name = (string)mo["Name"];
                // Replaces (TM), (R) and (C) in either case with symbols, then shrinks runs of
                // four and of two spaces to one.
                name = name.Replace("(TM)", "™").Replace("(tm)", "™").
                    Replace("(R)", "®").Replace("(r)", "®").
                    Replace("(C)", "©").Replace("(c)", "©").
                    Replace("    ", " ").Replace("  ", " ");

                // Each processor overwrites info, so on a multi-processor machine only the last
                // one is returned.
                info = name + ", "
                    + (string)mo["Caption"] + ", "
                    + (string)mo["SocketDesignation"];

            }
            return info;

        }
        public static string GetComputerName()
        {
            ManagementClass m = new ManagementClass("Win32_ComputerSystem");
            ManagementObjectCollection moc = m.GetInstances();
            string info = string.Empty;

            foreach (ManagementObject mo in moc)
            {
                // Returns the Name of the last Win32_ComputerSystem instance, or an empty string
                // when there is none.
                info= (string)mo["Name"];

            }
            return info;

        }

        public static string GetHDDSerialNo()
        {
            ManagementClass m = new ManagementClass("Win32_LogicalDisk");
            ManagementObjectCollection moc = m.GetInstances();
            string info = "";

            foreach (ManagementObject mo in moc)
            {
                // Serials of every logical disk are concatenated without separators;
                // Convert.ToString turns a null serial into an empty string, so such disks add
                // nothing.
                info +=Convert.ToString(mo["VolumeSerialNumber"]);

            }

            return info;
        }

        public enum WMI_Name
        {
            Win32_Processor,
            Win32_PhysicalMemory,
            Win32_Keyboard,
            Win32_PointingDevice,
            Win32_FloppyDrive,
            Win32_DiskDrive,
            Win32_CDROMDrive,
            Win32_BaseBoard,
            Win32_BIOS,
            Win32_ParallelPort,
            Win32_SerialPort,
            Win32_SerialPortConfiguration,
            Win32_SoundDevice,
            Win32_SystemSlot,
            Win32_USBController,
            Win32_NetworkAdapter,
            Win32_NetworkAdapterConfiguration,
            Win32_Printer,
            Win32_PrinterConfiguration,
            Win32_PrintJob,
            Win32_TCPIPPrinterPort,
            Win32_POTSModem,
            Win32_POTSModemToSerialPort,
            Win32_DesktopMonitor,
            Win32_DisplayConfiguration,
            Win32_DisplayControllerConfiguration,
            Win32_VideoController,
            Win32_VideoSettings,
            Win32_TimeZone,
            Win32_SystemDriver,
            Win32_DiskPartition,
            Win32_LogicalDisk,
            Win32_LogicalDiskToPartition,
            Win32_LogicalMemoryConfiguration,
            Win32_PageFile,
            Win32_PageFileSetting,
            Win32_BootConfiguration,
            Win32_ComputerSystem,
            Win32_OperatingSystem,
            Win32_StartupCommand,
            Win32_Service,
            Win32_Group,
            Win32_GroupUser,
            Win32_UserAccount,
            Win32_Process,
            Win32_Thread,
            Win32_Share,
            Win32_NetworkClient,
            Win32_NetworkProtocol,
        }
    }
}
