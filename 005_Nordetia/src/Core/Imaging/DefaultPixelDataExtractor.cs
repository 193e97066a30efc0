/*
 * Supplies image bytes unchanged: an array is returned as given, and a stream is rewound and read
 * in full into a new array, or null when the stream is empty.
 */
using System.IO;

namespace Nordetia.Core.Imaging
{
    public class DefaultPixelDataExtractor : IImagePixelDataExtractor
    {
        public byte[] GetPixelBytes(byte[] imageBytes)
        {
            return imageBytes;
        }

        public byte[] GetPixelBytes(Stream stream)
        {
            if (stream.Length == 0)
            {
                return null;
            }

            byte[] image = new byte[stream.Length];

            stream.Position = 0;
            int offset = 0;
            int read;
            // Read may return fewer bytes than requested, so the loop keeps reading until the
            // array is full or Read returns 0.
            while (offset < image.Length && (read = stream.Read(image, offset, image.Length - offset)) > 0)
            {
                offset += read;
            }

            return image;
        }
    }
}
