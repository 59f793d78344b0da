/*
 * Four stages of fetching a firmware list, from None through Done.
 */
using GalaSoft.MvvmLight;

namespace FirmwareList
{
	public enum FirmwareListState
	{
		None,
		GetOne,
		GetAll,
		Done
	}
}
