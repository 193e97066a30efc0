/*
 * Signs a string with HMAC-SHA256 under a key, both taken as UTF-8, and returns the 32-byte tag as
 * a 44-character Base64 string for an auth header.
 */
using System.Security.Cryptography;
using System;
using System.Text;

namespace Nordetia.Core.Utility
{
    public static class Cryptography
    {
        public static string GenerateHMACAuthHeaderValue(string key, string stringToHash)
        {
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var stringToHashBytes = Encoding.UTF8.GetBytes(stringToHash);

            using (var hmacsha256 = new HMACSHA256(keyBytes))
            {
                var hashedToken = hmacsha256.ComputeHash(stringToHashBytes);

                return Convert.ToBase64String(hashedToken);
            }
        }
    }
}
