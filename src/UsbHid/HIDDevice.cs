/*
 * Managed mirrors of Windows SetupAPI and HID structures and flags, laid out sequentially so
 * fields marshal in native order for P/Invoke.
 */
using GalaSoft.MvvmLight;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace UsbHid
{
	[StructLayout(LayoutKind.Sequential)]
	public struct SP_DEVICE_INTERFACE_DATA
	{
		public int cbSize;
		public Guid interfaceClassGuid;
		public int flags;
		public IntPtr reserved;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DEV_BROADCAST_HDR
	{
		public int dbcc_size;
		public int dbcc_devicetype;
		public int dbcc_reserved;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct HIDD_ATTRIBUTES
	{
		public int Size;
		public ushort VendorID;
		public ushort ProductID;
		public ushort VersionNumber;
	}

	/// <summary>
	/// Bit flags combined with OR, e.g. DIGCF_PRESENT | DIGCF_DEVICEINTERFACE is 0x12.
	/// </summary>
	public enum DIGCF
	{
		DIGCF_DEFAULT = 0x00000001,
		DIGCF_PRESENT = 0x00000002,
		DIGCF_ALLCLASSES = 0x00000004,
		DIGCF_PROFILE = 0x00000008,
		DIGCF_DEVICEINTERFACE = 0x00000010
	}

	/// <summary>
	/// Pack = 2 gives a marshalled size of 6 bytes (int plus short) rather than 8.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
	{
		internal int cbSize;
		internal short devicePath;
	}
}
