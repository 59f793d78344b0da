/*
 * Computes a bitwise CRC-16 over a byte range; the two-argument overload starts at offset zero.
 */
namespace LinkUtils
{
    /// <summary>
    /// CRC-16/XMODEM (多项式 0x1021, 初值 0)
    /// </summary>
    public static class Crc
    {
        public static ushort CalcXmodemCrc(byte[] data, long length)
        {
            return CalcXmodemCrc(data, 0, length);
        }

        public static ushort CalcXmodemCrc(byte[] data, long offset, long length)
        {
            ushort crc = 0;
            for (long i = offset; i < offset + length; i++)
            {
                // Each byte enters the high half of the register, then eight shifts apply 0x1021
                // whenever the top bit falls out.
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
