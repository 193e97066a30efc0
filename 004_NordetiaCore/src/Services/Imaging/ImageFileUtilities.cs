using System;
using System.IO;
using System.Linq;
using Nordetia.Repository.Models;
using Nordetia.Core.Models;
using Nordetia.Core.Imaging;

namespace Nordetia.Core.Services.Imaging
{
    public class ImageFileUtilities : ServiceBase, IImageFileUtilities
    {
        /// <summary>
        /// Signatures are compared at offset 0, except HEIC, whose marker sits at offset 4.
        /// </summary>
        private static readonly byte[] BYTE_HEADER_JPEG = new byte[] { 0xFF, 0xD8, 0xFF };
        private static readonly byte[] BYTE_HEADER_PNG = new byte[] { 0x89, 0x50, 0x4E, 0x47 };
        private static readonly byte[] BYTE_HEADER_TIFF = new byte[] { 0x49, 0x49, 0x2A, 0x00 };  // Little-endian
        private static readonly byte[] BYTE_HEADER_TIFF2 = new byte[] { 0x4D, 0x4D, 0x00, 0x2A };  // Big-endian
        /// <summary>
        /// Bytes 4 through 7 here, so the header read must be at least 8 bytes long.
        /// </summary>
        private static readonly byte[] BYTE_HEADER_HEIC = new byte[] { 0x66, 0x74, 0x79, 0x70 };   // 'ftyp' at offset 4

        private readonly IJpegImageConverter jpegImageConverter;

        public ImageFileUtilities(IJpegImageConverter jpegImageConverter)
            : base("ImageFileUtilities")
        {
            this.jpegImageConverter = jpegImageConverter;
        }

        public ImageFileType GetImageFileType(string filePath)
        {
            // Only extensions in the natively supported list are sniffed from their content. Other
            // types, RAW among them, are decided by extension alone.
            if (IsNativelySupportedFileType(filePath))
            {
                try
                {
                    using (FileStream fs = File.OpenRead(filePath))
                    {
                        return GetImageFileTypeFromStream(fs);
                    }
                }
                catch (Exception ex)
                {
                    // Also reached when the file is shorter than 8 bytes, because ReadExactly
                    // throws EndOfStreamException.
                    Logger.Debug("File '" + filePath + "' had an error on opening for reading with message " + ex.Message);
                    return ImageFileType.Unsupported;
                }
            }

            return GetImageFileTypeFromFileName(filePath);
        }

        public ImageFileType GetImageFileTypeFromStream(Stream stream)
        {
            byte[] imageHeaderBytes = new byte[8];
            // Reads exactly 8 bytes and throws if the stream ends first. The position is left
            // advanced, so a caller that reuses the stream must seek back.
            stream.ReadExactly(imageHeaderBytes);

            return GetImageFileTypeFromBytes(imageHeaderBytes);
        }

        #region File Type From Byte Array

        private static ImageFileType GetImageFileTypeFromBytes(byte[] imgBytes)
        {
            // Need at least 4 bytes to identify TIFF and HEIC formats
            if (imgBytes == null || imgBytes.Length < 4)
                return ImageFileType.Unsupported;

            if (imgBytes.Take(BYTE_HEADER_JPEG.Length).SequenceEqual(BYTE_HEADER_JPEG))
            {
                return ImageFileType.Jpeg;
            }

            if (imgBytes.Take(BYTE_HEADER_PNG.Length).SequenceEqual(BYTE_HEADER_PNG))
            {
                return ImageFileType.Png;
            }

            if (imgBytes.Take(BYTE_HEADER_TIFF.Length).SequenceEqual(BYTE_HEADER_TIFF))
            {
                return ImageFileType.Tiff;
            }

            if (imgBytes.Take(BYTE_HEADER_TIFF2.Length).SequenceEqual(BYTE_HEADER_TIFF2))
            {
                return ImageFileType.Tiff;
            }

            if (imgBytes.Skip(4).Take(BYTE_HEADER_HEIC.Length).SequenceEqual(BYTE_HEADER_HEIC))
            {
                return ImageFileType.Heic;
            }

            return ImageFileType.Unsupported;
        }

        public ImageFileType GetImageFileTypeFromFileName(string filePath)
        {
            // Lower-cased, so ".NEF" and ".nef" map the same way. A file with no extension yields
            // an empty string and ends up as Unknown.
            string fileExtension = Path.GetExtension(filePath).ToLower();

            switch (fileExtension)
            {
                case ".jpg":
                case ".jpeg": return ImageFileType.Jpeg;
                case ".png": return ImageFileType.Png;
                case ".tif":
                case ".tiff": return ImageFileType.Tiff;
                case ".heic":
                case ".heif": return ImageFileType.Heic;
                // Camera RAW extensions map to Other, meaning a proxy JPEG is needed before the
                // image can be shown.
                case ".3fr":
                case ".arw":
                case ".bay":
                case ".braw":
                case ".cap":
                case ".cr2":
                case ".cr3":
                case ".crw":
                case ".dcr":
                case ".dcs":
                case ".dng":
                case ".drf":
                case ".eip":
                case ".erf":
                case ".fff":
                case ".iiq":
                case ".k25":
                case ".kdc":
                case ".mdc":
                case ".mef":
                case ".mos":
                case ".mrw":
                case ".nef":
                case ".nrw":
                case ".orf":
                case ".pef":
                case ".ptx":
                case ".pxn":
                case ".raf":
                case ".raw":
                case ".rw2":
                case ".rwl":
                case ".sr2":
                case ".srf":
                case ".srw":
                case ".x3f": return ImageFileType.Raw;
                // These RAW-like extensions are deliberately grouped with default and treated as
                // Unknown, so they are not imported.
                case ".ari":
                case ".cri":
                case ".gpr":
                case ".r3d":
                case ".rwz":
                default: return ImageFileType.Unsupported;
            }
        }

        #endregion

        public bool IsNativelySupportedFileType(string filePath)
        {
            // do we support that file extension?
            return ImageUtils.NATIVELY_COMMONLY_SUPPORTED_FILE_EXTENSIONS.Contains(Path.GetExtension(filePath).ToLower());
        }

        public bool IsNativelySupportedFileType(ImageFileType imageFileType)
        {
            return ImageUtils.NATIVELY_SUPPORTED_FILE_TYPES.Contains(imageFileType);
        }

        /// <summary>
        /// This function is a little bit complicated. Normally it is used to transform potential RAW files
        /// into jpegs in order to print a preview image. 
        /// What it also does is to transform an altered proxy file into a
        /// new jpeg after changes to rotation or other changes within this program.
        /// Re-generate the proxy JPEG for a RAW file regardless of whether the cached version
        /// appears stale. This deletes any existing proxy and invokes the same flow as
        /// ResolveNativelySupportedFile to rebuild it. Useful when a user explicitly requests
        /// a refresh (e.g. toolbar refresh) or when the proxy generation logic changes.
        /// </summary>
        public string RegenerateProxyJpeg(string filePath)
        {
            // Native files never get a proxy, so the original path is returned and nothing is
            // deleted.
            if (IsNativelySupportedFileType(filePath)) return filePath;

            string proxyPath = GetProxyJpegFilePath(filePath);
            try
            {
                // Deleting first makes the resolve below treat the proxy as missing and always
                // convert, skipping the staleness check.
                if (File.Exists(proxyPath)) File.Delete(proxyPath);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not delete stale proxy JPEG '{0}'", proxyPath);
                // Carry on – we will attempt to overwrite/regenerate anyway.
            }

            return ResolveNativelySupportedFile(filePath);
        }

        /// <summary>
        /// In case the file is not a natively supported file (e.g. RAW) it is converted into a natively supported one. 
        /// As of now, as we haven't found a library capable of editing camera RAW files, we will convert it 
        /// into a JPEG for further usage.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public string ResolveNativelySupportedFile(string filePath)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace($"ResolveNativelySupportedFile( {filePath} ) Begin");
            }

            try
            {
                // If it's already a natively supported type, use it directly
                if (IsNativelySupportedFileType(filePath))
                {
                    return filePath;
                }

                // Check if the source file actually exists before attempting to use it
                if (!File.Exists(filePath))
                {
                    // Try to return cached proxy if available, otherwise return the original path
                    string proxyPath = GetProxyJpegFilePath(filePath);
                    if (!string.IsNullOrEmpty(proxyPath) && File.Exists(proxyPath))
                    {
                        return proxyPath;
                    }
                    
                    return filePath; // Let caller handle the error
                }

                // Determine whether an up-to-date proxy JPEG exists. If the underlying
                // RAW file has been modified (by xmp sidecar replacement or in place edits)
                // after the proxy was generated, regenerate the proxy so that subsequent
                // UI interactions (zoom, detail loader etc.) reflect the latest adjustments.
                string proxyFilePath = GetProxyJpegFilePath(filePath);
                bool mustRegenerateProxy = false;

                if (!File.Exists(proxyFilePath))
                {
                    mustRegenerateProxy = true;
                }
                else
                {
                    // An empty proxy, for example left by an interrupted conversion, counts as
                    // missing and is rebuilt.
                    bool proxyZeroSize = new FileInfo(proxyFilePath).Length == 0;
                    if (proxyZeroSize)
                    {
                        mustRegenerateProxy = true;
                    }
                    else if (jpegImageConverter.IsProxyConversionStale(filePath, proxyFilePath))
                    {
                        Logger.Info("Proxy JPEG is stale for '{0}'. Regenerating.", filePath);
                        mustRegenerateProxy = true;
                        // Remove stale proxy before regeneration.
                        try { File.Delete(proxyFilePath); } catch (Exception delEx) { Logger.Warn(delEx, "Could not delete stale proxy JPEG '{0}'", proxyFilePath); }
                    }
                }

                if (mustRegenerateProxy)
                {
                    // The same path is passed even when the stale proxy could not be deleted, so
                    // the converter is relied on to overwrite it. 50 is the value this service
                    // always passes to ConvertToJpegImage.
                    if (!jpegImageConverter.ConvertToJpegImage(
                        filePath,
                        proxyFilePath,
                        50))
                    {
                        Logger.Error($"Could not convert file {filePath} to jpeg");
                        // A null return signals a failed conversion, so callers must handle null
                        // as well as a path.
                        return null;
                    }
                    // Set the proxy file as a hidden file to prevent Lightroom from trying to import it
                    File.SetAttributes(proxyFilePath, File.GetAttributes(proxyFilePath) | FileAttributes.Hidden);
                }

                return proxyFilePath;
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace($"ResolveNativelySupportedFile( {filePath} ) End");
                }
            }
        }

        #region Proxy JPEG Management

        public string GetProxyJpegFileName(string filePath)
        {
            // The leading dot and the added suffix keep the original name and extension inside the
            // proxy name: "a.nef" becomes ".a.nef.nordetia-jpeg".
            return "." + Path.GetFileName(filePath) + ".nordetia-jpeg";
        }

        public string GetProxyJpegFilePath(string filePath)
        {
            // Path.GetDirectoryName returns null for a root path, and Path.Combine then throws.
            return Path.Combine(Path.GetDirectoryName(filePath), GetProxyJpegFileName(filePath));
        }

        public string GetSourceFileNameFromProxy(string proxyFilePath)
        {
            // Reverses GetProxyJpegFileName: ".a.nef.nordetia-jpeg" becomes "a.nef". This assumes
            // a name starting with a dot; an empty name would make Substring throw.
            return Path.GetFileNameWithoutExtension(proxyFilePath).Substring(1);
        }

        #endregion

        /// <summary>
        /// Tells whether the orientation of a file of the given type can be taken from its EXIF data.
        /// Among RAW files only Canon formats qualify.
        /// </summary>
        public bool CanReadOrientationFromExif(string filePath, ImageFileType imageFileType)
        {
            // Non-RAW known types always qualify. Among RAW (Other) files only the listed
            // extensions do, and an empty path means no.
            if (imageFileType == ImageFileType.Unsupported)
            {
                return false;
            }

            if (imageFileType != ImageFileType.Raw)
            {
                return true;
            }

            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            string fileExtension = Path.GetExtension(filePath).ToLower();
            return fileExtension == ".cr2" || fileExtension == ".cr3" || fileExtension == ".crw";
        }
    }
}
