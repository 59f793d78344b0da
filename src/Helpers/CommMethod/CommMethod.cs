/*
 * Callback signature for handing received raw bytes, plus their sender, to listeners.
 */
namespace Helpers.CommMethod
{
	public delegate void DataReceivedHandler(object sender, byte[] data);
}
