/*
 * Describes one native file-search record, marshalled field by field in declaration order, so
 * field order, types and sizes must stay as they are.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Interop
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto), Serializable]
    [BestFitMapping(false)]
    internal class FindData
    {
        public FileAttributes fileAttributes;
        public uint creationTimeLow;
        public uint creationTimeHigh;
        public uint lastAccessTimeLow;
        public uint lastAccessTimeHigh;
        public uint lastWriteTimeLow;
        public uint lastWriteTimeHigh;
        /// <summary>
        /// The size pair runs high then low, the reverse of the time pairs; the full size is
        /// (fileSizeHigh &lt;&lt; 32) | fileSizeLow.
        /// </summary>
        public uint fileSizeHigh;
        public uint fileSizeLow;
        public int reserved0;
        public int reserved1;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string fileName = null;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string alternateFileName = null;

        public override string ToString()
        {
            return "File: " + fileName;
        }
    }
}
