/*
 * Pulls the image data out of a PNG by walking its chunk list and joining every IDAT payload in
 * file order, without decompressing it. The byte-array overload wraps the bytes in a MemoryStream
 * and hands off to the stream overload, which does all the parsing. Each chunk is read as a 4-byte
 * length, a 4-byte type, the data and a 4-byte CRC; only IDAT data is kept, and IEND stops the
 * walk. A null result means an empty stream, a short read, an impossible length, or no IDAT chunk
 * before IEND.
 */
using System.Text;

namespace Nordetia.Core.Imaging
{
    public class PngPixelDataExtractor : IImagePixelDataExtractor
    {
        public byte[] GetPixelBytes(byte[] imageBytes)
        {
            using (MemoryStream ms = new MemoryStream(imageBytes))
            {
                return GetPixelBytes(ms);
            }
        }

        /// <summary>
        /// The stream must support Length and Seek, since both are used to bound and skip chunks.
        /// </summary>
        public byte[] GetPixelBytes(Stream stream)
        {
            if (stream.Length == 0)
                return null;

            byte[] fourBytes = new byte[4];
            byte[] chunkTypeBytes = new byte[4];
            byte[] imageDataChunk = null;
            byte[] imageDataStream = null;

            // Skips the 8-byte PNG signature without checking it.
            stream.Seek(8, SeekOrigin.Begin);

            // Loop through the PNG file
            bool reachedEndOfImage = false;
            do
            {
                // Get the length of the chunk
                if (stream.Read(fourBytes, 0, fourBytes.Length) != fourBytes.Length)
                    return null;

                int chunkLength = BitConverter.ToInt32(fourBytes, 0);

                // PNG chunk lengths are big-endian, so on little-endian hosts the bytes are
                // reversed before the length is used.
                if (BitConverter.IsLittleEndian)
                    chunkLength = Extensions.SwapEndianness(chunkLength);

                // Get the type of the chunk
                if (stream.Read(chunkTypeBytes, 0, chunkTypeBytes.Length) != chunkTypeBytes.Length)
                    return null;

                // The chunk data cannot extend past the end of the stream
                if (chunkLength < 0 || chunkLength > stream.Length - stream.Position)
                    return null;

                string chunkType = Encoding.ASCII.GetString(chunkTypeBytes);

                switch(chunkType)
                {
                    case "IDAT":
                        {
                            // Get the existing image data
                            imageDataChunk = new byte[chunkLength];

                            if (stream.Read(imageDataChunk, 0, imageDataChunk.Length) != imageDataChunk.Length)
                                return null;

                            // Add the image chunk to the image data stream
                            if (imageDataStream == null)
                                imageDataStream = imageDataChunk;
                            else
                            {
                                // Each further IDAT grows the buffer by copying: a 100-byte buffer
                                // plus a 50-byte chunk gives a 150-byte array with the old bytes
                                // first.
                                byte[] newArray = new byte[imageDataStream.Length + imageDataChunk.Length];

                                Array.Copy(imageDataStream, newArray, imageDataStream.Length);
                                Array.Copy(imageDataChunk, 0, newArray, imageDataStream.Length, imageDataChunk.Length);

                                imageDataStream = newArray;
                            }

                            // Throw away the CRC
                            stream.Seek(4, SeekOrigin.Current);

                            break;
                        }
                    case "IEND":
                        {
                            // Reached the end of the PNG image
                            reachedEndOfImage = true;
                            break;
                        }
                    // Skips the data plus its 4-byte CRC, for example 17 bytes for a 13-byte IHDR.
                    default:
                        {
                            // This chunk does not require processing
                            stream.Seek(chunkLength + 4, SeekOrigin.Current);
                            break;
                        }
                }

            } while (!reachedEndOfImage);

            return imageDataStream;
        }
    }
}
