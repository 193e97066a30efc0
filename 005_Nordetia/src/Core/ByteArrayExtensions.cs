/*
 * Byte-array and stream helpers that compute MD5 digests and turn bytes into lowercase hex
 * strings; ComputeMD5HashAsString combines the two steps.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Nordetia.Core
{
    public static class ByteArrayExtensions
    {
        public static string FormatAsHexString(this byte[] buf)
        {
            var builder = new StringBuilder();
            foreach (byte b in buf)
            {
                // Each byte becomes two lowercase hex digits, e.g. 0x0A gives "0a", so a 16-byte
                // MD5 digest yields 32 characters.
                builder.AppendFormat("{0:x2}", b);
            }
            return builder.ToString();
        }

        public static byte[] ComputeMD5Hash(this Stream s)
        {
            using var md5 = MD5.Create();
            // Hashes from the stream's current position to its end.
            return md5.ComputeHash(s);
        }

        public static byte[] ComputeMD5Hash(this byte[] data)
        {
            using var md5 = MD5.Create();
            return md5.ComputeHash(data);
        }

        public static string ComputeMD5HashAsString(this byte[] data)
        {
            using var md5 = MD5.Create();
            return md5.ComputeHash(data).FormatAsHexString();
        }
    }
}
