/*
 * File-system helpers for image libraries on Windows paths. They cover subpath and relative-path
 * tests, and expanding 8.3 short names through kernel32 GetLongPathName so that differently
 * spelled paths to one file compare equal. They also cover extension filters for file listings,
 * deletion with retries or to the Recycle Bin, readable sizes, and XMP sidecar naming. A sidecar
 * is named either from the full image file name plus the sidecar extension, or from the name
 * without its extension plus it (legacy). ResolveXmpSidecarPath first looks for an existing file
 * of either form; otherwise ChooseXmpSidecarWritePath picks one from the mode and whether the
 * image is raw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualBasic.FileIO;
using Nordetia.Core.Imaging;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core
{
    /// <summary>
    /// Selects between DeleteFile's retrying File.Delete path (Permanent) and the Visual Basic
    /// FileSystem Recycle Bin path.
    /// </summary>
    public enum DeletionMethod
    {
        Permanent = 0,
        RecycleBin = 1
    }

    public static partial class IOUtilities
    {
        /// <summary>
        /// Auto and Modern both look for the full-name sidecar first. They differ only when a new
        /// sidecar is created, where Auto picks legacy naming for raw images.
        /// </summary>
        public enum SidecarNamingMode
        {
            Auto = 0,
            Modern = 1,
            Legacy = 2
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength);

        public static bool IsSubPathOf(this string path, string baseDirPath)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(baseDirPath))
                return false;

            // Adding a trailing separator to both sides keeps sibling folders apart: "C:\Lib2" is
            // not under "C:\Lib", while a path equal to the base counts as inside it.
            var normalizedPath = Path.GetFullPath(path.Replace('/', '\\').WithEnding("\\"));
            var normalizedBasePath = Path.GetFullPath(baseDirPath.Replace('/', '\\').WithEnding("\\"));

            return normalizedPath.StartsWith(normalizedBasePath, StringComparison.OrdinalIgnoreCase);
        }

        public static IEnumerable<FileData> FilterForSupportedFileTypes(this IEnumerable<FileData> enumerable)
        {
            // The extension is lowercased before lookup. A name without an extension yields an
            // empty one and is dropped unless the set contains it.
            return enumerable.Where(f => ImageUtils.COMMONLY_SUPPORTED_FILE_EXTENSIONS.Contains(Path.GetExtension(f.Name).ToLower()) && !IsRecycleBinOrOfficeTempFileName(f.Name));
        }

        public static IEnumerable<FileData> FilterForSupportedFileTypesWithoutRaw(this IEnumerable<FileData> enumerable)
        {
            return enumerable.Where(f => ImageUtils.COMMONLY_SUPPORTED_FILE_EXTENSIONS_WITHOUT_RAW.Contains(Path.GetExtension(f.Name).ToLower()) && !IsRecycleBinOrOfficeTempFileName(f.Name));
        }

        /// <summary>Returns true if the filename is a Windows Recycle Bin file ($I*.*, $R*.*) or Office temp/lock file (~$*).</summary>
        public static bool IsRecycleBinOrOfficeTempFileName(string pathOrFileName)
        {
            if (string.IsNullOrWhiteSpace(pathOrFileName))
                return false;
            string fileName = Path.GetFileName(pathOrFileName);
            if (string.IsNullOrEmpty(fileName))
                return false;
            // Office temp/lock files (e.g. ~$file.docx).
            if (fileName.StartsWith("~$", StringComparison.Ordinal))
                return true;
            // Recycle Bin entries are named like $IABC123.jpg/$RABC123.jpg.
            var dotIndex = fileName.LastIndexOf('.');
            // Example: "$Ipicture.jpg" passes (9 characters, $ then I, then letters), while
            // "$IMG_0001.jpg" has the right length but fails on the underscore.
            var nameOnly = dotIndex >= 0 ? fileName.Substring(0, dotIndex) : fileName;
            if (nameOnly.Length < 8 || nameOnly.Length > 10)
                return false;
            if (nameOnly[0] != '$')
                return false;
            if (nameOnly[1] != 'I' && nameOnly[1] != 'R' && nameOnly[1] != 'i' && nameOnly[1] != 'r')
                return false;
            for (int i = 2; i < nameOnly.Length; i++)
            {
                if (!char.IsLetterOrDigit(nameOnly[i]))
                    return false;
            }
            return true;
        }

        public static IEnumerable<FileData> FilterForXmpSidecarFiles(this IEnumerable<FileData> enumerable)
        {
            return enumerable.Where(f => Path.GetExtension(f.Name).ToLower() == ImageUtils.XMP_SIDECAR_EXT);
        }

        public static IEnumerable<FileData> FilterForProxyJpegFiles(this IEnumerable<FileData> enumerable)
        {
            return enumerable.Where(f => Path.GetExtension(f.Name).ToLower() == ImageUtils.NORDETIA_PROXY_JPEG_EXT);
        }

        public static IEnumerable<FileData> FilterForExifToolFiles(this IEnumerable<FileData> enumerable)
        {
            return enumerable.Where(f => ImageUtils.EXIFTOOL_TEMP_EXT.Contains(Path.GetExtension(f.Name).ToLower()));
        }

        public static string NormalizePath(string path)
        {
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        public static bool LooksLikeDos8Dot3Path(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            // Any tilde counts, so "~$file.docx" or a folder named with ~ also returns true. This
            // is a hint from the text only, not a check against the disk.
            return path.IndexOf('~') >= 0;
        }

        /// <summary>
        /// If path contains 8.3 components (e.g. "\\?\C:\FOLDER\08500B~2\file.jpg"), returns the long path if it exists.
        /// Otherwise returns path with any \\?\ prefix stripped.
        /// </summary>
        public static string GetLongPathIfAvailable(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;
            // Work on path without \\?\ for GetLongPathName; caller can add prefix for file ops.
            string stripped = Utility.PathAdapter.StripLongPathPrefix(path);
            try
            {
                var sb = new StringBuilder(520);
                uint result = GetLongPathName(stripped, sb, (uint)sb.Capacity);
                // When the 520-character buffer is too small, the API returns the size it needs,
                // including the terminating null, and the call is repeated with that capacity.
                if (result > sb.Capacity)
                {
                    sb = new StringBuilder((int)result);
                    result = GetLongPathName(stripped, sb, (uint)sb.Capacity);
                }
                // GetLongPathName returns the number of characters copied, excluding the terminating null character.
                if (result != 0)
                    return sb.ToString();
            }
            catch { }
            // Reached when the API returns 0, as for a path that doesn't exist, or when the native
            // call throws; the stripped input is returned as-is.
            return stripped;
        }

        /// <summary>Returns true if the two paths refer to the same physical file (e.g. differ only by 8.3 vs long form). Used to avoid treating such paths as different files and creating duplicates.</summary>
        public static bool PathsReferToSamePhysicalFile(string pathA, string pathB)
        {
            if (string.IsNullOrWhiteSpace(pathA) || string.IsNullOrWhiteSpace(pathB))
                return false;
            // An exact case-insensitive match first skips the two native calls. Paths that can't
            // be expanded are compared in their stripped form.
            if (string.Equals(pathA, pathB, StringComparison.OrdinalIgnoreCase))
                return true;
            string longA = GetLongPathIfAvailable(pathA);
            string longB = GetLongPathIfAvailable(pathB);
            return string.Equals(longA, longB, StringComparison.OrdinalIgnoreCase);
        }

        public static bool PathIsUNC(string path)
        {
            path = NormalizePath(path);
            // After slash normalization, "//server/share" counts as UNC, and so does any
            // \\?\-prefixed path because it also begins with two backslashes.
            if (path.StartsWith(@"\\"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public static bool PathIsDirectory(this string path)
        {
            try
            {
                var attr = File.GetAttributes(path);
                return attr.HasFlag(FileAttributes.Directory);
            }
            catch (IOException)
            {
                // Missing files and folders raise IOException subtypes, so the answer falls back
                // to the name: "C:\x\folder" gives true and "C:\x\a.jpg" gives false. Other
                // exception types propagate.
                return !Path.HasExtension(path);
            }
        }

        public static string MakeRelativePath(string absolutePath, string relativeTo)
        {
            var normalizedRelativeTo = relativeTo.WithEnding("\\");
            if (IsSubPathOf(absolutePath, normalizedRelativeTo))
            {
                if (absolutePath.Equals(relativeTo, StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
                // Example: "C:\Lib\a\b.jpg" relative to "C:\Lib" gives "a\b.jpg" by cutting the
                // base plus its trailing backslash (7 characters). Paths outside the base come
                // back unchanged.
                return absolutePath.Substring(normalizedRelativeTo.Length);
            }
            else
            {
                return absolutePath;
            }
        }

        public static DateTime GetFileCreationTimeUtc(string path)
        {
            // DateTime.MinValue marks a missing file; the setter below likewise does nothing for a
            // missing file.
            var creationTime = DateTime.MinValue;
            if (File.Exists(path))
                creationTime = File.GetCreationTimeUtc(path);

            return creationTime;
        }

        public static void SetFileCreationTimeUtc(string path, DateTime creationTime)
        {
            if (File.Exists(path))
                File.SetCreationTimeUtc(path, creationTime);
        }

        public static DateTime GetFileLastWriteTimeUtc(string path)
        {
            var lastWriteTime = DateTime.MinValue;
            if (File.Exists(path))
                lastWriteTime = File.GetLastWriteTimeUtc(path);

            return lastWriteTime;
        }

        public static bool DeleteFile(string filePath, int retryCount = 5)
        {
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath));

            var total = 0;
            // A file that is already gone counts as a successful delete.
            if (!File.Exists(filePath))
                return true;

            while (total < retryCount)
            {
                try
                {
                    File.Delete(filePath);
                    return true;
                }
                catch
                {
                    // Any exception counts as a failed attempt and waits 100 ms, even after the
                    // last one, so five failures take about half a second before returning false.
                    // A retryCount of 0 or less returns false without trying.
                    total++;
                    System.Threading.Thread.Sleep(100);
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes the file for good, or sends it to the recycle bin. Returns false when that fails.
        /// </summary>
        public static bool DeleteFile(string filePath, DeletionMethod deletionMethod)
        {
            if (deletionMethod == DeletionMethod.Permanent)
                return DeleteFile(filePath);

            try
            {
                // OnlyErrorDialogs lets the Visual Basic API show its own error dialog. Any
                // exception turns into false, so unlike the permanent path, a missing file gives
                // false here.
                FileSystem.DeleteFile(filePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string GetFileSizeBytesReadable(string filePath)
        {
            if (!File.Exists(filePath))
                return string.Empty;

            var fileInfo = new FileInfo(filePath);
            var fileSizeBytes = fileInfo.Length;

            return GetFileSizeBytesReadable(fileSizeBytes);
        }

        // Format as 'B', 'KB', 'MB', 'GB', 'TB' etc.
        public static string GetFileSizeBytesReadable(long fileSizeBytes)
        {
            // The branches test the absolute size so that negative values pick the same unit; the
            // value itself keeps its sign.
            long absSize = fileSizeBytes < 0 ? -fileSizeBytes : fileSizeBytes;
            string suffix;
            double readable;
            string formatString = "#,##0.###";

            if (absSize >= 0x1000000000000000) // Exabyte
            {
                suffix = " EB";
                readable = (fileSizeBytes >> 50);
            }
            else if (absSize >= 0x4000000000000) // Petabyte
            {
                suffix = " PB";
                readable = (fileSizeBytes >> 40);
            }
            else if (absSize >= 0x10000000000) // Terabyte
            {
                suffix = " TB";
                readable = (fileSizeBytes >> 30);
            }
            else if (absSize >= 0x40000000) // Gigabyte
            {
                suffix = " GB";
                readable = (fileSizeBytes >> 20);
            }
            else if (absSize >= 0x100000) // Megabyte
            {
                suffix = " MB";
                formatString = "0.##";
                // Each unit shifts by ten bits less than its threshold and then divides by 1024,
                // keeping fractions: 1,572,864 bytes shifts to 1536 and prints "1.5 MB".
                readable = (fileSizeBytes >> 10);
            }
            else if (absSize >= 0x400) // Kilobyte
            {
                suffix = " KB";
                readable = fileSizeBytes;
                // Kilobytes skip the shift and round to whole numbers: 3000 bytes is 2.93 and
                // prints "3 KB".
                formatString = "0";
            }
            else
            {
                // Below 1024 bytes the count is printed directly, e.g. "512 B".
                return fileSizeBytes.ToString("0 B"); // Byte
            }
            readable = (readable / 1024);

            return readable.ToString(formatString) + suffix;
        }

        public static string BuildXmpSidecarFilePath(string imageFilePath)
        {
            if (imageFilePath == null)
                throw new ArgumentNullException(nameof(imageFilePath));

            return Path.Combine(
                Path.GetDirectoryName(imageFilePath),
                BuildXmpSidecarFileName(Path.GetFileName(imageFilePath))
            );
        }

        public static string BuildXmpSidecarFilePathWithExtension(string imageFilePath)
        {
            if (imageFilePath == null)
                throw new ArgumentNullException(nameof(imageFilePath));

            return Path.Combine(
                Path.GetDirectoryName(imageFilePath),
                BuildXmpSidecarFileNameWithExtension(Path.GetFileName(imageFilePath))
            );
        }

        public static string BuildXmpSidecarFileName(string fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException(nameof(fileName));

            // The legacy form replaces the extension: "C:\p\img.cr2" gets a sidecar named "img"
            // plus the sidecar extension, while the WithExtension variant below keeps "img.cr2"
            // whole.
            return Path.GetFileNameWithoutExtension(fileName) + ImageUtils.XMP_SIDECAR_EXT;
        }

        public static string BuildXmpSidecarFileNameWithExtension(string fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException(nameof(fileName));

            return fileName + ImageUtils.XMP_SIDECAR_EXT;
        }

        public static string ResolveExistingXmpSidecar(string imageFilePath, SidecarNamingMode preferredMode = SidecarNamingMode.Auto)
        {
            var modernPath = BuildXmpSidecarFilePathWithExtension(imageFilePath);
            var legacyPath = BuildXmpSidecarFilePath(imageFilePath);
            // Auto and Modern both prefer the full-name form; null means neither candidate exists.
            bool preferModern = preferredMode != SidecarNamingMode.Legacy;

            if (preferModern)
            {
                if (File.Exists(modernPath))
                    return modernPath;
                if (File.Exists(legacyPath))
                    return legacyPath;
            }
            else
            {
                if (File.Exists(legacyPath))
                    return legacyPath;
                if (File.Exists(modernPath))
                    return modernPath;
            }

            return null;
        }

        public static string ResolveXmpSidecarPath(string imageFilePath, SidecarNamingMode mode = SidecarNamingMode.Auto, bool isRawFile = false)
        {
            var existing = ResolveExistingXmpSidecar(imageFilePath, mode);
            if (existing != null)
                return existing;

            return ChooseXmpSidecarWritePath(imageFilePath, mode, isRawFile);
        }

        public static string ChooseXmpSidecarWritePath(string imageFilePath, SidecarNamingMode mode = SidecarNamingMode.Auto, bool isRawFile = false)
        {
            var existing = ResolveExistingXmpSidecar(imageFilePath, mode);
            if (existing != null)
                return existing;

            // Only reached when no sidecar exists. Legacy uses the legacy name and Modern the
            // full-name form. Auto picks legacy for raw images, so with Auto a raw "img.cr2" gets
            // the legacy name and "img.jpg" the full-name one.
            bool useLegacy = mode == SidecarNamingMode.Legacy
                || (mode != SidecarNamingMode.Modern && isRawFile);

            return useLegacy
                ? BuildXmpSidecarFilePath(imageFilePath)
                : BuildXmpSidecarFilePathWithExtension(imageFilePath);
        }

        public static string SanitizeFileName(string fileName)
        {
            // Splitting on invalid characters and concatenating the pieces drops them, so
            // "a:b?.jpg" becomes "ab.jpg". Surrounding whitespace is then trimmed, which
            // SanitizeFolderName does not do.
            return string.Concat(fileName.Split(Path.GetInvalidFileNameChars())).Trim();
        }

        public static string SanitizeFolderName(string folderName)
        {
            return string.Concat(folderName.Split(Path.GetInvalidFileNameChars()));
        }

    }
}
