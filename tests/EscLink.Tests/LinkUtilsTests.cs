/*
 * Checks the CRC-16, hex-text parsing and fixed-point conversion helpers in LinkUtils.
 */
using System.Text;
using LinkUtils;
using Xunit;

namespace EscLink.Tests
{
    public class LinkUtilsTests
    {
        [Fact]
        public void XmodemCrcOfCheckString()
        {
            byte[] check = Encoding.ASCII.GetBytes("xx123456789");
            Assert.Equal(0x31C3, Crc.CalcXmodemCrc(check.Skip(2).ToArray(), 9));
            // The offset overload skips the two 'x' bytes and gives the same CRC as the copied
            // slice.
            Assert.Equal(0x31C3, Crc.CalcXmodemCrc(check, 2, 9));
        }

        [Fact]
        public void HexStringToBytesCountsGoodTextAndRejectsBad()
        {
            var bytes = new List<byte>();
            Assert.Equal(1, Converter.HexStringToBytes("0x01", ref bytes));
            Assert.Equal(2, Converter.HexStringToBytes("0x0102", ref bytes));
            // The list holds only the second result, so each call replaces its contents; the
            // return value is the byte count.
            Assert.Equal(new byte[] { 1, 2 }, bytes);
            Assert.Equal(3, Converter.HexStringToBytes("A5 0f,10", ref bytes));
            Assert.Equal(new byte[] { 0xA5, 0x0F, 0x10 }, bytes);
            // Spaces, commas and lowercase digits are accepted; bad text gives a negative result
            // and empty text gives zero.
            Assert.True(Converter.HexStringToBytes("zz", ref bytes) < 0);
            Assert.Equal(0, Converter.HexStringToBytes("", ref bytes));
        }

        [Fact]
        public void FixedDecimalBothWays()
        {
            // With 24 fractional bits, 1.5 × 2^24 = 0x01800000.
            Assert.Equal(1.5, FixedDecimal.ToDouble(0x01800000, 24));
            Assert.Equal(0x01800000, FixedDecimal.ToFixedDecimal(1.5, 24));
            Assert.Equal(-0.25, FixedDecimal.ToDouble(FixedDecimal.ToFixedDecimal(-0.25, 24), 24));
        }
    }
}
