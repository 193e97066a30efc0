/*
 * Classifies an image file from its first bytes, or from its extension when content isn't read,
 * and maps files whose extension is outside the native list to a hidden JPEG proxy beside them.
 * GetImageFileType reads file content only when the extension is already in the native list; all
 * other files are classified by name alone. ResolveNativelySupportedFile builds the proxy path
 * with GetProxyJpegFilePath and creates the proxy through the injected converter, while
 * GetSourceFileNameFromProxy reverses that naming.
 */
using System.IO;
using System.Linq;
using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Metadata.ExifLib;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Imaging
{
	public class ImageFileUtilities : ServiceBase, IImageFileUtilities
	{
		private static readonly byte[] JPEG_BYTE_SIGNATURE = { 0xFF, 0xD8, 0xFF };
		private static readonly byte[] PNG_BYTE_SIGNATURE = { 0x89, 0x50, 0x4E, 0x47 };
		private static readonly byte[] TIFF_MOTOROLA_BYTE_SIGNATURE = { 0x49, 0x49, 0x2A, 0x00 };
		private static readonly byte[] TIFF_INTEL_BYTE_SIGNATURE = { 0x4D, 0x4D, 0x00, 0x2A };

		/// <summary>
		/// Unlike the other signatures, this one is compared at bytes 4 through 7 of the header,
		/// not at the start.
		/// </summary>
		private static readonly byte[] HEIF_BYTE_SIGNATURE_MASTER = { 0x66, 0x74, 0x79, 0x70 };


		/// <summary>
		/// Creates the proxy JPEGs in ResolveNativelySupportedFile.
		/// </summary>
		private readonly IJpegImageConverter mJpegImageConverter;


		public ImageFileType GetImageFileType(string filePath)
        {
			if (IsNativelySupportedFileType(filePath))
            {
				try { 
					// Any failure to open or read lands in the catch and yields Unsupported; it
					// does not fall back to the extension.
					using (var fileStream = File.OpenRead(filePath))
						return GetImageFileTypeFromStream(fileStream);
				}
				catch (System.Exception ex)
                {
					Logger.Debug("Can't stat " + filePath + " to detect image format file type from raw pixel data. : " + ex.Message);
					return ImageFileType.Unsupported;
				}
			}

			// Reached only for extensions outside the native list, so RAW and similar files are
			// judged by name only.
			return GetImageFileTypeFromFileName(filePath);
        }
		public ImageFileType GetImageFileTypeFromStream(Stream stream) {

			// Eight bytes cover the furthest check, the marker at bytes 4 to 7; a stream shorter
			// than that leaves the rest of the array zero.
			var fileSignature = new byte[8];
			// Reads from the stream's current position and leaves it up to eight bytes further on,
			// so callers must pass a stream positioned at the start.
			stream.Read(fileSignature, 0, fileSignature.Length);

			var fileType = GetImageFileTypeFromByteSignature(fileSignature);

			return fileType;
		}

		private static ImageFileType GetImageFileTypeFromByteSignature(byte[] fileSignature) {
			if (fileSignature == null || fileSignature.Length < 4)
				return ImageFileType.Unsupported;

			if (JPEG_BYTE_SIGNATURE.SequenceEqual(fileSignature.Take(JPEG_BYTE_SIGNATURE.Length)))
				return ImageFileType.Jpeg;

			if (PNG_BYTE_SIGNATURE.SequenceEqual(fileSignature.Take(PNG_BYTE_SIGNATURE.Length)))
				return ImageFileType.Png;

			if (TIFF_MOTOROLA_BYTE_SIGNATURE.SequenceEqual(fileSignature.Take(TIFF_MOTOROLA_BYTE_SIGNATURE.Length)))
				return ImageFileType.Tiff;

			if (TIFF_INTEL_BYTE_SIGNATURE.SequenceEqual(fileSignature.Take(TIFF_INTEL_BYTE_SIGNATURE.Length)))
				return ImageFileType.Tiff;

			if (HEIF_BYTE_SIGNATURE_MASTER.SequenceEqual(fileSignature.Skip(4).Take(HEIF_BYTE_SIGNATURE_MASTER.Length)))
				return ImageFileType.Heic;

			return ImageFileType.Unsupported;
		}
		public ImageFileType GetImageFileTypeFromFileName(string filePath)
        {
			// Lowercasing makes the match case-insensitive, so "IMG.JPG" gives Jpeg; a path with
			// no extension gives "" and falls to default.
			var pathExtension = Path.GetExtension(filePath).ToLower();

			switch (pathExtension)
            {
				case ".jpg":
				case ".jpeg":
				case ".jpe":
				case ".jif":
				case ".jfif":
				case ".jfi":
					return ImageFileType.Jpeg;
				case ".png":
					return ImageFileType.Png;
				case ".cr2":
				case ".cr3":
				case ".orf":
				case ".nef":
				case ".arw":
				case ".srw":
				case ".raf":
				case ".dng":
				case ".rw2":
				case ".raw":
				case ".nrw":
				case ".k25":
				case ".kdc":
					return ImageFileType.Raw;
				case ".heic":
				case ".heif":
					return ImageFileType.Heic;
				case ".tif":
				case ".tiff":
					return ImageFileType.Tiff;
				default:
					return ImageFileType.Unsupported;
			}
		}

		public bool IsNativelySupportedFileType(string filePath)
        {
			return Core.Imaging.ImageUtils.NATIVELY_COMMONLY_SUPPORTED_FILE_EXTENSIONS.Contains(Path.GetExtension(filePath).ToLower());
        }

		public bool IsNativelySupportedFileType(ImageFileType imageFileType)
        {
			return Core.Imaging.ImageUtils.NATIVELY_SUPPORTED_FILE_TYPES.Contains(imageFileType);
        }

		public string ResolveNativelySupportedFile(string filePath)
        {
			if (Logger.IsTraceEnabled) Logger.Trace("ImageFileUtilities.ResolveNativelySupportedImageFileProxy: " + filePath + ": ");
			try { 
				// A missing file is returned as given, so callers can get back a path that doesn't
				// exist.
				if (IsNativelySupportedFileType(filePath) || !File.Exists(filePath))
					return filePath;

				// For "/photos/a.cr2" this is "/photos/~a.cr2.jpg".
				var proxyJpegFilePath = GetProxyJpegFilePath(filePath);

				bool needsToConvertFile = false;
				// A zero-length proxy counts as absent, so an empty file is rebuilt and not
				// returned.
				if (!File.Exists(proxyJpegFilePath))
					needsToConvertFile = true;
				else if (new FileInfo(proxyJpegFilePath).Length == 0)
					needsToConvertFile = true;

				if (needsToConvertFile)
				{
					var success = mJpegImageConverter.ConvertToJpegImage(filePath, proxyJpegFilePath, 50);
					if (!success)
					{
						Logger.Error("FileUtils.ResolveNativelySupportedImageFileProxy: Failed to convert non-natively supported image file " + filePath + "");
						// Null, not the source path, signals that no viewable file is available.
						return null;
					}

					// The hidden flag is set only after a fresh conversion; an existing proxy
					// keeps its attributes.
					File.SetAttributes(proxyJpegFilePath, File.GetAttributes(proxyJpegFilePath) | FileAttributes.Hidden);
				}

				return proxyJpegFilePath;
			}
			finally
            {
				if (Logger.IsTraceEnabled) Logger.Trace("ImageFileUtilities.ResolveNativelySupportedImageFileProxy: " + filePath + ": DONE: ");
			}
        }

		public string GetProxyJpegFileName(string filePath)
        {
			var fileName = "~" + Path.GetFileName(filePath) + ".jpg";
			return fileName;
		}

		public string GetProxyJpegFilePath(string filePath)
        {
			var proxyJpegFilePath = Path.Combine(Path.GetDirectoryName(filePath), GetProxyJpegFileName(filePath));
			return proxyJpegFilePath;
		}

		/// <summary>
		/// "/photos/~a.cr2.jpg" loses ".jpg" to give "~a.cr2", then Substring(1) drops the tilde to
		/// give "a.cr2"; a name shorter than one character would throw.
		/// </summary>
		public string GetSourceFileNameFromProxy(string proxyFilePath)
        {
			//Remove beginning "~"
			return Path.GetFileNameWithoutExtension(proxyFilePath).Substring(1);
		}

		/// <summary>
		/// Among Raw files only .nef, .orf and .cr2 extensions count as readable; Unsupported is
		/// false and every other type is true.
		/// </summary>
		public bool CanReadOrientationFromExif(string filePath, ImageFileType imageFileType)
        {
			switch (imageFileType)
            {
				case ImageFileType.Raw:
					if (string.IsNullOrEmpty(filePath))
						return false;

					var extension = Path.GetExtension(filePath).ToLower();
					switch (extension)
                    {
						case ".nef":
						case ".orf":
						case ".cr2":
							return true;
						default:
							return false;
                    }
				case ImageFileType.Unsupported:
					return false;
				default:
					return true;
            }
		}
	}
}
