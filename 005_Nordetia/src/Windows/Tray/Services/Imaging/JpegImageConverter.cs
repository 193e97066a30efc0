using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Nordetia.Core.Services.Imaging;

namespace Nordetia.Windows.Tray.Services.Imaging
{
    /// <summary>
    /// Converts any image that Wpf can read into a Jpeg format.  Usefull for getting thumbnails of RAW images.
    /// </summary>
    public class JpegImageConverter : IJpegImageConverter
    {
		#region IJpegImageConverter Implementations
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool ConvertToJpegImage(string imageFilePath, string outFilePath, int jpegQuality)
		{
			BitmapImage bitmapImage;
			try
			{
				// Decoding depends on the codecs installed. Any failure is rethrown as
				// BadImageFormatException without the inner exception.
				bitmapImage = new BitmapImage(new Uri(imageFilePath));
			}
			catch
			{
				throw new BadImageFormatException("Image could not be decoded: " + imageFilePath + ". Try to install the corresponding codec.");
			}
			// JpegBitmapEncoder accepts quality levels from 1 to 100.
			JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = jpegQuality };
			encoder.Frames.Add(BitmapFrame.Create(bitmapImage));

			// FileMode.Create overwrites an existing output file.
			using (var fileStream = new System.IO.FileStream(outFilePath, System.IO.FileMode.Create))
			{
				encoder.Save(fileStream);
			}

			return File.Exists(outFilePath);
		}

		/// <summary>
		/// A proxy is stale when it is missing or older than its source image.
		/// </summary>
		public bool IsProxyConversionStale(string imageFilePath, string proxyFilePath)
		{
			if (!File.Exists(proxyFilePath))
			{
				return true;
			}
			// Equal times count as fresh. A missing source reports the minimum file time, so its
			// proxy is never stale.
			return File.GetLastWriteTimeUtc(imageFilePath) > File.GetLastWriteTimeUtc(proxyFilePath);
		}
		#endregion IJpegImageConverter Implementations
	}
}
