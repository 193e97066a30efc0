using System;
using System.Collections.Generic;
using System.IO;

namespace Nordetia.Core.Imaging
{
	/// <summary>
	/// Pulls the largest marker-delimited block out of a JPEG, so that duplicate detection ignores
	/// application segments such as Exif.
	/// </summary>
	public class JpegPixelDataExtractor : IImagePixelDataExtractor
	{
		public byte[] GetPixelBytes(Stream stream)
		{
			// An empty stream returns null before the buffer is allocated, which keeps a
			// zero-length array away from CreateJpegFragments.
			if ( stream.Length == 0 )
				return null;

			var bytes = new byte[stream.Length];
			// ReadExactly throws if the stream ends before the reported Length has been read.
			stream.ReadExactly( bytes );
			return GetPixelBytes( bytes );
		}

		public byte[] GetPixelBytes(byte[] imageBytes)
		{
			// Anything after the end-of-image marker is cut off first, so data appended to a file
			// does not change the hash.
			var jpegData = TruncateAtJpegEoi( imageBytes );
			if ( jpegData == null || jpegData.Length == 0 )
				return null;
			var fragments = CreateJpegFragments( jpegData );
			// fragments is never null here; this check only guards against an empty list.
			if ( fragments == null || fragments.Count <= 0 )
				return null;

			// Choose the largest fragment as the primary image payload.
			// For normal JPEGs, this is the full image. For ICC_PROFILE-split
			// JPEGs (e.g., HP printer scans), this is the reassembled image
			// data with ICC metadata filtered out.
			var bestIndex = 0;
			var bestLength = 0;
			for ( var i = 0; i < fragments.Count; i++ )
			{
				if ( fragments[i].Length > bestLength )
				{
					bestLength = fragments[i].Length;
					bestIndex = i;
				}
			}
			return fragments[bestIndex];
		}

		/// <summary>
		/// Walks the marker segments to find where the image ends, and returns the input unchanged
		/// when it cannot tell.
		/// </summary>
		private static byte[] TruncateAtJpegEoi( byte[] jpegData )
		{
			// Data under 4 bytes, or without the start-of-image marker, is returned as it is.
			if ( jpegData == null || jpegData.Length < 4 )
				return jpegData;
			if ( jpegData[0] != 0xFF || jpegData[1] != 0xD8 )
				return jpegData;

			var off = 2;
			while ( off + 1 < jpegData.Length )
			{
				if ( jpegData[off] != 0xFF )
				{
					off++;
					continue;
				}

				// A run of 0xFF bytes is fill padding before a marker, so only the last 0xFF of
				// the run counts.
				while ( off + 1 < jpegData.Length && jpegData[off] == 0xFF && jpegData[off + 1] == 0xFF )
					off++;

				if ( off + 1 >= jpegData.Length )
					break;

				var markerType = jpegData[off + 1];
				if ( markerType == 0x00 )
				{
					off += 2;
					continue;
				}

				// The RST0 to RST7 restart markers carry no length field, so only their two bytes
				// are skipped.
				if ( markerType >= 0xD0 && markerType <= 0xD7 )
				{
					off += 2;
					continue;
				}

				if ( markerType == 0xD9 )
					return TruncateToLength( jpegData, off + 2 );

				// After the start-of-scan header comes entropy-coded data, which has no length, so
				// it is scanned byte by byte for the end marker.
				if ( markerType == 0xDA )
				{
					if ( off + 3 >= jpegData.Length )
						return jpegData;

					var segmentLength = ( jpegData[off + 2] << 8 ) | jpegData[off + 3];
					var entropyStart = off + 2 + segmentLength;
					while ( entropyStart + 1 < jpegData.Length )
					{
						if ( jpegData[entropyStart] != 0xFF )
						{
							entropyStart++;
							continue;
						}

						var next = jpegData[entropyStart + 1];
						// Inside the scan, FF 00 is an escaped data byte and FF D0 to D7 are
						// restart markers; neither one ends the scan.
						if ( next == 0x00 || ( next >= 0xD0 && next <= 0xD7 ) )
						{
							entropyStart += 2;
							continue;
						}
						if ( next == 0xFF )
						{
							entropyStart++;
							continue;
						}
						if ( next == 0xD9 )
							return TruncateToLength( jpegData, entropyStart + 2 );

						// Any other marker after the scan data means the walk gives up and the
						// whole file is kept.
						return jpegData;
					}

					return jpegData;
				}

				if ( off + 3 >= jpegData.Length )
					break;

				var markerLength = ( jpegData[off + 2] << 8 ) | jpegData[off + 3];
				// A length under 2 cannot be valid, so only the marker itself is skipped, to avoid
				// getting stuck.
				if ( markerLength < 2 )
				{
					off += 2;
					continue;
				}

				// The length field counts its own two bytes but not the marker, which is why 2 is
				// added.
				off += 2 + markerLength;
			}

			return jpegData;
		}

		private static byte[] TruncateToLength( byte[] jpegData, int length )
		{
			// A cut point at or past the end leaves the array unchanged, without making a copy.
			if ( length >= jpegData.Length )
				return jpegData;

			var truncated = new byte[length];
			Array.Copy( jpegData, 0, truncated, 0, length );
			return truncated;
		}

		/// <summary>
		/// Splits a JPEG byte array into fragments at markers where <see cref="IsJpegTargetMarker"/>
		/// returns true. Must be called only with an array of three or more bytes of length.
		/// </summary>
		/// <param name="jpegData">The source data array from which fragments will be created.
		///  Must have a length of three or more bytes.
		/// </param>
		/// <returns>A list with byte arrays that represent <paramref name="jpegData"/> split at  certain markers.</returns>
		unsafe private List<byte[]> CreateJpegFragments (byte[] jpegData)
		{
			var fragments = new List<byte[]>();
			// jpegData[0] throws an IndexOutOfRangeException when the array is empty.
			fixed ( byte* rootPtr = &jpegData[0] )
			{
				// Check if jpeg data is marker free
				if ( *rootPtr != 0xff )
				{
					fragments.Add( jpegData );
					return fragments;
				}

				var remainingLength = jpegData.Length;
				var lengths = new List<int>();
				// lengths holds the size of each fragment in order; the fragments are later copied
				// out one after another, so the sizes must add up to jpegData.Length.
				lengths.Add( 0 );
				// Walk through the data
				var bytePtr = rootPtr;
				var lastWas0xff = false;
				for ( ; remainingLength > 0; remainingLength--, bytePtr++ )
				{
					// fragment
					var current = lengths.Count - 1;
					// Check if we have reached a jpeg marker
					//      target marker follows directly 0xff to form 0xffTT
					//      target markers: see IsJpegTargetMarker method.
					if ( lastWas0xff && IsJpegTargetMarker( *bytePtr ) )
					{
						// Subtract 0xff that indicated jpeg marker
						lengths[current]--;

						// Finish current fragment and setup new one
						// Note that the new jpeg marker starts 2 bytes before our pointer.
						if ( lengths[current] == 0 )
						{
							// First byte of data is jpegmarker => just skip
							lengths[current] += 2;
						}
						else if ( lengths.Count < 2 || lengths[current] > jpegData.Length / 2 )
						{
							// This is the start of the first fragment => initialize second one
							lengths.Add( 2 );
						}
						else if ( lengths[lengths.Count - 2] > jpegData.Length / 2 )
						{
							// Instead of adding a new fragment, restart last added one
							lengths[current] += 2;
						}
						else
						{
							// assume that the previous fragment was incomplete
							lengths[lengths.Count - 2] += lengths[current];
							// The new fragment starts at 2 to count the marker bytes FF and TT.
							lengths[current] = 2;
						}

						// This marker will be included in next fragment
						lastWas0xff = false;
					}
					else
					{
						// Count the bytes in fragment
						lengths[current]++;

						// remember if the current byte was 0xff
						lastWas0xff = *bytePtr == 0xff;
					}
				}

				// Finish the last fragment
				var start = 0;
				foreach ( var count in lengths )
				{
					// Each copy begins where the previous one ended; if any count were wrong,
					// Array.Copy would go past the source and throw.
					var fragment = new byte[count];
					Array.Copy( jpegData, start, fragment, 0, count );
					fragments.Add( fragment );
					start += count;
				}
			} // fixed

			return fragments;
		}

		/// <summary>
		/// Return true for the following markers:
		/// FFC0 (baseline DCT), FFC1 (extended sequential DCT),
		/// FFC2 (progressive DCT), FFC3 (lossless), FFC9 (extended sequential, arithmetic),
		/// FFCA (progressive, arithmetic), FFCB (lossless, arithmetic),
		/// FFE0 to FFEF (application data, e.g. Exif), FFFE (comment)
		/// </summary>
		private bool IsJpegTargetMarker( byte b )
		{
			// The mask has no effect on a byte; the cases are the SOF frame markers, APP0 to
			// APP15, and COM.
			switch ( b & 0xFF )
			{
				case 0xC0: case 0xC1: case 0xC2: case 0xC3:
				case 0xC9: case 0xCA: case 0xCB:
				case 0xE0: case 0xE1: case 0xE2: case 0xE3: case 0xE4: case 0xE5:
				case 0xE6: case 0xE7: case 0xE8: case 0xE9: case 0xEA: case 0xEB:
				case 0xEC: case 0xED: case 0xEE: case 0xEF:
				case 0xFE:
					return true;
				default:
					return false;
			}
		}
	}
}
