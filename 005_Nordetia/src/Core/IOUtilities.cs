/*
 * Static helpers for Windows-style paths and files on disk: path checks and conversion, extension
 * filters over FileData entries, guarded timestamp, delete and size lookups, XMP sidecar naming
 * and name sanitizing. Paths are compared after forward slashes become backslashes and a trailing
 * backslash is added with WithEnding, and MakeRelativePath builds on IsSubPathOf. The file helpers
 * check File.Exists first and return a default value such as DateTime.MinValue, an empty string or
 * true instead of throwing for a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Imaging;

namespace Nordetia.Core
{

    public static class IOUtilities
    {
        public static bool IsSubPathOf(this string path, string baseDirPath)
        {
            // Both sides get a trailing backslash before resolving, so "C:\Photos\2020" is under
            // "C:\Photos" because "C:\Photos\2020\" starts with "C:\Photos\", but "C:\PhotosOld"
            // is not; GetFullPath also resolves ".." segments, and a path equal to the base counts
            // as inside it.
            var fullBaseDir = Path.GetFullPath(baseDirPath.Replace('/', '\\').WithEnding("\\"));
            var fullPath = Path.GetFullPath(path.Replace('/', '\\').WithEnding("\\"));
            return fullPath.StartsWith(fullBaseDir, StringComparison.OrdinalIgnoreCase);
        }

        public static IEnumerable<FileData> FilterForSupportedFileTypes(this IEnumerable<FileData> enumerable)
        {
            // Path.GetExtension keeps the dot and the result is lowercased, so "IMG.JPG" and
            // "img.jpg" are matched as the same ".jpg" entry.
            return enumerable.Where(a => ImageUtils.COMMONLY_SUPPORTED_FILE_EXTENSIONS.Contains(Path.GetExtension(a.Name).ToLower()));
        }

        public static IEnumerable<FileData> FilterForSupportedFileTypesWithoutRaw(this IEnumerable<FileData> enumerable)
        {
            return enumerable.Where(a => ImageUtils.COMMONLY_SUPPORTED_FILE_EXTENSIONS_WITHOUT_RAW.Contains(Path.GetExtension(a.Name).ToLower()));
        }

        public static IEnumerable<FileData> FilterForXmpSidecarFiles(this IEnumerable<FileData> enumerable)
        {
            return enumerable.Where(a => Path.GetExtension(a.Name).ToLower() == Constants.ORDER_DATA_XMP_EXT);
        }

        public static IEnumerable<FileData> FilterForProxyJpegFiles(this IEnumerable<FileData> enumerable)
        {
            return enumerable.Where(a => Path.GetExtension(a.Name).ToLower() == Constants.ORDER_DATA_JPG_EXT);
        }

        public static IEnumerable<FileData> FilterForExifToolFiles(this IEnumerable<FileData> enumerable)
        {
            return enumerable.Where(a => ImageUtils.EXIFTOOL_TEMP_EXT.Contains(Path.GetExtension(a.Name).ToLower()));
        }

        public static string NormalizePath(string path)
        {
            return path.Replace('/', '\\');
        }

        public static bool PathIsUNC(string path)
        {
            path = NormalizePath(path);

            // This check runs after slash normalization, so "//server/share" counts as UNC just
            // like "\\server\share".
            if (path.StartsWith(@"\\"))
                return true;
            else
                return false;
        }

        public static bool PathIsDirectory(this string path)
        {
            try
            {
                // A missing path throws FileNotFoundException or DirectoryNotFoundException, both
                // IOException, and falls to the guess below; other exceptions such as
                // UnauthorizedAccessException propagate.
                var attributes = File.GetAttributes(path);
                return attributes.HasFlag(FileAttributes.Directory);
            }
            catch (IOException)
            {
                // Without the path on disk, a name with no extension is guessed to be a directory,
                // so "C:\Out\new" yields true and "C:\Out\a.jpg" false.
                return !Path.HasExtension(path);
            }
        }

        public static string MakeRelativePath(string absolutePath, string relativeTo)
        {
            var fixedRelativeTo = relativeTo.WithEnding("\\");
            // The prefix is cut by character count from the raw absolutePath, so both arguments
            // are expected in the same absolute form; for "C:\Photos\a.jpg" relative to
            // "C:\Photos" the base becomes "C:\Photos\" (10 characters) and "a.jpg" is returned,
            // the base itself gives an empty string, and a path outside it comes back unchanged.
            if (IsSubPathOf(absolutePath, fixedRelativeTo))
            {
                if (absolutePath.WithEnding("\\").Equals(fixedRelativeTo, StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
                else
                    return absolutePath.Substring(fixedRelativeTo.Length);
            }
            else
                return absolutePath;
        }

        public static DateTime GetFileCreationTimeUtc(string path)
        {
            var result = DateTime.MinValue;
            // File.Exists is false for directories and missing files, and then DateTime.MinValue
            // is returned instead of an exception.
            if (File.Exists(path))
                result = File.GetCreationTimeUtc(path);
            return result;
        }

        public static void SetFileCreationTimeUtc(string path, DateTime creationTime)
        {
            if (File.Exists(path))
                File.SetCreationTimeUtc(path, creationTime);
        }

        public static DateTime GetFileLastWriteTimeUtc(string path)
        {
            var result = DateTime.MinValue;
            if (File.Exists(path))
                result = File.GetLastWriteTimeUtc(path);
            return result;
        }

        public static bool DeleteFile(string filePath, int retryCount)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");

            int count = 0;
            // A file that is already gone counts as deleted; otherwise up to retryCount attempts
            // are made with a 100 ms sleep after each failure, so a retryCount of 3 waits about
            // 300 ms before returning false, and 0 or less returns false without trying.
            if (!File.Exists(filePath))
                return true;

            while (count < retryCount)
            {
                try
                {
                    File.Delete(filePath);
                    return true;
                }
                catch (Exception)
                {
                    count++;
                    System.Threading.Thread.Sleep(100);
                }
            }

            return false;
        }

        public static string GetFileSizeBytesReadable(string filePath)
        {
            if (!File.Exists(filePath))
                return string.Empty;

            var fileSizeBytes = new FileInfo(filePath).Length;
            return GetFileSizeBytesReadable(fileSizeBytes);
        }

        public static string GetFileSizeBytesReadable(long fileSizeBytes)
        {
            // Thresholds are 2^60, 2^50, 2^40, 2^30, 2^20 and 2^10; each branch shifts ten bits
            // fewer than its unit needs and the final divide by 1024 keeps a fraction: 1,572,864
            // bytes shifts to 1536, divides to 1.5 and prints "1.5MB".
            var absoluteFileSizeBytes = fileSizeBytes < 0 ? -fileSizeBytes : fileSizeBytes;
            string unit;
            double result;
            var format = "0";

            if (absoluteFileSizeBytes >= 0x1000000000000000)
            {
                unit = "EB";
                // The shift acts on the signed value, so negative sizes keep their sign: -1536
                // prints "-1.5KB".
                result = (fileSizeBytes >> 50);
            }
            else if (absoluteFileSizeBytes >= 0x4000000000000)
            {
                unit = "PB";
                result = (fileSizeBytes >> 40);
            }
            else if (absoluteFileSizeBytes >= 0x10000000000)
            {
                unit = "TB";
                result = (fileSizeBytes >> 30);
            }
            else if (absoluteFileSizeBytes >= 0x40000000)
            {
                unit = "GB";
                result = (fileSizeBytes >> 20);
            }
            else if (absoluteFileSizeBytes >= 0x100000)
            {
                unit = "MB";
                format = "0.#";
                result = (fileSizeBytes >> 10);
            }
            else if (absoluteFileSizeBytes >= 1024)
            {
                unit = "KB";
                result = fileSizeBytes;
                format = "0.#";
            }
            else
            {
                return fileSizeBytes.ToString("0 B"); // Byte
            }

            result = result / 1024;
            // GB and larger use format "0", so 3.6 GiB prints "4GB"; only MB and KB show one
            // decimal, and units follow the number with no space, while plain bytes print as "512
            // B".
            return result.ToString(format) + unit;
        }

        public static string BuildXmpSidecarFilePath(string imageFilePath)
        {
            if (imageFilePath == null)
                throw new ArgumentNullException("imageFilePath");

            // The sidecar replaces the extension rather than appending to it, so "C:\a\img.cr2"
            // becomes "C:\a\img" plus the XMP extension, and images differing only by extension
            // share one sidecar path.
            return Path.Combine(Path.GetDirectoryName(imageFilePath), BuildXmpSidecarFileName(Path.GetFileName(imageFilePath)));
        }

        public static string BuildXmpSidecarFileName(string fileName)
        {
            if (fileName == null)
                throw new ArgumentNullException("fileName");

            return Path.GetFileNameWithoutExtension(fileName) + Constants.ORDER_DATA_XMP_EXT;
        }

        /// <summary>
        /// Used for stripping invalid characters from a file name string.
        /// </summary>
        /// <param name="fileName">Filename meant to be used as a new file or directory.</param>
        /// <returns>The cleaned-up version of the file name that has all invalid characters and leading/trailing whitespace removed.</returns>
        public static string SanitizeFileName(string fileName)
        {
            // Splitting on every invalid character and joining the pieces drops those characters,
            // so "a:b?.jpg" becomes "ab.jpg"; trimming comes afterwards, so spaces exposed by the
            // removal are trimmed too.
            return string.Concat(fileName.Split(Path.GetInvalidFileNameChars())).Trim();
        }

        public static string SanitizeFolderName(string folderName)
        {
            // Unlike file names, folder names keep surrounding whitespace; the characters invalid
            // in a file name are removed.
            return string.Concat(folderName.Split(Path.GetInvalidFileNameChars()));
        }
    }
}
