/*
 * Records where each GPS field sits in an image's metadata and which raw type it is stored as.
 * GpsQueries holds one shared, read-only MetdataQuery per EXIF GPS tag, and each one pairs a query
 * path with a raw type B and a target type F. Query exposes the path, and BitmapMetadataType
 * exposes the raw type.
 */
using System;
using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Windows.Tray.Services.Imaging.Metadata
{
	/// <summary>
	/// The fields are built once and shared by all callers. Query has a public setter, so changing
	/// the path on one field changes it for every caller.
	/// </summary>
	public static class GpsQueries
	{
		/// <summary>
		/// Each path points into the GPS sub-IFD of the JPEG APP1 block. The hex suffix is the EXIF
		/// GPS tag number, which is 0x0000 here.
		/// </summary>
		public static readonly MetdataQuery<byte[], string> VersionID = new MetdataQuery<byte[], string>("/app1/ifd/gps/subifd:0x0000");
		public static readonly MetdataQuery<string, string> LatitudeRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0001");
		/// <summary>
		/// The raw value is read as an array of unsigned 64-bit values and targets GpsCoordinate.
		/// The matching reference letter is a separate query, LatitudeRef, at tag 0x0001.
		/// </summary>
		public static readonly MetdataQuery<ulong[], GpsCoordinate> Latitude = new MetdataQuery<ulong[], GpsCoordinate>("/app1/ifd/gps/subifd:0x0002");
		public static readonly MetdataQuery<string, string> LongitudeRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0003");
		public static readonly MetdataQuery<ulong[], GpsCoordinate> Longitude = new MetdataQuery<ulong[], GpsCoordinate>("/app1/ifd/gps/subifd:0x0004");
		public static readonly MetdataQuery<string, string> AltitudeRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0005");
		/// <summary>
		/// Single numeric tags such as Altitude are read as one ulong and target double.
		/// </summary>
		public static readonly MetdataQuery<ulong, double> Altitude = new MetdataQuery<ulong, double>("/app1/ifd/gps/subifd:0x0006");
		public static readonly MetdataQuery<ulong[], DateTime> TimeStamp = new MetdataQuery<ulong[], DateTime>("/app1/ifd/gps/subifd:0x0007");
		public static readonly MetdataQuery<string, string> Satellites = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0008");
		public static readonly MetdataQuery<string, string> Status = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0009");
		/// <summary>
		/// The raw int targets the GpsPosition.Dimensions enum.
		/// </summary>
		public static readonly MetdataQuery<int, GpsPosition.Dimensions> MeasureMode = new MetdataQuery<int, GpsPosition.Dimensions>("/app1/ifd/gps/subifd:0x000A");
		public static readonly MetdataQuery<string, string> DOP = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x000B");
		public static readonly MetdataQuery<string, string> SpeedRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x000C");
		public static readonly MetdataQuery<ulong, double> Speed = new MetdataQuery<ulong, double>("/app1/ifd/gps/subifd:0x000D");
		public static readonly MetdataQuery<string, string> TrackRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x000E");
		public static readonly MetdataQuery<short, double> Track = new MetdataQuery<short, double>("/app1/ifd/gps/subifd:0x000F");
		public static readonly MetdataQuery<string, string> ImgDirectionRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0010");
		public static readonly MetdataQuery<short, double> ImgDirection = new MetdataQuery<short, double>("/app1/ifd/gps/subifd:0x0011");
		public static readonly MetdataQuery<string, string> MapDatum = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0012");
		public static readonly MetdataQuery<string, string> DestLatitudeRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0013");
		public static readonly MetdataQuery<ulong[], GpsCoordinate> DestLatitude = new MetdataQuery<ulong[], GpsCoordinate>("/app1/ifd/gps/subifd:0x0014");
		public static readonly MetdataQuery<string, string> DestLongitudeRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0015");
		public static readonly MetdataQuery<ulong[], GpsCoordinate> DestLongitude = new MetdataQuery<ulong[], GpsCoordinate>("/app1/ifd/gps/subifd:0x0016");
		public static readonly MetdataQuery<string, string> DestBearingRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0017");
		public static readonly MetdataQuery<short, double> DestBearing = new MetdataQuery<short, double>("/app1/ifd/gps/subifd:0x0018");
		public static readonly MetdataQuery<string, string> DestDistanceRef = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x0019");
		public static readonly MetdataQuery<long, double> DestDistance = new MetdataQuery<long, double>("/app1/ifd/gps/subifd:0x001A");
		public static readonly MetdataQuery<string, string> ProcessingMethod = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x001B");
		public static readonly MetdataQuery<string, string> AreaInformation = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x001C");
		public static readonly MetdataQuery<string, string> DateStamp = new MetdataQuery<string, string>("/app1/ifd/gps/subifd:0x001D");
		/// <summary>
		/// This is the last tag listed. The fields cover tags 0x0000 through 0x001E with no gaps,
		/// 31 in all.
		/// </summary>
		public static readonly MetdataQuery<short, int> Differential = new MetdataQuery<short, int>("/app1/ifd/gps/subifd:0x001E");
	}

	/// <summary>
	/// B is the raw type as stored in the metadata, and F is the type it is meant to become. The
	/// instance itself stores only the query path.
	/// </summary>
	public class MetdataQuery<B, F>
	{
		/// <summary>
		/// Stores the path as given, with no checks.
		/// </summary>
		public MetdataQuery(string query)
		{
			Query = query;
		}

		/// <summary>
		/// Joins a schema prefix and a path with exactly one colon between them. For example,
		/// "exif::" with ":0x0001" gives "exif:0x0001", and so do "exif" and "0x0001". Colons are
		/// trimmed only at the ends being joined.
		/// </summary>
		public MetdataQuery(string schema, string query)
		{
			Query = schema.TrimEnd(':') + ':' + query.TrimStart(':');
		}

		private string query;
		/// <summary>
		/// Nothing is validated when the path is set, so null or empty values are kept as they are.
		/// </summary>
		public string Query
		{
			get { return query; }
			set { query = value; }
		}

		/// <summary>
		/// Returns typeof(B), so the raw type can be checked at runtime through a Type object.
		/// </summary>
		public Type BitmapMetadataType
		{
			get { return typeof(B); }
		}
	}
}
