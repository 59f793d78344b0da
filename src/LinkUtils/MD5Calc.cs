/*
 * Hashes a file's contents with MD5, reading it as a stream and returning the 16-byte digest.
 */
using System.IO;
using System.Security.Cryptography;

namespace LinkUtils
{
    public class MD5Calc
    {
        public byte[] GetMD5HashBytes(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(stream);
            }
        }
    }
}
