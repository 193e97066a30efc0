using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using NLog;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Imaging
{
	/// <summary>
	/// Provides methods for static image manipulation operations needed within NORDETIA.
	/// </summary>
	[SupportedOSPlatform("windows7.0")]
	public static class ImageUtils
    {
		/// <summary>
		/// Logging in this class is at Trace level and is checked with IsTraceEnabled first, so no
		/// log strings are built when tracing is off.
		/// </summary>
		private static ILogger Logger = LogManager.GetCurrentClassLogger();

		public static readonly string[] NATIVELY_COMMONLY_SUPPORTED_FILE_EXTENSIONS = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tga", ".tif", ".tiff", ".gif" };
		public static readonly ImageFileType[] NATIVELY_SUPPORTED_FILE_TYPES = new[] { ImageFileType.Jpeg, ImageFileType.Png, ImageFileType.BMP, ImageFileType.Tga, ImageFileType.Tiff, ImageFileType.Gif };
        public const string NORDETIA_PROXY_JPEG_EXT = ".nordetia-jpeg";
		/// <summary>
		/// Native formats plus RAW extensions; Distinct drops any extension that appears in both
		/// lists.
		/// </summary>
		public static readonly string[] COMMONLY_SUPPORTED_FILE_EXTENSIONS = NATIVELY_COMMONLY_SUPPORTED_FILE_EXTENSIONS.Concat(RAW.SupportedFileExtensions).Distinct().ToArray();
		public static readonly string[] COMMONLY_SUPPORTED_FILE_EXTENSIONS_WITHOUT_RAW = NATIVELY_COMMONLY_SUPPORTED_FILE_EXTENSIONS;
		public const string XMP_SIDECAR_EXT = ".xmp";
		/// <summary>
		/// Files with this extension are skipped; it matches NORDETIA_PROXY_JPEG_EXT.
		/// </summary>
		public static string[] EXCLUDED_EXT = new[] { ".nordetia-jpeg" };
		public static string[] EXIFTOOL_TEMP_EXT = new[] { "_exiftool_tmp", ".exiftool-work" };
		public static string[] HEICEXT = new[] { ".heic" };
		/// <summary>
		/// HEIC and RAW files are listed here, so they are not rotated by the bitmap routines in
		/// this class.
		/// </summary>
		public static string[] UNSUPPORTED_FILETYPE_TO_ROTATE = HEICEXT.Concat(RAW.SupportedFileExtensions).ToArray();

		public static bool HeicIsSupported()
        {
			return true;
		}

		public static bool RawIsSupported()
        {
            return true;
        }

        /// <summary>
        /// Clamps a rectangle so that it does not start before or extend past the given image dimensions.
        /// </summary>
        public static Rectangle ClampToImageDimensions(this Rectangle rectangle, Size imageDimensions)
        {
	        var x = rectangle.X;
	        var y = rectangle.Y;
            var width = rectangle.Width;
            var height = rectangle.Height;

            // Only negative origins are moved to zero; the width and height are not reduced to
            // make up for the shift.
            if (x < 0) x = 0;
            if (y < 0) y = 0;
            // For example, x 150 and width 100 on a 200-wide image give width 50.
            if (x + width >= imageDimensions.Width) width = imageDimensions.Width - x;
            if (y + height >= imageDimensions.Height) height = imageDimensions.Height - y;

            return new Rectangle(x, y, width, height);
        }


        /// <summary>
        ///     Returns a given region within an image as a new bitmap.
        /// </summary>
        /// <param name="filePath">The absolute file path of the source image.</param>
        /// <param name="extractRect">The rectangle defining the size and location with the image of the region of
        /// image to return.
        /// </param>
        /// <returns>
        ///     The selected region from the source image. The dimensions and pixel format of the returned image are those of the selected
        ///     region, e.g. if the region is defined as having x, y, width, height of 0,0,100,100 and the source image is 200p X 200p at a bit depth of 24-bit then 
        ///     the resulting region image is returned as a 100p x 100p image of 24-bit depth.
        /// </returns>
        public static Bitmap ExtractImageRegion( string filePath, Rectangle extractRect )
        {
            // Image.FromFile keeps the file locked until the bitmap is disposed; the returned
            // region is a separate bitmap, so disposing the source here is fine.
            using ( Bitmap imgBmp = Image.FromFile( filePath ) as Bitmap )
            {
                return ExtractImageRegion( imgBmp, extractRect );
            }
        }



		/// <summary>
		///     Returns a rotated image region as a new in-memory bitmap.
		/// </summary>
		/// <param name="filePath">The absolute file path of the source image.</param>
		/// <param name="exifOrientation">The EXIF orientation of the source image.</param>
		/// <param name="extractRect">The rectangle defining the size and location with the image of the region of
		/// image to return.
		/// </param>
		/// <returns>
		///     A rotated image (in memory) representing the image region.
		/// </returns>
		public static Bitmap ExtractImageRegion(string filePath, ExifOrientation exifOrientation, Rectangle extractRect)
		{
			using (Bitmap imgBmp = Image.FromFile(filePath) as Bitmap)
			{
				// The region is cut in stored-pixel coordinates first and then rotated, so
				// extractRect must be given in the unrotated file's coordinates.
				Bitmap imageRegionUnrotated = ExtractImageRegion(imgBmp, extractRect);
				imageRegionUnrotated.RotateFlip(exifOrientation.RotateFlipType);
				return imageRegionUnrotated;
			}
		}


		/// <summary>
		/// Returns a new in-memory bitmap representing the specified region of the given bitmap. Parts of the
		/// region outside the source bitmap are filled with gray.
		/// </summary>
		public static Bitmap ExtractImageRegion( Bitmap src, Rectangle extractRect )
        {
            Bitmap regionBmp = null;
            // This fast path applies only when the rectangle lies entirely inside the source.
            if ( extractRect.X >= 0 && 
                 extractRect.Y >= 0 && 
                 extractRect.Right <= src.Width && 
                 extractRect.Bottom <= src.Height )
            {
                var pixelFormat = src.PixelFormat;
                // Clone is not asked to produce CMYK output, so the region is converted to 24-bit
                // RGB instead.
                if ( pixelFormat == (PixelFormat)0x200F ) // Format32bppCmyk (GDI+ PixelFormat32bppCMYK), unnamed in System.Drawing.Common 6.0
                {
                    pixelFormat = PixelFormat.Format24bppRgb;
                }
                regionBmp = src.Clone( extractRect, pixelFormat );
            }
            else
            {
                // The rectangle goes partly or wholly past the source, so a mid-grey canvas of the
                // full requested size is filled instead.
                regionBmp = new Bitmap(extractRect.Width, extractRect.Height, PixelFormat.Format24bppRgb);

                using ( var gr = Graphics.FromImage( regionBmp ) )
                {
                    gr.Clear( Color.FromArgb( 128, 128, 128 ) );

                    var clampedRect = ClampToImageDimensions( extractRect, new Size( src.Width, src.Height ) );

                    // A negative origin shifts the copied pixels inward; for example, X of -20
                    // places the source column 0 at destination x 20.
                    var destX = Math.Max( 0, -extractRect.X );
                    var destY = Math.Max( 0, -extractRect.Y );
                    // With a negative origin, the clamped width is not reduced, so the destination
                    // can extend past the canvas and the extra is clipped.
                    var destWidth = Math.Min( extractRect.Width, clampedRect.Width );
                    var destHeight = Math.Min( extractRect.Height, clampedRect.Height );

                    var destRect = new Rectangle( destX, destY, destWidth, destHeight );
                    gr.DrawImage( src, destRect, clampedRect, GraphicsUnit.Pixel );
                }
            }

            return regionBmp;
        }



        /// <summary>
        ///     Resize the image to the specified width and height.
        /// </summary>
        /// <param name="source">Image to resize</param>
        /// <param name="targetSize">Size of resized image</param>
        /// <param name="interpolationMode">Resizing method, <see cref="InterpolationMode"/> for details.</param>
        /// <param name="compositingQuality">Resizing quality, <see cref="CompositingQuality"/> for details.</param>
        /// <param name="smoothingMode">Resizing method, <see cref="SmoothingMode"/> for details.</param>
        /// <returns>A Resized bitmap from source provided.</returns>
        public static Bitmap ScaleBitmap( Bitmap source, Size targetSize, InterpolationMode interpolationMode = InterpolationMode.Default, CompositingQuality compositingQuality = CompositingQuality.Default, SmoothingMode smoothingMode = SmoothingMode.Default )
        {
            // This stretches the image to targetSize exactly, without keeping the aspect ratio.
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

		/// <summary>
		/// Fits the whole source inside targetSize and centres it, filling the rest with
		/// backgroundColor.
		/// </summary>
		public static Bitmap ScaleBitmapPreserveAspect(
			Bitmap source,
			Size targetSize,
			Color backgroundColor,
			InterpolationMode interpolationMode = InterpolationMode.Default,
			CompositingQuality compositingQuality = CompositingQuality.Default,
			SmoothingMode smoothingMode = SmoothingMode.Default)
		{
			var destination = new Bitmap(targetSize.Width, targetSize.Height);

			using (var graphics = Graphics.FromImage(destination))
			{
				graphics.InterpolationMode = interpolationMode;
				graphics.CompositingQuality = compositingQuality;
				graphics.SmoothingMode = smoothingMode;
				graphics.Clear(backgroundColor);

				// The smaller ratio makes the image fit; for example, 400x200 into 100x100 gives a
				// scale of 0.25, so the image is 100x50 at y 25.
				var scale = Math.Min(
					(double)targetSize.Width / source.Width,
					(double)targetSize.Height / source.Height);

				// Each side is at least 1 pixel, so a very thin source still draws something.
				var scaledWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
				var scaledHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
				var x = (targetSize.Width - scaledWidth) / 2;
				var y = (targetSize.Height - scaledHeight) / 2;
				var destinationRect = new Rectangle(x, y, scaledWidth, scaledHeight);

				graphics.DrawImage(
					source,
					destinationRect,
					0,
					0,
					source.Width,
					source.Height,
					GraphicsUnit.Pixel);
			}

			return destination;
		}

		/// <summary>
		/// Covers the whole of targetSize while keeping the aspect ratio; whatever goes past the
		/// edges is cropped evenly on both sides.
		/// </summary>
		public static Bitmap ScaleBitmapFill(
			Bitmap source,
			Size targetSize,
			InterpolationMode interpolationMode = InterpolationMode.Default,
			CompositingQuality compositingQuality = CompositingQuality.Default,
			SmoothingMode smoothingMode = SmoothingMode.Default)
		{
			var destination = new Bitmap(targetSize.Width, targetSize.Height);

			using (var graphics = Graphics.FromImage(destination))
			{
				graphics.InterpolationMode = interpolationMode;
				graphics.CompositingQuality = compositingQuality;
				graphics.SmoothingMode = smoothingMode;

				// The larger ratio makes the image cover the target; for example, 400x200 into
				// 100x100 gives a scale of 0.5, so the image is 200x100 at x -50.
				var scale = Math.Max(
					(double)targetSize.Width / source.Width,
					(double)targetSize.Height / source.Height);

				var scaledWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
				var scaledHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
				var x = (targetSize.Width - scaledWidth) / 2;
				var y = (targetSize.Height - scaledHeight) / 2;
				var destinationRect = new Rectangle(x, y, scaledWidth, scaledHeight);

				graphics.DrawImage(
					source,
					destinationRect,
					0,
					0,
					source.Width,
					source.Height,
					GraphicsUnit.Pixel);
			}

			return destination;
		}



		/// <summary>
		/// Encodes a bitmap as a JPEG image with the specified quality level where 0 is the lowest and 100 is the highest.
		/// </summary>
		/// <param name="bmp">Image to encode.</param>
		/// <param name="quality">A value from 0 to 100, representing the quality level to use.</param>
		public static Byte[] GetJpegBytes( Bitmap bmp, long quality )
		{
			ImageCodecInfo jpgInfo = GetEncoderInfo( "image/jpeg" );
			var qualityParam = System.Drawing.Imaging.Encoder.Quality;
			var encoderParams = new EncoderParameters( 1 );
			// The quality must be a long; the EncoderParameter overload it selects stores it as
			// the Quality value.
			EncoderParameter qualityParamValue = new EncoderParameter( qualityParam, quality );
			encoderParams.Param[0] = qualityParamValue;

			// The initial capacity is only a size hint; the stream grows to hold the whole encoded
			// JPEG.
			using ( MemoryStream ms = new MemoryStream( 4096 ) )
			{
				bmp.Save( ms, jpgInfo, encoderParams );

				return ms.ToArray();
			}
		}


        public static void SaveJpeg( Bitmap bmp, string fileName, long quality )
        {
            ImageCodecInfo jpgInfo = GetEncoderInfo( "image/jpeg" );
            var qualityParam = System.Drawing.Imaging.Encoder.Quality;
            var encoderParams = new EncoderParameters( 1 );
            EncoderParameter qualityParamValue = new EncoderParameter( qualityParam, quality );
            encoderParams.Param[0] = qualityParamValue;

            bmp.Save( fileName, jpgInfo, encoderParams );
        }

		/// <summary>
		/// Return the encoder for a given image format.
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo( string mimeType )
		{
			int j;
			ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();
			for ( j = 0; j < encoders.Length; ++j )
			{
				if ( encoders[j].MimeType == mimeType )
					return encoders[j];
			}
			return null;
		}

		public static IImagePixelDataExtractor GetImagePixelDataExtractor( ImageFileType imageFileType )
		{
			// Unsupported types throw an error here, before any extractor is chosen.
			if ( !imageFileType.IsSupportedFileType() )
				throw new InvalidOperationException( "Unsupported file type" );

			switch ( imageFileType )
			{
				case ImageFileType.Jpeg:
					return new JpegPixelDataExtractor();
				case ImageFileType.Png:
					return new PngPixelDataExtractor();
				// Every supported type other than JPEG and PNG is hashed from its raw file bytes.
				default:
					return new DefaultPixelDataExtractor();
			}
		}

		/// <summary>
		/// Reads the pixel bytes from the image and creates a has of those bytes.
		/// 
		/// Note: In the future, dependent upon image type, further processing may occur to ensure consistency.
		/// </summary>
		/// <returns></returns>
		public static byte[] CalculatePixelDataMD5Hash( string filePath, ImageFileType imageFileType )
		{
			if ( Logger.IsTraceEnabled )
			{
				Logger.Trace( $"CalculatePixelDataMD5Hash(path: '{filePath}'; type: {imageFileType}) Begin" );
			}

			using ( var stream = File.OpenRead( filePath ) )
			{
				var hashBytes = CalculatePixelDataMD5Hash( stream, imageFileType );

				if ( Logger.IsTraceEnabled )
				{							
					Logger.Trace( "Hash => '" + hashBytes.FormatAsHexString() + "'" );
					Logger.Trace("CalculatePixelDataMD5Hash() End");
				}

				return hashBytes;
			}
		}

		/// <summary>
		/// Reads the pixel bytes from the image and creates a has of those bytes.
		/// 
		/// Note: In the future, dependent upon image type, further processing may occur to ensure consistency.
		/// </summary>
		/// <returns></returns>
		public static byte[] CalculatePixelDataMD5Hash( Stream imageStream, ImageFileType imageFileType )
		{
			if ( Logger.IsTraceEnabled )
			{
				Logger.Trace( $"CalculatePixelDataMD5Hash( [stream], {imageFileType} ) Begin" );
			}

			try
			{
				var pixelDataExtractor = GetImagePixelDataExtractor( imageFileType );
				var imagePixelData = pixelDataExtractor.GetPixelBytes( imageStream );

				// A null pixel buffer, from an empty stream or a JPEG with no fragments, gives a
				// null hash instead of an exception.
				return imagePixelData?.ComputeMD5Hash();
			}
			finally
			{
				if ( Logger.IsTraceEnabled )
				{							
					Logger.Trace("CalculatePixelDataMD5Hash() Completed");
				}
			}
		}
	}
}
