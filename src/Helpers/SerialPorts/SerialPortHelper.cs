/*
 * Lists the system's serial ports and, on Windows, enriches each entry from WMI. Each port name
 * reported by SerialPort becomes a SerialPortDesc whose friendly name is initially the port name.
 * On Windows a single WMI query then reads the caption and PnP device id of entities whose caption
 * contains "(COM". Any matching port receives the full caption and the VID and PID parsed from the
 * device id.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;

namespace Helpers.SerialPorts
{
    public static class SerialPortHelper
    {
        /// <summary>
        /// 系统串口列表, Windows 下从 PnP 设备号读取 VID/PID
        /// </summary>
        public static List<SerialPortDesc> GetSerialPortList()
        {
            var list = new List<SerialPortDesc>();
            foreach (string name in SerialPort.GetPortNames())
            {
                list.Add(new SerialPortDesc() { PortName = name, FriendlyName = name });
            }
            // Off Windows, entries keep their port name as FriendlyName, and VID and PID are not
            // set here.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Caption, PNPDeviceID FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'"))
                    using (ManagementObjectCollection results = searcher.Get())
                    {
                        foreach (ManagementBaseObject obj in results)
                        {
                            string caption = obj["Caption"]?.ToString() ?? "";
                            string id = obj["PNPDeviceID"]?.ToString() ?? "";
                            foreach (SerialPortDesc desc in list)
                            {
                                // Matches on "(COMn)" including the parentheses, so "(COM1)" does
                                // not match a caption containing "(COM10)".
                                if (caption.Contains("(" + desc.PortName + ")"))
                                {
                                    desc.FriendlyName = caption;
                                    desc.VID = HexField(id, "VID_");
                                    desc.PID = HexField(id, "PID_");
                                }
                            }
                            obj.Dispose();
                        }
                    }
                }
                catch (ManagementException)
                {
                }
            }
            return list;
        }

        /// <summary>
        /// Reads the four hex digits after key; for example "VID_00FF" with key "VID_" gives 255.
        /// Returns 0 when the key or four hex digits are absent.
        /// </summary>
        private static int HexField(string id, string key)
        {
            Match m = Regex.Match(id, key + "([0-9A-Fa-f]{4})");
            return m.Success ? Convert.ToInt32(m.Groups[1].Value, 16) : 0;
        }
    }
}
