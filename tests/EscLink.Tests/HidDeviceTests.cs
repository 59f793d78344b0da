using System.Runtime.InteropServices;
using UsbHid;
using Xunit;

namespace EscLink.Tests
{
    public class HidDeviceTests
    {
        /// <summary>
        /// SetupAPI checks cbSize against this layout, so a changed field or packing shows here.
        /// </summary>
        [Fact]
        public void DeviceInterfaceDataHasTheSetupApiSize()
        {
            // cbSize + GUID + Flags + ULONG_PTR Reserved: 32 字节(64 位), 28 字节(32 位)
            Assert.Equal(IntPtr.Size == 8 ? 32 : 28, Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>());
        }
    }
}
