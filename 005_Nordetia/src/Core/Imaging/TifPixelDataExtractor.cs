using System.IO;

namespace Nordetia.Core.Imaging
{
    public class TifPixelDataExtractor : IImagePixelDataExtractor
    {
        /// <summary>
        /// Returns the input array itself; callers that modify the result modify the caller's
        /// buffer.
        /// </summary>
        public byte[] GetPixelBytes(byte[] imageBytes)
        {
            return imageBytes;
        }

        public byte[] GetPixelBytes(Stream stream)
        {
            // Needs a seekable stream with a known Length; it is read from its start until the
            // buffer is full.
            var bytes = new byte[stream.Length];
            stream.Position = 0;
            stream.ReadExactly(bytes);
            return bytes;
        }
    }
}
