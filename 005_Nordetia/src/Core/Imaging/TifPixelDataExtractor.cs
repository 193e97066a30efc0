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
            // Needs a seekable stream with a known Length; a single Read may return fewer bytes
            // than requested.
            var bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
