/*
 * Extension helpers that connect stored image, file, face and library records to file-system
 * paths, display geometry and metadata objects. Stored file paths are relative to their library's
 * root, so lookups first convert an absolute path with IOUtilities.MakeRelativePath and compare
 * case-insensitively within one library id, while GetAbsoluteFilePath goes the other way.
 * Overloads taking only a library id resolve ILibraryService from the MvvmCross container and
 * delegate to the Library overloads. The remaining helpers derive sizes, EXIF rotation, face
 * rectangles and regions, GPS positions and addresses from fields of the records.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Linq;
using Nordetia.Repository.Models;
using Nordetia.Repository;
using System.Collections.Concurrent;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Entities;
using static KaiUtils.MiscUtil;
using Encoding = System.Text.Encoding;
using MvvmCross;

namespace Nordetia.Core
{
    public static class EntityExtensions
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ImageFile FindImageFileWithPath(this NordetiaImage nordetiaImage, Library library, string filePath)
        {
            // Both sides are lowercased, so "Photos/IMG.JPG" and "photos/img.jpg" match; a file
            // with that relative path in another library does not.
            var imagePath = IOUtilities.MakeRelativePath(filePath, library.Path).ToLower();
            return nordetiaImage.ImageFiles.FirstOrDefault(imageFile =>
                imageFile.LibraryId == library.Id && imageFile.Path.ToLower() == imagePath);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ImageFile FindImageFileWithPath(this NordetiaImage nordetiaImage, long libraryId, string filePath)
        {
            // Requires the MvvmCross IoC container to have ILibraryService registered before this
            // is called.
            ILibraryService libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
            Library library = libraryService.GetLibrary(libraryId);

            return nordetiaImage.FindImageFileWithPath(library, filePath);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static ImageFile FindImageFileWithSidecarFile(this NordetiaImage nordetiaImage, Library library, string filePath)
        {
            // The sidecar is expected to share the image's base name, e.g. "trip/img.xmp" for
            // "trip/img.jpg".
            var basePath = IOUtilities.MakeRelativePath(filePath, library.Path).ToLower();
            // Remove "XMP" suffix, keeping the dot
            // sidecar path pattern: [base path].XMP
            basePath = basePath.Substring(0, basePath.Length - 3);
            // Each candidate path is cut just after its last dot, so "trip/img.jpg" becomes
            // "trip/img." and matches the base above; with no dot, LastIndexOf gives -1, Math.Max
            // turns the length into 1, and only the first character is compared.
            return nordetiaImage.ImageFiles.FirstOrDefault(imageFile =>
                imageFile.LibraryId == library.Id && (imageFile.Path.ToLower().Substring(0, Math.Max(1, imageFile.Path.LastIndexOf('.') + 1)) == basePath));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetAbsoluteFilePath(this ImageFile imageFile)
        {
            ILibraryService libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
            Library library = libraryService.GetLibrary(imageFile.LibraryId);

            return imageFile.GetAbsoluteFilePath(library);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetAbsoluteFilePath(this ImageFile imageFile, Library library)
        {
            // The relative path is appended to the library root and then passed through
            // Utility.PathAdapter.GetAdjustedPath before it is returned.
            return Utility.PathAdapter.GetAdjustedPath(System.IO.Path.Combine(library.Path, imageFile.Path));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool RequiresProcessing(this NordetiaImage nordetiaImage)
        {
            // Processed records the version last handled; Version 3 with Processed 2 returns true,
            // while equal values return false.
            return nordetiaImage.Version > nordetiaImage.Processed;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool RequiresMetadataUpdate(this NordetiaImage nordetiaImage)
        {
            // Same comparison as RequiresProcessing, applied to the separate metadata counters.
            return nordetiaImage.MetadataVersion > nordetiaImage.MetadataProcessed;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Size GetSize(this NordetiaImage nordetiaImage)
        {
            // Raw stored dimensions, with no EXIF orientation applied.
            var size = new Size(nordetiaImage.Width, nordetiaImage.Height);
            return size;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Size GetExifCorrectedSize(this NordetiaImage nordetiaImage)
        {
            var width = nordetiaImage.Width;
            var height = nordetiaImage.Height;
            // For orientations that turn the picture by a quarter, a 4000x3000 stored image is
            // reported as 3000x4000.
            bool isRotated90Or270Degrees = nordetiaImage.IsRotated90Or270Degrees();
            if (isRotated90Or270Degrees)
            {
                width = nordetiaImage.Height;
                height = nordetiaImage.Width;
            }

            var size = new Size(width, height);
            return size;
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsRotated90Or270Degrees(this NordetiaImage nordetiaImage)
        {
            // EXIF orientation values 5 to 8 include a 90 or 270 degree turn; 1 to 4 and any other
            // value keep width and height as stored.
            return nordetiaImage.ExifOrientation switch
            {
                5 or 6 or 7 or 8 => true,
                _ => false
            };
        }
              
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsSuitableForRecognition(this Face face, float minSubmitQuality)
        {
            var isNotEmpty = !string.IsNullOrEmpty(face.ExternalId);
            // A null Quality fails the check, so a face with an ExternalId but no quality score is
            // never suitable.
            var hasRequiredQuality = face.Quality is { } faceQuality && faceQuality >= minSubmitQuality;
            return isNotEmpty && hasRequiredQuality;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MwgRegion CreateMwgRegion(this Face face, string name, Size imageDimensions, int exifOrientation)
        {
            var width = imageDimensions.Width;
            var height = imageDimensions.Height;
            // Face position and size become fractions of the image, e.g. a 200-pixel-wide face in
            // a 1000-pixel-wide image gives 0.2; X and Y are divided the same way.
            var faceWidthRatio = (double)face.Width / width;
            var faceHeightRatio = (double)face.Height / height;

            // MwgArea receives width ratio, height ratio, then X and Y ratios, followed by the
            // area unit constant.
            var area = new MwgArea(faceWidthRatio, faceHeightRatio, (double)face.X / width, (double)face.Y / height,
                ApplicationConst.MicrosoftMwgAreaUnit);
            return new MwgRegion { Area = area, Name = name, Type = ApplicationConst.MicrosoftRegionInfoRegionType };
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsSupportedFileType(this ImageFileType imageFileType)
        {
            // Every value except UNDEFINED counts as supported.
            return imageFileType != ImageFileType.UNDEFINED;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Rectangle GetRegionRectangle(this Face face)
        {
            // X and Y are treated as the face centre, so X=100 with Width=40 gives a left edge of
            // 80; integer division drops the half pixel for odd sizes.
            return new Rectangle((face.X - face.Width / 2), (face.Y - face.Height / 2), face.Width, face.Height);
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static GpsPosition BuildGPSPosition(this NordetiaImage nordetiaImage)
        {
            // Both coordinates must be present, otherwise a default GpsPosition is returned rather
            // than one with a single coordinate.
            var hasPosition = nordetiaImage.GpsLatLocation != null && nordetiaImage.GpsLonLocation != null;
            return hasPosition ? new GpsPosition((double)nordetiaImage.GpsLatLocation, (double)nordetiaImage.GpsLonLocation) : new GpsPosition();
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Address BuildAddress(this NordetiaImage nordetiaImage)
        {
            // Only non-empty fields are copied, so null or empty address parts leave the Address's
            // own defaults in place.
            var address = new Address();
            if (!string.IsNullOrEmpty(nordetiaImage.AddressLine))
            {
                address.AddressLine = nordetiaImage.AddressLine;
            }
            if (!string.IsNullOrEmpty(nordetiaImage.AddressCity))
            {
                address.City = nordetiaImage.AddressCity;
            }
            if (!string.IsNullOrEmpty(nordetiaImage.AddressRegion))
            {
                address.Region = nordetiaImage.AddressRegion;
            }
            if (!string.IsNullOrEmpty(nordetiaImage.AddressCountry))
            {
                address.Country = nordetiaImage.AddressCountry;
            }

            return address;
        }
    }
}
