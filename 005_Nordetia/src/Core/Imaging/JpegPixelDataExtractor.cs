/*
 * Picks out one byte run of a JPEG file to stand for its pixel data, for hashing by ImageUtils.
 * The stream overload reads the whole stream into memory, the byte overload splits the bytes at
 * selected 0xFF marker pairs through splitBytes, and the largest resulting segment is returned as
 * it is, not decoded. splitBytes merges small neighbouring segments around a length of half the
 * file, so the answer depends on both the marker positions and the file size.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Nordetia.Utils;

namespace Nordetia.Core.Imaging
{
    public class JpegPixelDataExtractor : IImagePixelDataExtractor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Byte[] GetPixelBytes( Stream stream )
        {
            // An empty stream yields null, which the hashing code passes on as a null hash.
            if ( stream.Length == 0 )
            {
                return null;
            }

            var fileBytes = new Byte[stream.Length];
            // The stream must support Length; it is read from its start until the array is full.
            stream.Position = 0;
            stream.ReadExactly( fileBytes );
            return GetPixelBytes( fileBytes );
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Byte[] GetPixelBytes( Byte[] imageBytes )
        {
            // An empty array gives null, as the stream path does; indexing bytes[0] below would
            // throw on it.
            if ( imageBytes == null || imageBytes.Length == 0 )
            {
                return null;
            }
            var segmentList = splitBytes( imageBytes );
            if ( segmentList == null || !(segmentList.Count>0) )
            {
                return null;
            }

            Int32 maxSegmentSize = 0;
            Int32 maxSegmentIndex = 0;

            // Find the longest segment, assuming it will the raw pixel data
            for ( Int32 i=0;i <segmentList.Count; i++ )
            {
                // Strict comparison keeps the first of equally long segments.
                if ( segmentList[i].Length > maxSegmentSize )
                {
                    maxSegmentSize = segmentList[i].Length;
                    maxSegmentIndex = i;
                }
            }

            // The result is a raw slice of the input bytes, so two files share a pixel hash
            // exactly when their chosen slices are equal.
            return segmentList[maxSegmentIndex];
        }


        /// <summary>
        /// Splits a JPEG file into a list of byte arrays.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private unsafe List<Byte[]> splitBytes( Byte[] bytes )
        {
            List<Byte[]> result = new List<Byte[]>();
            fixed ( Byte* buf = &bytes[0] )
            {
                // A file whose first byte is not 0xFF is not split: the whole array becomes the
                // one segment and is returned as the largest.
                if ( *buf != 0xff ) // Just return the original bytes.
                {
                    result.Add( bytes );
                }
                else
                {
                    // Every byte is visited once; lengths holds the size of each segment so far,
                    // the last entry being the one that grows, and ff records whether the previous
                    // byte was 0xFF.
                    Int32 i = bytes.Length;

                    var lengths = new List<Int32>();
                    lengths.Add( 0 );

                    Byte* pos = buf;
                    Boolean ff = false;
                    while ( i > 0 )
                    {
                        var index = lengths.Count - 1;

                        // The 0xFF before this marker byte was already counted into the current
                        // segment, so it is taken back out; the 0xFF and marker byte then count
                        // together as 2 bytes.
                        if ( ff && isSOI( *pos ) )
                        {
                            lengths[index]--;

                            // Only the first segment can drop to zero here, when the file opens
                            // with 0xFF followed by a listed marker; that pair stays in the first
                            // segment.
                            if ( lengths[index] == 0 )
                            {
                                lengths[index] += 2;
                            }
                            else
                            {
                                // Small segments are merged: if the earlier one is still at most
                                // half the file, the current one is folded into it and a fresh
                                // 2-byte segment starts; otherwise the marker extends the current
                                // one. Example: in a 100-byte file, segments of 20 and 10 become
                                // 30 and 2.
                                if ( lengths.Count >= 2 && lengths[index] <= bytes.Length / 2 )
                                {

                                    if ( lengths[lengths.Count - 2] > bytes.Length / 2 )
                                    {
                                        lengths[index] += 2;
                                    }
                                    else
                                    {
                                        lengths[lengths.Count - 2] += lengths[index];
                                        lengths[index] = 2;
                                    }
                                }
                                else
                                {
                                    lengths.Add( 2 );
                                }
                            }

                            ff = false;
                        }
                        else
                        {
                            lengths[index] += 1;
                            ff = *pos == 0xff;
                        }

                        i--;
                        pos++;
                    }

                    // Every byte is counted exactly once in lengths, so the lengths sum to
                    // bytes.Length and the copies below tile the input in order without running
                    // past its end.
                    var offset = 0;
                    foreach ( var length in lengths )
                    {
                        var tmp = new Byte[length];

                        Array.Copy( bytes, offset, tmp, 0, length );
                        result.Add( tmp );

                        offset += length;
                    }
                }

                return result;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Boolean isSOI( Byte b )
        {
            // Only the listed codes after 0xFF start or merge a segment; any other byte after
            // 0xFF, including 0x00, is counted as ordinary data.
            switch ( b & 0xff )
            {
                case 0xC0:
                case 0xC1:
                case 0xC2:
                case 0xC3:
                case 0xC9:
                case 0xCA:
                case 0xCB:
                case 0xE0:
                case 0xE1:
                case 0xE2:
                case 0xE3:
                case 0xE4:
                case 0xE5:
                case 0xE6:
                case 0xE7:
                case 0xE8:
                case 0xE9:
                case 0xEA:
                case 0xEB:
                case 0xEC:
                case 0xED:
                case 0xEE:
                case 0xEF:
                case 0xFE:
                    return true;

                default:
                    return false;
            }
        }
    }
}
