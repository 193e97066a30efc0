/*
 * Returns the Base64 text of an HMAC-SHA256 over the UTF-8 bytes of stringToHash, keyed with the
 * UTF-8 bytes of key; the 32-byte digest encodes to 44 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Nordetia.Core.Utility
{
    public static class Cryptography
    {
        public static string GenerateHMACAuthHeaderValue(string key, string stringToHash)
        {
            byte[] content = Encoding.UTF8.GetBytes(key);
            byte[] stringData = Encoding.UTF8.GetBytes(stringToHash);

            using (HMACSHA256 hmacSHA256 = new HMACSHA256(content))
            {
                byte[] hashmessage = hmacSHA256.ComputeHash(stringData);
                return Convert.ToBase64String(hashmessage);
            }
        }
    }
}
