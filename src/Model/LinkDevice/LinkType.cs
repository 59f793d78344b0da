/*
 * Three link kinds; SerialPort, value zero, is the default.
 */
namespace Model.LinkDevice
{
	public enum LinkType
	{
		SerialPort,
		LinkPro,
		LinkLite
	}
}
