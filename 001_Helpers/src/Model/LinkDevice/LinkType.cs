using System.Windows;
using Link.Control;

namespace Model.LinkDevice
{
	public enum LinkType
	{
		SerialPort,
		LinkPro,
		LinkLite
	}
}
