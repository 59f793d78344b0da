/*
 * Converts between doubles and signed fixed-point integers with q fraction bits.
 */
using System;

namespace LinkUtils
{
    /// <summary>
    /// IQ 定点数 (q 位小数)
    /// </summary>
    public static class FixedDecimal
    {
        public static double ToDouble(int value, int q)
        {
            return value / (double)(1L << q);
        }

        public static int ToFixedDecimal(double value, int q)
        {
            // Rounds to the nearest step: 0.5 with q = 22 gives 2097152.
            return (int)Math.Round(value * (1L << q));
        }
    }
}
