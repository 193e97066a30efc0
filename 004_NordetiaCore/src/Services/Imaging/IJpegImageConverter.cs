namespace Nordetia.Core.Services.Imaging
{
    /// <summary>
    /// JPEG image conversion operations
    /// </summary>
    public interface IJpegImageConverter
    {
        /// <summary>
        /// Convert an image to a JPEG with specified compression quality
        /// </summary>
        bool ConvertToJpegImage(string imageFilePath, string outFilePath, int jpegQuality);

        /// <summary>
        /// True when the proxy JPEG at <paramref name="proxyFilePath"/> is out of date
        /// with respect to the source image at <paramref name="imageFilePath"/>.
        /// </summary>
        bool IsProxyConversionStale(string imageFilePath, string proxyFilePath);
    }
}
