/*
 * Static GDI+ helpers cut a region out of an image, scale bitmaps, encode them as JPEG and hash an
 * image's pixel data with MD5, next to public extension lists for the supported file kinds. The
 * file-path ExtractImageRegion overloads load the file and funnel into the Bitmap overload; one of
 * them first maps the region through the EXIF orientation and rotates the result back. The Bitmap
 * overload clones a region that lies inside the image, or builds a gray-padded bitmap with help
 * from ClampToImageDimensions. Hashing picks an IImagePixelDataExtractor by ImageFileType, pulls
 * pixel bytes from a stream and hashes them. Apart from the logger and the static arrays, no state
 * is shared between calls.
 */
using NLog;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;
using Nordetia.Utils;

namespace Nordetia.Core.Imaging
{
    public static class ImageUtils
    {
        /// <summary>
        /// Only trace messages go through it, and each is guarded by IsTraceEnabled so the
        /// interpolated strings are built only when tracing is on.
        /// </summary>
        private static ILogger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// ExtractImageRegion compares the source format against this value and clones such sources
        /// as 24bpp RGB instead of keeping their format.
        /// </summary>
        private const PixelFormat Format32bppCmyk = (PixelFormat)8207;

        /// <summary>
        /// Makes no codec probe: the result is true on every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Boolean HeicIsSupported() 
        { 
            var result = true;
            return result;
        }

        /// <summary>
        /// Like HeicIsSupported, this checks nothing and returns true on every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Boolean RawIsSupported()
        {
            return true;
        }

        /// <summary>
        /// Entries are lowercase with a leading dot, and each ImageFileType in the next array has
        /// its extensions here; neither list holds HEIC or raw formats.
        /// </summary>
        public static readonly string[] NATIVELY_COMMONLY_SUPPORTED_FILE_EXTENSIONS = new string[] { ".jpg", ".jpeg", ".png", ".tif", ".tiff" };
        public static readonly ImageFileType[] NATIVELY_SUPPORTED_FILE_TYPES = new ImageFileType[] { ImageFileType.Jpeg, ImageFileType.Png, ImageFileType.Tiff };

        public const string NORDETIA_PROXY_JPEG_EXT = ".nordetia-jpeg";

        /// <summary>
        /// Besides still-image and raw extensions, this list also holds video and audio container
        /// extensions such as .mp4, .mov and .mp3.
        /// </summary>
        public static readonly string[] COMMONLY_SUPPORTED_FILE_EXTENSIONS = new string[]
        {
            ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".heic", ".heif", ".arw", ".cr2", ".dng", ".cr3",
            ".ai", ".raf", ".nef", ".orf", ".rw2", ".pef", ".srw", ".x3f", ".3fr", ".avif", ".cap",
            ".ciff", ".exv", ".gpr", ".jxr", ".mrw", ".mef", ".mos", ".mdc", ".mpo", ".mp4", ".wmv",
            ".wm", ".asf", ".mp3", ".wma", ".m4a", ".m4v", ".mov", ".qt", ".3gp", ".gif"
        };

        /// <summary>
        /// The native extensions plus the two HEIC ones, .heic and .heif.
        /// </summary>
        public static readonly string[] COMMONLY_SUPPORTED_FILE_EXTENSIONS_WITHOUT_RAW = new string[]
        {
          ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".heic", ".heif"
        };

        public const string XMP_SIDECAR_EXT = ".xmp";

        /// <summary>
        /// Unlike the readonly arrays above, these three fields can be reassigned by any caller.
        /// </summary>
        public static string[] EXCLUDED_EXT = new string[] { ".arw", ".cr2", ".nef", ".psd", ".jpg", ".xmp", ".xmp-meta", ".db", ".ini", ".zip", ".gz", ".psd", ".dll", ".exe", ".bat" };
        public static string[] EXIFTOOL_TEMP_EXT = new string[] { ".arw",".cr2",".nef",".psd",".jpg",".xmp",".xmp-meta" };
        /// <summary>
        /// Matches the HEIC pair in COMMONLY_SUPPORTED_FILE_EXTENSIONS_WITHOUT_RAW.
        /// </summary>
        public static string[] HEICEXT = new string[] {".heic",".heif" };

        /// <summary>
        /// Holds .heic alone; .heif is not in this list.
        /// </summary>
        public static string[] UNSUPPORTED_FILETYPE_TO_ROTATE = new string[]
        {
            ".heic"
        };

        #region Image extraction utilities

        /// <summary>
        /// Moves a negative X or Y to zero without shrinking the size, then trims width and height
        /// so the far edges stop at the image bounds. Example: (-10, 5, 50, 20) on a 30x30 image
        /// gives (0, 5, 30, 20), because 0 + 50 reaches past 30 so the width becomes 30, while 5 +
        /// 20 stays below 30.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rectangle ClampToImageDimensions(this Rectangle rectangle, Size imageDimensions)
        {
            int clampedX = rectangle.X;
            int clampedY = rectangle.Y;
            int clampedWidth = rectangle.Width;
            int clampedHeight = rectangle.Height;

            // Clamp X position
            if (rectangle.X < 0)
            {
                clampedX = 0;
            }

            // Clamp Y position  
            if (rectangle.Y < 0)
            {
                clampedY = 0;
            }

            // Clamp width
            if (clampedX + clampedWidth >= imageDimensions.Width)
            {
                clampedWidth = imageDimensions.Width - clampedX;
            }

            // Clamp height
            if (clampedY + clampedHeight >= imageDimensions.Height)
            {
                clampedHeight = imageDimensions.Height - clampedY;
            }

            return new Rectangle(clampedX, clampedY, clampedWidth, clampedHeight);
        }

        /// <summary>
        /// Create a Bitmap object using just the gigen region of the given file. 
        /// </summary>
        /// <remarks>
        /// Any part of the region that lies outside the bounds of the image is filled with gray.
        /// </remarks>
        /// <param name="filePath">The file path</param>
        /// <param name="extractRect">The region to extract from the image file.</param>
        /// <returns>The extracted bitmap</returns>

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Bitmap ExtractImageRegion( String filePath, Rectangle extractRect )
        {
            // The whole image is decoded, the region is copied out, and the source is disposed on
            // leaving the block; the returned bitmap belongs to the caller. The as-cast gives null
            // when the file decodes to an image that is not a Bitmap.
            using ( var bmp = Image.FromFile( filePath ) as Bitmap )
            {
                return ExtractImageRegion( bmp, extractRect );
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Bitmap ExtractImageRegion(String filePath, ExifOrientation exifOrientation, Rectangle extractRect)
        {
            using (var bmp = Image.FromFile(filePath) as Bitmap)
            {
                // Maps the requested region, given in the oriented view, into the coordinates of
                // the pixels as they are stored in the file, using the stored width and height.
                var exifOrientedExtractRect = extractRect.RotateRectangle(new Size(bmp.Width, bmp.Height), exifOrientation.RotationDegrees);

                // Extract the region
                var extractedBmp = ExtractImageRegion(bmp, exifOrientedExtractRect);

                // Apply the inverse of the exif orientation rotation so we get back the orientation that was present in the extract rect.
                extractedBmp.RotateFlip(exifOrientation.RotateFlipType);

                return extractedBmp;
            }
        }

        /// <summary>
        /// Two paths: a region wholly inside the source is cloned in place, and any other region
        /// becomes a new 24bpp RGB bitmap of the region's size, gray wherever the source has no
        /// pixels.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Bitmap ExtractImageRegion(Bitmap src, Rectangle extractRect)
        {
            Bitmap dest = null;

            // Only handling the simple case where the region is entirely inside the bitmap.
            if ( extractRect.X >= 0
                && extractRect.Y >= 0
                && extractRect.Right <= src.Width
                && extractRect.Bottom <= src.Height )
            {
                var pixFmt = src.PixelFormat;

                // A source in this format is cloned as 24bpp RGB; every other format is kept as it
                // is.
                if ( pixFmt == Format32bppCmyk )
                {
                    pixFmt = PixelFormat.Format24bppRgb;
                }

                dest = src.Clone( extractRect, pixFmt );
            }
            // Handling regions that go outside the bounds of the image.
            else
            {
                // This path always produces 24bpp RGB, whatever the source format, and the gray
                // fill of 128 per channel marks the area outside the image.
                dest = new Bitmap( extractRect.Width, extractRect.Height, PixelFormat.Format24bppRgb );
                using ( var dg = Graphics.FromImage( dest ) )
                {
                    dg.Clear( Color.FromArgb( 128, 128, 128 ) );

                    var clampedTargetRect = extractRect.ClampToImageDimensions( new Size( src.Width, src.Height ) );
                    // Calculate destination starting position (how much to offset from the extract rect corner)
                    int destX = Math.Max( 0, -extractRect.X ); // If extract starts before image, offset by negative amount
                    int destY = Math.Max( 0, -extractRect.Y ); // If extract starts before image, offset by negative amount

                    // Calculate how much we can actually copy from the source
                    int availableWidth = Math.Min( extractRect.Width, clampedTargetRect.Width );
                    // Example: extractRect (-10, 5, 50, 20) on a 30x30 source clamps to (0, 5, 30,
                    // 20); destX is 10, destY 0, and the copy is 30 by 20, so destination columns
                    // 0 to 9 and 40 to 49 stay gray.
                    int availableHeight = Math.Min( extractRect.Height, clampedTargetRect.Height );

                    // Create destination rectangle for drawing
                    var dstFromRect = new Rectangle( destX, destY, availableWidth, availableHeight );

                    // Source and destination rectangles have equal sizes, so pixels are copied
                    // without scaling, and anything that falls past the destination bitmap is
                    // clipped.
                    dg.DrawImage( src, dstFromRect, clampedTargetRect, GraphicsUnit.Pixel );
                }
            }

            return dest;
        }

        #endregion

        #region Image scaling
        /// <summary>
        /// The whole source is stretched onto the full target size, so the aspect ratio changes
        /// whenever the two sizes differ in proportion. The new bitmap uses the default Bitmap
        /// format and must be disposed by the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Bitmap ScaleBitmap( Bitmap source,
                                 Size targetSize,
                                 InterpolationMode interpolationMode = InterpolationMode.Default,
                                 CompositingQuality compositingQuality = CompositingQuality.Default,
                                 SmoothingMode smoothingMode = SmoothingMode.Default )
        {
            var dest = new Bitmap( targetSize.Width, targetSize.Height );
            using ( var graphics = Graphics.FromImage( dest ) )
            {
                graphics.InterpolationMode = interpolationMode;
                graphics.CompositingQuality = compositingQuality;
                graphics.SmoothingMode = smoothingMode;
                graphics.DrawImage( source, new Rectangle( new Point( 0, 0 ), targetSize ), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel );
            }
            return dest;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Byte[] GetJpegBytes( Bitmap bmp, Int64 quality )
        {
            // The encoder is looked up by MIME type on every call; the single Quality parameter
            // carries the requested level to bmp.Save.
            var jpegCodec = GetEncoderInfo( "image/jpeg" );

            var jpegQualityEncoder = Encoder.Quality;
            var jpegQualityEncoderParameters = new EncoderParameters( 1 );
            var jpegQualityEncoderParameter = new EncoderParameter( jpegQualityEncoder, quality );
            jpegQualityEncoderParameters.Param[0] = jpegQualityEncoderParameter;

            // 4 KB is only the starting capacity; the stream grows as Save writes the encoded
            // image.
            using ( MemoryStream memoryStream = new MemoryStream( 4 * 1024 ) )
            {
                bmp.Save( memoryStream, jpegCodec, jpegQualityEncoderParameters );
                // ToArray copies only the written JPEG bytes, up to the stream length,
                // leaving out any unused capacity of the internal buffer.
                return memoryStream.ToArray();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveJpeg( Bitmap bmp, String fileName, Int64 quality )
        {
            // Same encoder setup as GetJpegBytes, but the result goes straight to the named file
            // instead of into memory.
            var jpegCodec = GetEncoderInfo( "image/jpeg" );

            var jpegQualityEncoder = Encoder.Quality;
            var jpegQualityEncoderParameters = new EncoderParameters( 1 );
            var jpegQualityEncoderParameter = new EncoderParameter( jpegQualityEncoder, quality );
            jpegQualityEncoderParameters.Param[0] = jpegQualityEncoderParameter;

            bmp.Save( fileName, jpegCodec, jpegQualityEncoderParameters );
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ImageCodecInfo GetEncoderInfo( String mimeType )
        {
            // Linear scan with exact, case-sensitive comparison; the first encoder with that MIME
            // type wins, and null is returned when none matches.
            var encoders = ImageCodecInfo.GetImageEncoders();
            for ( int i = 0; i < encoders.Length; ++i )
            {
                if ( encoders[i].MimeType == mimeType )
                {
                    return encoders[i];
                }
            }

            return null;
        }
        #endregion

        #region Pixel Data Extraction and Hash Functions

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IImagePixelDataExtractor GetImagePixelDataExtractor( ImageFileType imageFileType)
        {
            // Unsupported types are rejected before the switch, so the default branch only serves
            // supported types other than Jpeg and Png, such as Tiff.
            if(!imageFileType.IsSupportedFileType())
            {
                throw new InvalidOperationException("Image file type not supported.");
            }

            switch(imageFileType)
            {
                case ImageFileType.Jpeg:
                    return new JpegPixelDataExtractor();
                case ImageFileType.Png:
                    return new PngPixelDataExtractor();
                default:
                    return new DefaultPixelDataExtractor();
            }

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Byte[] CalculatePixelDataMD5Hash(String filePath, ImageFileType imageFileType)
        {
            if ( _log.IsTraceEnabled )
            {
                _log.Trace( $"Calculating pixel data MD5 hash for file '{filePath}' with file type '{imageFileType}'." );
            }

            // The file is opened read-only and stays open only while the stream overload hashes
            // it.
            using (var fs = File.OpenRead(filePath))
            {
                Byte[] hash = CalculatePixelDataMD5Hash(fs, imageFileType);
                
                if ( _log.IsTraceEnabled )
                {
                    _log.Trace( "Hash value: " + hash.FormatAsHexString() + "'." );
                    _log.Trace( $"Calculated pixel data MD5 hash for file '{filePath}'." );
                }

                return hash;
            }

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Byte[] CalculatePixelDataMD5Hash(Stream imageStream, ImageFileType imageFileType)
        {
            if ( _log.IsTraceEnabled )
            {
                _log.Trace( $"Calculating pixel data MD5 hash using file type '{imageFileType}'." );
            }

            try
            {
                // Throws for an unsupported type; the finally block still writes its trace line in
                // that case.
                var pixelDataExtractor = ImageUtils.GetImagePixelDataExtractor(imageFileType);
                var pixelBytes = pixelDataExtractor.GetPixelBytes(imageStream);
                // When the extractor yields no bytes, for example for an empty JPEG stream, the
                // result is null rather than the hash of an empty array.
                return pixelBytes != null ? pixelBytes.ComputeMD5Hash() : null;
            }
            finally
            {
                if ( _log.IsTraceEnabled )
                {
                    _log.Trace( "Calculated pixel data MD5 hash." );
                }
            }
        }
        #endregion
    }
}
