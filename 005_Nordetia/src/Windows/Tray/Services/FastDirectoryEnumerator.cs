using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Interop;
using Microsoft.Win32.SafeHandles;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Windows.Tray.Services
{
    /// <summary>
    /// Lists files with FindFirstFile/FindNextFile, which return the name and the last write time
    /// in one call per file instead of one call for the listing and another per file for its times.
    /// Sub-folders that cannot be read are skipped; a top folder that does not exist throws.
    /// </summary>
    public class FastDirectoryEnumerator : IDirectoryEnumeratorService
    {
        public IEnumerable<FileData> EnumerateFiles(string path)
        {
            return EnumerateFiles(path, "*");
        }

        public IEnumerable<FileData> EnumerateFiles(string path, string searchPattern)
        {
            return EnumerateFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
        }

        public IEnumerable<FileData> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            if (searchPattern == null)
            {
                throw new ArgumentNullException(nameof(searchPattern));
            }
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(path);
            }
            return Enumerate(Path.GetFullPath(path), searchPattern, searchOption);
        }

        public FileData[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return EnumerateFiles(path, searchPattern, searchOption).ToArray();
        }

        private static IEnumerable<FileData> Enumerate(string root, string searchPattern, SearchOption searchOption)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string folder = pending.Pop();
                foreach (FileData file in FindInFolder(folder, searchPattern, false))
                {
                    yield return file;
                }
                if (searchOption == SearchOption.AllDirectories)
                {
                    foreach (FileData subFolder in FindInFolder(folder, "*", true))
                    {
                        pending.Push(subFolder.Path);
                    }
                }
            }
        }

        /// <summary>
        /// Files (or, with folders set, sub-folders other than "." and "..") of one folder matching
        /// the pattern.
        /// </summary>
        private static IEnumerable<FileData> FindInFolder(string folder, string searchPattern, bool folders)
        {
            var findData = new FindData();
            using (SafeFindHandle handle = NativeMethods.FindFirstFile(Path.Combine(folder, searchPattern), findData))
            {
                if (handle.IsInvalid)
                {
                    yield break;
                }
                do
                {
                    bool isFolder = (findData.fileAttributes & FileAttributes.Directory) == FileAttributes.Directory;
                    if (isFolder != folders || findData.fileName == "." || findData.fileName == "..")
                    {
                        continue;
                    }
                    DateTime lastWriteTimeUtc = DateTime.FromFileTimeUtc(((long)findData.lastWriteTimeHigh << 32) | findData.lastWriteTimeLow);
                    yield return new FileData
                    {
                        Name = findData.fileName,
                        Path = Path.Combine(folder, findData.fileName),
                        LastWriteTimeUtc = lastWriteTimeUtc,
                        LastWriteTime = lastWriteTimeUtc.ToLocalTime()
                    };
                }
                while (NativeMethods.FindNextFile(handle, findData));
            }
        }

        private sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeFindHandle() : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                return NativeMethods.FindClose(handle);
            }
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern SafeFindHandle FindFirstFile(string fileName, [In, Out] FindData data);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool FindNextFile(SafeFindHandle handle, [In, Out] FindData data);

            [DllImport("kernel32.dll", SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool FindClose(IntPtr handle);
        }
    }
}
