/*
 * Computes the standard reflected CRC-32. A 256-entry lookup table, built on first use under a
 * lock, lets each input byte be folded into the running value with one shift, one xor and one
 * lookup.
 */
using System;
using System.Text;

namespace Nordetia.Core.Utility
{
    /// <summary>
    /// CRC32 Implementation.
    /// </summary>
    public class Crc32
    {
        // IEEE polynomial table.
        private static uint[] table;

        static readonly object locker = new object();

        public static uint ComputeChecksum(byte[] bytes)
        {
            lock (locker)
            {
                // The lock keeps concurrent first calls from building the table twice; InitTable
                // checks for null again inside.
                if (table == null)
                    InitTable();
            }

            // Starting at all ones and inverting at the end gives the common CRC-32 results: an
            // empty array yields 0, and the ASCII bytes "123456789" yield 0xCBF43926.
            var crc = 0xffffffff;
            for (var i = 0; i < bytes.Length; ++i)
            {
                var index = (byte)(((crc) & 0xff) ^ bytes[i]);
                crc = (crc >> 8) ^ table[index];
            }
            return ~crc;
        }

        public static byte[] ComputeChecksumBytes(byte[] bytes)
        {
            // The bytes come out in the machine's order per BitConverter, least significant first
            // on little-endian systems.
            return BitConverter.GetBytes(ComputeChecksum(bytes));
        }

        private static void InitTable()
        {
            if (table == null)
            {
                // Bit-reversed version of Polynomial 0x04C11DB7.
                uint poly = 0xEDB88320;

                table = new uint[256];

                // One entry for each possible byte value.
                uint temp = 0;

                for (uint i = 0; i < table.Length; ++i)
                {
                    temp = i;
                    // Eight one-bit steps per entry precompute the effect of a whole byte on the
                    // register.
                    for (int j = 8; j > 0; --j)
                    {
                        if ((temp & 1) == 1)
                        {
                            temp = ((temp >> 1) ^ poly);
                        }
                        else
                        {
                            temp >>= 1;
                        }
                    }

                    table[i] = temp;
                }
            }
        }
    }
    
}
