/*
 * Wire constants shared by packet building and parsing: frame field offsets, node addresses,
 * command codes, and the status and event codes reported while unpacking and acknowledging.
 * Nothing here holds state, so changing any value changes the frame format itself.
 */
using System;
using Helpers.CommMethod;

namespace Helpers.Protocol
{
	/// <summary>
	/// One byte each from header through command, so the payload starts at index 7;
	/// frame[Field.Cmd] is frame[6].
	/// </summary>
	public static class Field
	{
		public const byte Header = 0;
		public const byte Length = 1;
		public const byte Index = 2;
		public const byte Sender = 3;
		public const byte Receiver = 4;
		public const byte Ctrl = 5;
		public const byte Cmd = 6;
		public const byte Data = 7;
	}

	/// <summary>
	/// Broadcast and Host sit at the two ends of the byte range, 0x00 and 0xff.
	/// </summary>
	public static class Addr
	{
		public const byte Broadcast = 0x00;
		public const byte Device = 0x01;
		public const byte Link = 0xfe;
		public const byte Host = 0xff;
	}

	public enum PacketType : byte
	{
		Request = 0x00,
		Ack = 0x01
	}

	/// <summary>
	/// Values run opposite to PacketType: NeedAck.Ack is 0x00 while PacketType.Ack is 0x01, so the
	/// two enums don't convert by numeric cast.
	/// </summary>
	public enum NeedAck : byte
	{
		Ack = 0x00,
		NotAck = 0x01
	}

	/// <summary>
	/// Each Error code is its Verify code plus 0xe0, for example VerifyCrc 0x04 pairs with ErrorCrc
	/// 0xe4; NotEnough is 0xe0 itself.
	/// </summary>
	public enum UnpackStatus : int
	{
		VerifyOK = 0x00,
		VerifyHeader = 0x01,
		VerifyLen = 0x02,
		VerifyAddr = 0x03,
		VerifyCrc = 0x04,
		NotEnough = 0xe0,
		ErrorHeader = 0xe1,
		ErrorLength = 0xe2,
		ErrorAddr = 0xe3,
		ErrorCrc = 0xe4
	}

	public enum PacketEvents
	{
		PacketAck,
		PacketNotAck
	}

	public delegate void PacketHandler(PacketEvents e, Packet packet);

	/// <summary>
	/// Byte commands and ushort sub-codes share one class, and many sub-code values repeat (0x01
	/// for SetEncryptVerify, GetCtrlStatus1, GetPID, SetSerialNumber), so a value alone doesn't
	/// identify its constant.
	/// </summary>
	public static class FocCmd
	{
		public const byte GetStatus1 = 0x10;
		public const byte GetStatus2 = 0x11;
		public const byte GetErrorStatus = 0x12;
		public const byte GetHardwareMinor = 0x13;
		public const byte SetPPM = 0x50;



		public const ushort SetEncryptVerify = 0x01;

		public const ushort SetEnterPiMode = 0x02; //设置进入PI参数调试模式
		public const ushort SetExitPiMode = 0x03;  //设置退出PI参数调试模式
		public const ushort SetSpeed = 0x04;       //设置进入转速控制模式，并设置当前转速值
		public const ushort SetRpmAndReport = 0x05;//设置当前转速值，并发送信息电机当前转速和控制状态(需在转速模式才返回信息)
		public const ushort SetDoEncrypt = 0x06; //设置进行解密算法验证



		public const ushort GetCtrlStatus1 = 0x01;  //电机控制状态1
		public const ushort GetCtrlStatus2 = 0x02;  //电机控制状态2
		public const ushort GetSystemStatus = 0x03; //获取系统状态
		public const ushort GetHardweraTestStatus = 0x04; //获取硬件测试状态
		public const ushort GetConTestStatus = 0x05;       //获取连通测试状态
		public const ushort GetThrouStatus = 0x06;         //获取通过测试开关状态
		public const ushort GetPPMStatus = 0x07;           //获取油门的PWM值
		public const ushort GetDigitPPMStatus = 0x08;     //获取驱动器指定路所有的PPM信号状态
		public const ushort GetLedStatus = 0x09;          //获取驱动器的指示灯状态
		public const ushort GetAdcRaw = 0x0A;             //获取当前ADC值
		public const ushort GetCalVolOffset = 0x0B;       //获取采样电压偏差值
		public const ushort GetCalCurOffset = 0x0C;       //获取电流采样偏差值

		public const ushort GetPID = 0x01;


		public const ushort SetSerialNumber = 0x01;

		public const ushort SetPI = 0x02;
		public const ushort GetPI = 0x02;
	}

	/// <summary>
	/// All codes are bytes, in three bands: 0x01–0x0B, 0xa3–0xa5 and 0xe0–0xe5.
	/// </summary>
	public static class GenericCmd
	{
		public const byte Ping = 0x01;
		public const byte GetVersion = 0x02;
		public const byte SetAddr = 0x03;
		public const byte EnterbBoot = 0x04;
		public const byte DataPrepare = 0x05;
		public const byte DataWrite = 0x06;
		public const byte DataVerify = 0x07;
		public const byte ExitBoot = 0x08;
		public const byte Reboot = 0x09;
		public const byte SetUserData = 0x0A;
		public const byte GetUserData = 0x0B;
		public const byte LinkGetFirmwareInfo = 0xa3;  //获得固件列表
		public const byte LINK_SET_FW_INFO = 0xa4;     //设置固件信息
		public const byte LINK_DELETE_FW = 0xa5;       //删除固件信息
		public const byte EnterFactoryMode = 0xe0;
		public const byte ExitFactoryMode = 0xe1;
		public const byte SetStatus = 0xe2;
		public const byte GetStatus = 0xe3;
		public const byte SetParam = 0xe4;
		public const byte GetParam = 0xe5;
	}

	public enum DataType : byte
	{
		Boot = 0x00,
		App = 0x01,
		Data = 0x02
	}
}
