/*
 * Computes the table-driven CRC-32 of a byte array, returned as a number or as its bytes; a
 * 256-entry lookup table shared by all callers is built lazily under a lock on first use.
 */
using System;
using System.Runtime.CompilerServices;

namespace Nordetia.Core.Utility
{
    public class Crc32
    {
        static object _globalLock;
        static uint[] _globalCrcTable;

        static Crc32()
        {
            _globalLock = new object();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static uint ComputeChecksum(byte[] bytes)
        {
            uint crc = 0xffffffffu;
            // Only table creation is locked; every caller passes this lock before reading, so the
            // table is complete when the loop uses it.
            lock (_globalLock)
            {
                if (_globalCrcTable == null)
                    InitializeTable();
            }
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte index = (byte)(((crc) & 0xff) ^ bytes[i]);
                crc = (uint)((crc >> 8) ^ _globalCrcTable[index]);
            }
            // Empty input leaves the starting value untouched, so the final inversion returns 0.
            return ~crc;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] ComputeChecksumBytes(byte[] bytes)
        {
            // BitConverter lays out the four bytes in the machine's byte order.
            return BitConverter.GetBytes(ComputeChecksum(bytes));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void InitializeTable()
        {
            if (_globalCrcTable == null)
            {
                uint crc;
                uint poly = 0xedb88320u;
                _globalCrcTable = new uint[256];
                for (uint i = 0; i < _globalCrcTable.Length; ++i)
                {
                    // Each entry is its index after eight shift steps with the polynomial, lowest
                    // bit first.
                    crc = i;
                    for (uint j = 8; j > 0; --j)
                        if ((crc & 1) == 1)
                            crc = (uint)((crc >> 1) ^ poly);
                        else
                            crc >>= 1;
                    _globalCrcTable[i] = crc;
                }
            }
        }
    }
}
