// Stands in for the Windows API Code Pack known folders (not served): the folder paths the app asks
// for, read from the shell (SHGetKnownFolderPath) or the environment.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public interface IKnownFolder
    {
        string Path { get; }
    }

    public static class KnownFolders
    {
        private static readonly Guid DownloadsFolderId = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        public static IKnownFolder Desktop => new KnownFolder(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));

        /// <summary>
        /// The user's Downloads folder; "Downloads" under the profile when the shell does not
        /// name one.
        /// </summary>
        public static IKnownFolder Downloads
        {
            get
            {
                string path = null;
                if (OperatingSystem.IsWindows() && SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero, out IntPtr pathPointer) == 0)
                {
                    path = Marshal.PtrToStringUni(pathPointer);
                    Marshal.FreeCoTaskMem(pathPointer);
                }
                return new KnownFolder(path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            }
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folderId, uint flags, IntPtr token, out IntPtr path);

        private sealed class KnownFolder : IKnownFolder
        {
            public KnownFolder(string path)
            {
                Path = path;
            }

            public string Path { get; }
        }
    }
}
