/*
 * Passes image bytes through unchanged as pixel data, and reads a stream whole into a buffer sized
 * from its Length.
 */
using System;
using System.IO;
using Exception = System.Exception;

namespace Nordetia.Core.Imaging
{
    public class DefaultPixelDataExtractor : IImagePixelDataExtractor
    {

        public byte[] GetPixelBytes( byte[] imageBytes )
        {
            return imageBytes;
        }

        public byte[] GetPixelBytes( Stream stream )
        {
            // An empty stream gives null, not an empty array.
            if ( stream.Length == 0 )
                return null;

            var bytes = new byte[stream.Length];
            var bytesRead = 0;

            while ( bytesRead < bytes.Length )
            {
                var read = stream.Read( bytes, bytesRead, bytes.Length - bytesRead );
                // A zero read means the stream ended early, and the remaining buffer bytes stay
                // zero.
                if ( read == 0 )
                {
                    break;
                }

                bytesRead += read;
            }

            return bytes;
        }
    }
}
