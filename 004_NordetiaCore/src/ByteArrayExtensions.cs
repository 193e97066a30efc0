/*
 * Hex-encodes bytes and computes MD5 digests. Each hash call creates and disposes its own MD5
 * instance, and the Stream overload reads from the stream's current position.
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
            StringBuilder sb = new StringBuilder();
            foreach (byte b in buf)
            {
                // Each byte becomes two lowercase hex digits with no separators, so {0x0A, 0xFF}
                // gives "0aff" and a 16-byte MD5 digest gives 32 characters.
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }

        public static byte[] ComputeMD5Hash(this Stream s)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                return md5Hash.ComputeHash(s);
            }
        }

        public static byte[] ComputeMD5Hash(this byte[] data)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                return md5Hash.ComputeHash(data);
            }
        }

        public static string ComputeMD5HashAsString(this byte[] data)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                return md5Hash.ComputeHash(data).FormatAsHexString();
            }
        }
    }
}
