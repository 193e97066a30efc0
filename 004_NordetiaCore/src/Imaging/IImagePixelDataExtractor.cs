using System.IO;

namespace Nordetia.Core.Imaging
{
    /// <summary>
    /// Defines an interface for extracting pixel data from an image.
    /// </summary>
    public interface IImagePixelDataExtractor
    {
        /// <summary>
        /// Gets the pixel bytes for a given image byte array. This
        /// assumes corrected pixel array (based on orientation), and
        /// will not correct an inverted array.
        /// </summary>
        /// <param name="imageBytes">The image byte array.</param>
        /// <returns>Byte array containing pixel data</returns>
        byte[] GetPixelBytes(byte[] imageBytes);

        /// <summary>
        /// Gets the pixel bytes for a given image stream. This
        /// assumes corrected pixel array (based on orientation), and
        /// will not correct an inverted array.
        /// </summary>
        /// <param name="stream">The image stream.</param>
        /// <returns>Byte array containing pixel data</returns>
        byte[] GetPixelBytes(Stream stream);
    }
}
