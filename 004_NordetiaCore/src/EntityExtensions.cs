using System;
using System.Drawing;
using System.IO;
using System.Linq;
using MvvmCross;
using Nordetia.Core.Imaging;
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;

namespace Nordetia.Core
{
    public static class EntityExtensions
    {
        /// <summary>
        /// Matches by library and relative path first, case-insensitively, then falls back to a
        /// physical-file comparison so 8.3 and long forms of one file resolve to the same record.
        /// </summary>
        public static ImageFile FindImageFileWithPath(this NordetiaImage nordetiaImage, Library library, string filePath)
        {
            // Normalize input path (strip \\?\) so DB match always uses "plain" paths. When the OS reports an 8.3
            // path for a file, the DB may store the long path. Resolve 8.3 to long path so we match
            // existing DB rows instead of creating duplicate/"Cannot add file to library because..." errors.
            string normalizedFilePath = IOUtilities.GetLongPathIfAvailable(PathAdapter.StripLongPathPrefix(filePath));
            // Lowercased so the comparison with f.Path below ignores case, matching Windows path
            // semantics.
            string relativePath = IOUtilities.MakeRelativePath(normalizedFilePath, library.Path).ToLower();
            return nordetiaImage.ImageFiles.FirstOrDefault(f =>
            {
                if (f.LibraryId != library.Id)
                    return false;
                if (f.Path.ToLower() == relativePath)
                    return true;
                // Only reached when the cheap string match fails, because the physical comparison
                // may call into the file system for both paths.
                string absolutefilepath = Path.Combine(library.Path, f.Path);
                return IOUtilities.PathsReferToSamePhysicalFile(absolutefilepath, normalizedFilePath);
            });
        }

        public static ImageFile FindImageFileWithPath(this NordetiaImage nordetiaImage, long libraryId, string filePath)
        {
            var libraryService = Mvx.IoCProvider.Resolve<Services.Entities.ILibraryService>();
            var library = libraryService.GetLibrary(libraryId);
            return nordetiaImage.FindImageFileWithPath(library, filePath);
        }

        /// <summary>
        /// Accepts both sidecar naming styles: "a\img.jpg.xmp" yields base "a\img.jpg", which
        /// matches the full stored path, and "a\img.xmp" yields base "a\img", which matches the
        /// stored path without its extension.
        /// </summary>
        public static ImageFile FindImageFileWithSidecarFile(this NordetiaImage nordetiaImage, Library library, string filePath)
        {
            string basePath;

            // Normalize path format with \\?\ stripped, so we can find the corresponding file in the DB.
            string normalizedFilePath = PathAdapter.StripLongPathPrefix(filePath);
            // MakeRelativePath will strip the library path from the file path if it starts with it.
            string relativePath = IOUtilities.MakeRelativePath(normalizedFilePath, library.Path).ToLower();

            // Anything that is not an .xmp file cannot be a sidecar, so there is no match.
            if (!relativePath.EndsWith(ImageUtils.XMP_SIDECAR_EXT, StringComparison.OrdinalIgnoreCase))
                return null;

            basePath = relativePath.Substring(0, relativePath.Length - ImageUtils.XMP_SIDECAR_EXT.Length);

            // When a stored path has no dot, Math.Max turns the -1 into 0 and the extensionless
            // form becomes empty, so only the full-path comparison can match.
            return nordetiaImage.ImageFiles.FirstOrDefault(f =>
                f.LibraryId == library.Id && (f.Path.ToLower() == basePath || f.Path.ToLower().Substring(0, Math.Max(0, f.Path.LastIndexOf('.'))) == basePath)); // allow for partial paths.
        }

        /// <summary>
        /// Resolves the library through the IoC container on every call; use the overload that
        /// takes a Library when the library is already at hand, for example inside loops.
        /// </summary>
        public static string GetAbsoluteFilePath(this ImageFile imageFile)
        {
            var libraryService = Mvx.IoCProvider.Resolve<Services.Entities.ILibraryService>();
            var library = libraryService.GetLibrary(imageFile.LibraryId);
            return imageFile.GetAbsoluteFilePath(library);
        }

        /// <summary>
        /// Returns the absolute file path for the supplied <paramref name="imageFile" /> within the
        /// supplied <paramref name="library" />.
        /// </summary>
        /// <param name="imageFile">ImageFile to generate an absolute file path for.</param>
        /// <param name="library">
        /// The parent library of the imageFile to use when generating an absolute file path.
        /// </param>
        public static string GetAbsoluteFilePath(this ImageFile imageFile, Library library)
        {
            // Use adjusted path if the path length is greater than 260 characters, else use a plain path.
            return PathAdapter.GetAdjustedPath(Path.Combine(library.Path, imageFile.Path));
        }
        /// <summary>
        /// Version and Processed act as counters; any bump of Version above the last processed
        /// value marks the image for reprocessing.
        /// </summary>
        public static bool RequiresProcessing(this NordetiaImage nordetiaImage)
        {
            return nordetiaImage.Version > nordetiaImage.Processed;
        }

        public static bool RequiresMetadataUpdate(this NordetiaImage nordetiaImage)
        {
            return nordetiaImage.MetadataVersion > nordetiaImage.MetadataProcessed;
        }

        public static Size GetSize(this Repository.Models.NordetiaImage nordetiaImage)
        {
            return new Size(nordetiaImage.Width, nordetiaImage.Height);
        }

        /// <summary>
        /// EXIF orientations 5 to 8 involve a 90 or 270 degree turn, so the displayed width and
        /// height are the stored ones swapped, e.g. 4000x3000 becomes 3000x4000.
        /// </summary>
        public static Size GetExifCorrectedSize(this Repository.Models.NordetiaImage nordetiaImage)
        {
            int correctedWidth = nordetiaImage.Width;
            int correctedHeight = nordetiaImage.Height;

            if (nordetiaImage.IsRotated90Or270Degrees())
            {
                correctedWidth = nordetiaImage.Height;
                correctedHeight = nordetiaImage.Width;
            }

            return new Size(correctedWidth, correctedHeight);
        }

        public static bool IsRotated90Or270Degrees(this Repository.Models.NordetiaImage nordetiaImage)
        {
            return nordetiaImage.ExifOrientation >= 5 && nordetiaImage.ExifOrientation <= 8;
        }

        public static bool IsSuitableForRecognition(this Repository.Models.Face face, float minSubmitQuality)
        {
            return !string.IsNullOrEmpty(face.ExternalId) && face.Quality >= minSubmitQuality;
        }

        /// <summary>
        /// face.X and face.Y are the region centre in pixels, and the results are normalized to
        /// 0..1. Example: a 4000x3000 image with a face at 2000,1500 and width 400 gives centre
        /// 0.5,0.5 and width 0.1.
        /// </summary>
        public static Imaging.Metadata.MwgRegion CreateMwgRegion(this Repository.Models.Face face, string name, Size imageDimensions, int exifOrientation)
        {
            // For rotated orientations the face's width and height are swapped so the area lines
            // up with the rotated image.
            bool is90Or270 = exifOrientation >= 5 && exifOrientation <= 8;
            double regionWidth = is90Or270 ? face.Height : face.Width;
            double regionHeight = is90Or270 ? face.Width : face.Height;
            double centerX = (double)face.X / imageDimensions.Width;
            double centerY = (double)face.Y / imageDimensions.Height;
            double areaWidth = regionWidth / imageDimensions.Width;
            double areaHeight = regionHeight / imageDimensions.Height;

            // Clamped so rounding or faces at the edge never produce coordinates outside the 0..1
            // range.
            centerX = Math.Max(0.0, Math.Min(1.0, centerX));
            centerY = Math.Max(0.0, Math.Min(1.0, centerY));
            areaWidth = Math.Max(0.0, Math.Min(1.0, areaWidth));
            areaHeight = Math.Max(0.0, Math.Min(1.0, areaHeight));

            var area = new Imaging.Metadata.MwgArea(areaWidth, areaHeight, centerX, centerY, "normalized");
            return new Imaging.Metadata.MwgRegion() { Area = area, Name = name, Type = "Face" };
        }

        public static bool IsSupportedFileType(this ImageFileType imageFileType)
        {
            return imageFileType != ImageFileType.Unsupported;
        }

        /// <summary>Region rectangle centered at face.X, face.Y, for non-rotated display.</summary>
        public static Rectangle GetRegionRectangle(this Face face)
        {
            // Orientation 1 is the unrotated EXIF value, so no swap is applied.
            return face.GetRegionRectangle(1);
        }

        /// <summary>Region rectangle in pixel space. When exifOrientation is 5-8 (90/270 rotated), width/height are swapped so the rect fits the rotated image.</summary>
        public static Rectangle GetRegionRectangle(this Face face, int exifOrientation)
        {
            bool is90Or270 = exifOrientation >= 5 && exifOrientation <= 8;
            int regionWidth = is90Or270 ? face.Height : face.Width;
            int regionHeight = is90Or270 ? face.Width : face.Height;
            // Converts the centre to the top-left corner. Example: X=100 and width 50 give x=75;
            // integer division drops the half pixel for odd sizes.
            int x = face.X - regionWidth / 2;
            int y = face.Y - regionHeight / 2;
            return new Rectangle(x, y, regionWidth, regionHeight);
        }

        public static Imaging.Metadata.GpsPosition BuildGPSPosition(this NordetiaImage nordetiaImage)
        {
            if (nordetiaImage.GpsLatLocation.HasValue && nordetiaImage.GpsLonLocation.HasValue)
            {
                return new Imaging.Metadata.GpsPosition(nordetiaImage.GpsLatLocation.Value, nordetiaImage.GpsLonLocation.Value);
            }
            else
            {
                // The parameterless GpsPosition is returned whenever either coordinate is missing,
                // so a lone latitude or longitude is never written.
                return new Imaging.Metadata.GpsPosition();
            }
        }

        public static Imaging.Metadata.Address BuildAddress(this NordetiaImage nordetiaImage)
        {
            var address = new Imaging.Metadata.Address();

            // Only non-empty fields are copied, leaving the Address defaults in place for the
            // rest.
            if (!string.IsNullOrEmpty(nordetiaImage.AddressLine)) address.AddressLine = nordetiaImage.AddressLine;
            if (!string.IsNullOrEmpty(nordetiaImage.AddressCity)) address.City = nordetiaImage.AddressCity;
            if (!string.IsNullOrEmpty(nordetiaImage.AddressRegion)) address.Region = nordetiaImage.AddressRegion;
            if (!string.IsNullOrEmpty(nordetiaImage.AddressCountry)) address.Country = nordetiaImage.AddressCountry;

            return address;
        }
    }
}
