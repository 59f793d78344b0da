/*
 * Two monitoring events; Add is 1, so a zero value is neither.
 */
namespace Helpers.SerialPorts
{
	public enum SerialMonitorEvents
	{
		Add = 1,
		Remove
	}

}
