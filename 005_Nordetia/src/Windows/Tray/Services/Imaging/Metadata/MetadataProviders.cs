using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Imaging;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Models;

namespace Nordetia.Windows.Tray.Services.Imaging.Metadata
{
	/// <summary>
	/// The readers WindowsImageMetadataReader uses: each reads one metadata block (EXIF, GPS,
	/// IPTC or an XMP schema) of a WPF BitmapMetadata through metadata queries. A value that is
	/// absent, of another type or unreadable comes back as null (or the type's default).
	/// </summary>
	public abstract class MetadataProviderBase
	{
		protected MetadataProviderBase(BitmapMetadata metadata, ImageFileType imageFileType)
		{
			Metadata = metadata;
			ImageFileType = imageFileType;
		}

		protected BitmapMetadata Metadata { get; private set; }

		protected ImageFileType ImageFileType { get; private set; }

		/// <summary>
		/// Where the EXIF IFD sits: inside APP1 for JPEG, at the top for TIFF; null for other types.
		/// </summary>
		protected string IfdRoot
		{
			get
			{
				switch (ImageFileType)
				{
					case ImageFileType.Jpeg:
						return "/app1/ifd";
					case ImageFileType.Tiff:
						return "/ifd";
					default:
						return null;
				}
			}
		}

		/// <summary>
		/// Where the XMP block sits: "/xmp" for JPEG, "/ifd/xmp" for TIFF, "/xmp" for PNG (iTXt);
		/// null for other types.
		/// </summary>
		protected string XmpRoot
		{
			get
			{
				switch (ImageFileType)
				{
					case ImageFileType.Jpeg:
					case ImageFileType.Png:
						return "/xmp";
					case ImageFileType.Tiff:
						return "/ifd/xmp";
					default:
						return null;
				}
			}
		}

		protected object QueryObject(string query)
		{
			if (Metadata == null || string.IsNullOrEmpty(query))
			{
				return null;
			}
			try
			{
				return Metadata.ContainsQuery(query) ? Metadata.GetQuery(query) : null;
			}
			catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is NotSupportedException || ex is System.Runtime.InteropServices.COMException)
			{
				return null;
			}
		}

		protected T Query<T>(string query)
		{
			object value = QueryObject(query);
			return value is T typed ? typed : default(T);
		}

		/// <summary>
		/// A text value; XMP language alternatives (rdf:Alt) give their first item.
		/// </summary>
		protected string QueryString(string query)
		{
			object value = QueryObject(query);
			if (value is string text)
			{
				return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
			}
			if (value is BitmapMetadata alternatives)
			{
				return QueryString(query + "/{ulong=0}");
			}
			return null;
		}

		/// <summary>
		/// An EXIF rational list (each ulong holds numerator low, denominator high) as degrees,
		/// minutes and seconds summed to decimal degrees.
		/// </summary>
		protected static double? RationalsToDegrees(ulong[] rationals)
		{
			if (rationals == null || rationals.Length == 0)
			{
				return null;
			}
			double result = 0;
			double scale = 1;
			for (int i = 0; i < rationals.Length && i < 3; i++)
			{
				uint numerator = (uint)(rationals[i] & 0xFFFFFFFF);
				uint denominator = (uint)(rationals[i] >> 32);
				if (denominator == 0)
				{
					return null;
				}
				result += numerator / (double)denominator / scale;
				scale *= 60;
			}
			return result;
		}

		protected static DateTime? ParseExifDate(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			DateTime date = new ExifDateTime(text.Trim()).ToDateTime();
			return date == DateTime.MinValue ? (DateTime?)null : date;
		}

		protected static DateTime? ParseXmpDate(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime date))
			{
				return date;
			}
			return ParseExifDate(text);
		}

		protected static Rating ParseRating(string text)
		{
			if (!string.IsNullOrEmpty(text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
			{
				return new Rating(value);
			}
			return null;
		}

		/// <summary>
		/// An XMP GPS coordinate "DDD,MM,SSk" or "DDD,MM.mmk" (k = N, S, E or W).
		/// </summary>
		protected static double? ParseXmpCoordinate(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			text = text.Trim();
			char hemisphere = char.ToUpperInvariant(text[text.Length - 1]);
			bool hasHemisphere = "NSEW".IndexOf(hemisphere) >= 0;
			string[] parts = (hasHemisphere ? text.Substring(0, text.Length - 1) : text).Split(',');
			double value = 0;
			double scale = 1;
			foreach (string part in parts.Take(3))
			{
				if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
				{
					return null;
				}
				value += number / scale;
				scale *= 60;
			}
			return hemisphere == 'S' || hemisphere == 'W' ? -value : value;
		}
	}

	public class ExifProvider : MetadataProviderBase
	{
		private readonly IImageFileUtilities imageFileUtilities;
		private readonly string filePath;

		public ExifProvider(BitmapMetadata metadata, ImageFileType imageFileType) : base(metadata, imageFileType)
		{
		}

		/// <summary>
		/// With the file utilities and path, the orientation is read only where the file utilities
		/// say the file's EXIF orientation can be trusted.
		/// </summary>
		public ExifProvider(BitmapMetadata metadata, ImageFileType imageFileType, IImageFileUtilities imageFileUtilities, string filePath) : base(metadata, imageFileType)
		{
			this.imageFileUtilities = imageFileUtilities;
			this.filePath = filePath;
		}

		public MetadataEnums.Orientations GetOrientation()
		{
			if (imageFileUtilities != null && !string.IsNullOrEmpty(filePath) && !imageFileUtilities.CanReadOrientationFromExif(filePath, ImageFileType))
			{
				return MetadataEnums.Orientations.Unknown;
			}
			ushort orientation = IfdRoot == null ? (ushort)0 : Query<ushort>(IfdRoot + "/{ushort=274}");
			if (orientation >= 1 && orientation <= 8)
			{
				return (MetadataEnums.Orientations)orientation;
			}
			return MetadataEnums.Orientations.Unknown;
		}

		/// <summary>
		/// DateTimeOriginal, else DateTimeDigitized.
		/// </summary>
		public DateTime? DateTimeTaken
		{
			get
			{
				return ParseExifDate(QueryString(IfdRoot + "/exif/{ushort=36867}"))
					?? ParseExifDate(QueryString(IfdRoot + "/exif/{ushort=36868}"));
			}
		}

		/// <summary>
		/// The IFD DateTime (last change); DateTime.MinValue when absent.
		/// </summary>
		public DateTime DateTimeModified
		{
			get { return ParseExifDate(QueryString(IfdRoot + "/{ushort=306}")) ?? DateTime.MinValue; }
		}

		/// <summary>
		/// The image title (ImageDescription, else the Windows XPTitle).
		/// </summary>
		public string GetTitle()
		{
			return QueryString(IfdRoot + "/{ushort=270}") ?? DecodeXpText(Query<byte[]>(IfdRoot + "/{ushort=40091}"));
		}

		/// <summary>
		/// The Windows XPSubject.
		/// </summary>
		public string GetSubject()
		{
			return DecodeXpText(Query<byte[]>(IfdRoot + "/{ushort=40095}"));
		}

		private static string DecodeXpText(byte[] bytes)
		{
			if (bytes == null || bytes.Length == 0)
			{
				return null;
			}
			string text = System.Text.Encoding.Unicode.GetString(bytes).TrimEnd('\0');
			return string.IsNullOrWhiteSpace(text) ? null : text;
		}
	}

	public class GpsProvider : MetadataProviderBase
	{
		public GpsProvider(BitmapMetadata metadata, ImageFileType imageFileType) : base(metadata, imageFileType)
		{
		}

		/// <summary>
		/// Latitude and longitude (and altitude when present) from the GPS IFD; null without both.
		/// </summary>
		public GpsPosition GpsPositionOfLocationCreated
		{
			get
			{
				if (IfdRoot == null)
				{
					return null;
				}
				string gps = IfdRoot + "/gps/";
				double? latitude = RationalsToDegrees(Query<ulong[]>(gps + "{ushort=2}"));
				double? longitude = RationalsToDegrees(Query<ulong[]>(gps + "{ushort=4}"));
				if (latitude == null || longitude == null)
				{
					return null;
				}
				if (string.Equals(QueryString(gps + "{ushort=1}"), "S", StringComparison.OrdinalIgnoreCase))
				{
					latitude = -latitude;
				}
				if (string.Equals(QueryString(gps + "{ushort=3}"), "W", StringComparison.OrdinalIgnoreCase))
				{
					longitude = -longitude;
				}
				ulong altitudeRational = Query<ulong>(gps + "{ushort=6}");
				uint altitudeDenominator = (uint)(altitudeRational >> 32);
				if (altitudeDenominator != 0)
				{
					double altitude = (uint)(altitudeRational & 0xFFFFFFFF) / (double)altitudeDenominator;
					if (Query<byte>(gps + "{ushort=5}") == 1)
					{
						altitude = -altitude;
					}
					return new GpsPosition(latitude.Value, longitude.Value, altitude);
				}
				return new GpsPosition(latitude.Value, longitude.Value);
			}
		}
	}

	public class IptcProvider : MetadataProviderBase
	{
		public IptcProvider(BitmapMetadata metadata, ImageFileType imageFileType) : base(metadata, imageFileType)
		{
		}

		private string IptcRoot
		{
			get
			{
				switch (ImageFileType)
				{
					case ImageFileType.Jpeg:
						return "/app13/irb/8bimiptc/iptc/";
					case ImageFileType.Tiff:
						return "/ifd/iptc/";
					default:
						return null;
				}
			}
		}

		/// <summary>
		/// Date Created (and Time Created when present).
		/// </summary>
		public DateTime? DateTimeCreated
		{
			get
			{
				if (IptcRoot == null)
				{
					return null;
				}
				string date = QueryString(IptcRoot + "Date Created");
				if (string.IsNullOrEmpty(date) || !DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime created))
				{
					return null;
				}
				string time = QueryString(IptcRoot + "Time Created");
				if (!string.IsNullOrEmpty(time) && time.Length >= 6
					&& int.TryParse(time.Substring(0, 2), out int hours)
					&& int.TryParse(time.Substring(2, 2), out int minutes)
					&& int.TryParse(time.Substring(4, 2), out int seconds)
					&& hours < 24 && minutes < 60 && seconds < 60)
				{
					created = created.Add(new TimeSpan(hours, minutes, seconds));
				}
				return created;
			}
		}

		public string Caption
		{
			get { return IptcRoot == null ? null : QueryString(IptcRoot + "Caption"); }
		}

		/// <summary>
		/// Sub-location, city, province and country of the shown location; null when all are absent.
		/// </summary>
		public Address AddressOfLocationShown
		{
			get
			{
				if (IptcRoot == null)
				{
					return null;
				}
				var address = new Address
				{
					AddressLine = QueryString(IptcRoot + "Sub-location"),
					City = QueryString(IptcRoot + "City"),
					Region = QueryString(IptcRoot + "Province/State"),
					Country = QueryString(IptcRoot + "Country/Primary Location Name")
				};
				return address.Empty ? null : address;
			}
		}
	}

	/// <summary>
	/// Dublin Core and XMP basic values.
	/// </summary>
	public class XmpCoreProvider : MetadataProviderBase
	{
		public XmpCoreProvider(BitmapMetadata metadata, ImageFileType imageFileType) : base(metadata, imageFileType)
		{
		}

		/// <summary>
		/// xmp:ModifyDate; DateTime.MinValue when absent.
		/// </summary>
		public DateTime DateTimeModified
		{
			get { return XmpRoot == null ? DateTime.MinValue : ParseXmpDate(QueryString(XmpRoot + "/xmp:ModifyDate")) ?? DateTime.MinValue; }
		}

		public string Title
		{
			get { return XmpRoot == null ? null : QueryString(XmpRoot + "/dc:title"); }
		}

		public string Description
		{
			get { return XmpRoot == null ? null : QueryString(XmpRoot + "/dc:description"); }
		}
	}

	/// <summary>
	/// The XMP EXIF schema.
	/// </summary>
	public class XmpExifProvider : MetadataProviderBase
	{
		public XmpExifProvider(BitmapMetadata metadata, ImageFileType imageFileType) : base(metadata, imageFileType)
		{
		}

		/// <summary>
		/// exif:GPSLatitude and exif:GPSLongitude; null without both.
		/// </summary>
		public GpsPosition GpsPositionOfLocationCreated
		{
			get
			{
				if (XmpRoot == null)
				{
					return null;
				}
				double? latitude = ParseXmpCoordinate(QueryString(XmpRoot + "/exif:GPSLatitude"));
				double? longitude = ParseXmpCoordinate(QueryString(XmpRoot + "/exif:GPSLongitude"));
				if (latitude == null || longitude == null)
				{
					return null;
				}
				return new GpsPosition(latitude.Value, longitude.Value);
			}
		}
	}

	/// <summary>
	/// The Microsoft Photo schemas: rating and people regions.
	/// </summary>
	public class XmpMicrosoftProvider : MetadataProviderBase
	{
		private const string MicrosoftPhotoSchema = "{wstr=http://ns.microsoft.com/photo/1.0/}";
		private const string RegionInfoSchema = "{wstr=http://ns.microsoft.com/photo/1.2/}";
		private const string RegionSchema = "{wstr=http://ns.microsoft.com/photo/1.2/t/RegionInfo#}";
		private const string RegionItemSchema = "{wstr=http://ns.microsoft.com/photo/1.2/t/Region#}";

		public XmpMicrosoftProvider(BitmapMetadata metadata, ImageFileType imageFileType) : base(metadata, imageFileType)
		{
		}

		/// <summary>
		/// MicrosoftPhoto:Rating (a percentage).
		/// </summary>
		public Rating Rating
		{
			get { return XmpRoot == null ? null : ParseRating(QueryString(XmpRoot + "/" + MicrosoftPhotoSchema + ":Rating")); }
		}

		/// <summary>
		/// The regions of MP:RegionInfo; the rectangle is "left, top, width, height" as fractions
		/// of the image. Null when the image has none.
		/// </summary>
		public MicrosoftImageRegionInfo RegionInfo
		{
			get
			{
				if (XmpRoot == null)
				{
					return null;
				}
				string regions = XmpRoot + "/" + RegionInfoSchema + ":RegionInfo/" + RegionSchema + ":Regions";
				if (QueryObject(regions) == null)
				{
					return null;
				}
				var info = new MicrosoftImageRegionInfo();
				for (int i = 0; QueryObject(regions + "/{ulong=" + i + "}") != null; i++)
				{
					string item = regions + "/{ulong=" + i + "}/" + RegionItemSchema;
					var region = new MicrosoftImageRegion
					{
						PersonDisplayName = QueryString(item + ":PersonDisplayName")
					};
					string[] rectangle = (QueryString(item + ":Rectangle") ?? string.Empty).Split(',');
					if (rectangle.Length == 4
						&& double.TryParse(rectangle[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double left)
						&& double.TryParse(rectangle[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double top)
						&& double.TryParse(rectangle[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
						&& double.TryParse(rectangle[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
					{
						region.Left = left;
						region.Top = top;
						region.Width = width;
						region.Height = height;
					}
					info.Regions.Add(region);
				}
				return info;
			}
		}
	}

	/// <summary>
	/// The XMP rights schema (the reader builds it but reads nothing from it yet).
	/// </summary>
	public class XmpRightsProvider : MetadataProviderBase
	{
		public XmpRightsProvider(BitmapMetadata metadata, ImageFileType imageFileType) : base(metadata, imageFileType)
		{
		}
	}

	/// <summary>
	/// The XMP TIFF schema.
	/// </summary>
	public class XmpTiffProvider : MetadataProviderBase
	{
		public XmpTiffProvider(BitmapMetadata metadata, ImageFileType imageFileType) : base(metadata, imageFileType)
		{
		}

		/// <summary>
		/// tiff:Software, else the IFD Software tag.
		/// </summary>
		public string Software
		{
			get
			{
				string software = XmpRoot == null ? null : QueryString(XmpRoot + "/tiff:Software");
				return software ?? (IfdRoot == null ? null : QueryString(IfdRoot + "/{ushort=305}"));
			}
		}
	}

	/// <summary>
	/// The XMP basic schema (xmp:, formerly xap:).
	/// </summary>
	public class XmpXapProvider : MetadataProviderBase
	{
		public XmpXapProvider(BitmapMetadata metadata, ImageFileType imageFileType) : base(metadata, imageFileType)
		{
		}

		/// <summary>
		/// xmp:Rating (0 to 5).
		/// </summary>
		public Rating Rating
		{
			get { return XmpRoot == null ? null : ParseRating(QueryString(XmpRoot + "/xmp:Rating")); }
		}
	}

	/// <summary>
	/// File type names as extensions, for messages.
	/// </summary>
	public static class ImageFileTypeExtensions
	{
		public static string FileTypeAsExtension(this ImageFileType imageFileType)
		{
			switch (imageFileType)
			{
				case ImageFileType.Jpeg:
					return ".jpg";
				case ImageFileType.Png:
					return ".png";
				case ImageFileType.Tiff:
					return ".tif";
				case ImageFileType.Heic:
					return ".heic";
				case ImageFileType.BMP:
					return ".bmp";
				case ImageFileType.Tga:
					return ".tga";
				case ImageFileType.Gif:
					return ".gif";
				case ImageFileType.Webp:
					return ".webp";
				default:
					return "." + imageFileType.ToString().ToLowerInvariant();
			}
		}
	}
}
