/*
 * Holds what is known about one connected device: its type, bus address, packet size limit,
 * product and version strings, connection flags, and current and previous run mode. The
 * constructor calls ResetDeviceInfo, so a new instance and a reset one start from the same
 * defaults.
 */
using System;

namespace Helpers.Device
{
    public class DeviceHelper
    {
        public enum DeviceRunMode
        {
            Loader = 0,     //bootLoader
            App = 1,        //Application
            Factory = 2,    //产测模式(工厂模式)
            FactoryTest = 3,//产测程序运行模式(不需要响应)
            NoLicense = 4,  //授权验证失败
            Invaild = 5,
        };

        public enum DeviceType
        {
            Esc = 0,
            EspLink,
            CanHub,
            Invaild
        }

        public DeviceType Type { get; set; }
        public byte Address { get; set; }
        public uint MaxPacketLen { get; set; }
        public string ProductName { get; set; }
        public string HardwareMajor { get; set; }//主版本号,16字节
        public string HardwareMinor { get; set; }//副版本号,16字节
        public string SerialNumber { get; set; }//序列号,10字节
        public uint BootVersion { get; set; }//Boot版本号
        public uint AppVersion { get; set; }//App版本号
        public bool IsConnected { get; set; }
        public bool IsBusy { get; set; }
        public bool IsPing { get; set; }
        public bool IsGetInfoOK { get; set; }
        public bool IsFactoryMode { get; set; }
        public DeviceRunMode RunMode { get; set; }
        public DeviceRunMode LastRunMode { get; set; }

        public DeviceHelper()
        {
            ResetDeviceInfo();
        }

        /// <summary>
        /// Puts everything learned from the device back to its defaults. Type and ProductName are
        /// not touched, so they keep whatever values they already had.
        /// </summary>
        public void ResetDeviceInfo()
        {
            Address = 0x00;
            MaxPacketLen = 64; //初始值
            HardwareMajor = string.Empty;
            HardwareMinor = string.Empty;
            SerialNumber = string.Empty;
            BootVersion = 0;
            AppVersion = 0;
            IsConnected = false;
            IsBusy = false;
            IsPing = false;
            IsGetInfoOK = false;
            IsFactoryMode = false;
            // Both modes start as App, so code comparing RunMode with LastRunMode sees no change
            // until one of them is set.
            RunMode = LastRunMode = DeviceRunMode.App;
        }
    }
}
