/*
 * Text helpers that print a 32-bit version as four dotted bytes and parse loose hex text into a
 * byte list.
 */
using System;
using System.Collections.Generic;

namespace LinkUtils
{
    public static class Converter
    {
        /// <summary>
        /// 版本号 0xAABBCCDD -> "AA.BB.CC.DD" (十进制)
        /// </summary>
        public static string UintToVersionString(uint version)
        {
            return string.Format("{0}.{1}.{2}.{3}", (version >> 24) & 0xff, (version >> 16) & 0xff, (version >> 8) & 0xff, version & 0xff);
        }

        /// <summary>
        /// 版本号 0xAABBCCDD -> "AA.BB.CC.DD" (十六进制)
        /// </summary>
        public static string UintToHexVersionString(uint version)
        {
            return string.Format("{0:X2}.{1:X2}.{2:X2}.{3:X2}", (version >> 24) & 0xff, (version >> 16) & 0xff, (version >> 8) & 0xff, version & 0xff);
        }

        /// <summary>
        /// 十六进制字符串("0x12 34,AB")转字节, 返回字节数, 格式错误返回 -1
        /// </summary>
        public static int HexStringToBytes(string text, ref List<byte> bytes)
        {
            // The caller's list is emptied first, so afterwards it holds only this call's bytes,
            // even on empty or bad input.
            bytes.Clear();
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            // Prefixes become separators, so "0x12 34,AB" splits into "12", "34" and "AB" and
            // yields 3.
            string hex = text.Replace("0x", " ").Replace("0X", " ");
            foreach (string part in hex.Split(new[] { ' ', ',', ';', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // An odd-length token gets a leading zero and a long token is split into pairs:
                // "ABC" becomes 0A BC.
                string token = part.Length % 2 == 1 ? "0" + part : part;
                for (int i = 0; i < token.Length; i += 2)
                {
                    try
                    {
                        bytes.Add(Convert.ToByte(token.Substring(i, 2), 16));
                    }
                    catch (FormatException)
                    {
                        // One bad pair discards every byte parsed so far.
                        bytes.Clear();
                        return -1;
                    }
                }
            }
            return bytes.Count;
        }
    }
}
