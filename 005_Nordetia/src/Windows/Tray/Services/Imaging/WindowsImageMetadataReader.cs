/*
 * Reads image metadata for the file at base.FilePath through WPF's BitmapFrame and BitmapMetadata,
 * combining EXIF/IFD values, embedded XMP and an optional XMP sidecar file. ReadImageAttributes
 * does a light read of size, pixel dimensions, orientation and dates. LoadAllMetadata decodes the
 * image once, reads IFD and embedded XMP from that frame, then lets a sidecar replace the embedded
 * XMP and merges the two sources field by field. Most provider reads go through GetWithRetries,
 * which turns any exception into a default value, so one unreadable tag leaves a single field
 * empty instead of failing the whole read.
 */
using System;
using System.Windows.Media.Imaging;
using NLog;
using System.Windows.Media;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Nordetia.Core;
using ImageMetadata = Nordetia.Core.Models.ImageMetadata;
using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Models;
using Nordetia.Windows.Tray.Services.Imaging.Metadata;

namespace Nordetia.Windows.Tray.Services.Imaging;

public class WindowsImageMetadataReader : ImageMetadataReaderBase
{
	/// <summary>
	/// Used only for trace output of the date values in ReadImageAttributes.
	/// </summary>
	private static readonly ILogger _logger;

	public WindowsImageMetadataReader(IImageFileUtilities imageFileUtilities) : base(imageFileUtilities, nameof(WindowsImageMetadataReader))
	{
	}

	/// <summary>
	/// Ignores embedded colour profiles. BitmapCacheOption.None keeps the frame tied to fs, so
	/// callers read every value they need before the stream's using block ends.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private BitmapFrame GetBitmapFrameFromFileStream(FileStream fs)
	{
		return BitmapFrame.Create(fs, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
	}

	/// <summary>
	/// Throws InvalidOperationException for unsupported types. EXIF date failures are swallowed,
	/// and sidecar dates are applied after the image stream is closed.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override ImageAttributes ReadImageAttributes()
	{
		ImageAttributes result = default(ImageAttributes);
		result.FileType = ImageFileUtilities.GetImageFileType(base.FilePath);
		// Both the configured ImageFileType and the type ImageFileUtilities reports for the path
		// must be supported, or the method throws.
		if (!base.ImageFileType.IsSupportedFileType() || result.FileType == ImageFileType.Unsupported)
		{
			throw new InvalidOperationException(base.ImageFileType.FileTypeAsExtension() + " is not supported for the attribute detail");
		}
		using (FileStream fs = File.OpenRead(base.FilePath))
		{
			result.FileSize = fs.Length;
			// Rewinds explicitly so decoding starts at the first byte after Length was read.
			fs.Seek(0L, SeekOrigin.Begin);
			BitmapFrame source = GetBitmapFrameFromFileStream(fs);
			result.Width = source.PixelWidth;
			result.Height = source.PixelHeight;
			BitmapMetadata b = source.Metadata as BitmapMetadata;
			ExifProvider exif = new ExifProvider(b, result.FileType, base.ImageFileUtilities, base.FilePath);
			IptcProvider iPTC = new IptcProvider(b, result.FileType);
			// Orientation is read whatever the ReadExif support. A failed read leaves the default
			// value.
			result.Orientation = GetWithRetries(b, (BitmapMetadata bmd) => exif.GetOrientation());
			if (base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadExif))
			{
				// The catch also covers the trace calls, so an exception anywhere here leaves
				// DateTaken at its default. With an EXIF date of null, the IPTC creation date is
				// used.
				try
				{
					if (_logger.IsTraceEnabled)
					{
						_logger.Trace($"Exif DateTimeTaken: {exif.DateTimeTaken}");
						_logger.Trace($"IPTC DateTimeCreated: {iPTC.DateTimeCreated}");
					}
					result.DateTaken = GetWithRetries(b, (BitmapMetadata bmd) => exif.DateTimeTaken ?? iPTC.DateTimeCreated);
					if (_logger.IsTraceEnabled)
					{
						_logger.Trace($"result.DateTaken: {result.DateTaken}");
					}
				}
				catch
				{
				}
			}
		}
		// Embedded XMP is read through a separate reader on the file path, not through the decoded
		// frame.
		if (base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadEmbeddedXmp))
		{
			using NordetiaXmpReader nordetiaXmpReader = new NordetiaXmpReader(base.FilePath, XmpReaderSource.Embedded);
			DateTime? dateTime = nordetiaXmpReader.ReadMetadataDate();
			// A Utc value is converted to local time. Local and Unspecified values pass through
			// unchanged.
			result.MetadataDate = ((dateTime.HasValue && dateTime.Value.Kind == DateTimeKind.Utc) ? new DateTime?(dateTime.Value.ToLocalTime()) : dateTime);
		}
		if (base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadSidecarXmp))
		{
			string sidecarPath = IOUtilities.BuildXmpSidecarFilePath(base.FilePath);
			if (File.Exists(sidecarPath))
			{
				ImageXmpMetadata imageXmpMetadata = LoadSidecarXmpMetadata(sidecarPath);
				// The sidecar metadata date overwrites the embedded one even when it is null.
				// DateTaken keeps the EXIF value and falls back to the sidecar one.
				result.MetadataDate = imageXmpMetadata.MetadataDate;
				result.DateTaken = Coalesce(result.DateTaken, imageXmpMetadata.DateTaken);
			}
		}
		return result;
	}

	/// <summary>
	/// Returns null when ReadExif is not supported for the type, so callers must handle a null
	/// result.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override ImageIfdMetadata LoadIfdMetadata()
	{
		if (!base.ImageFileType.IsSupportedFileType())
		{
			throw new InvalidOperationException(base.ImageFileType.FileTypeAsExtension() + " is not supported for IFD");
		}
		if (base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadExif))
		{
			using FileStream fs = File.OpenRead(base.FilePath);
			BitmapFrame bmd = GetBitmapFrameFromFileStream(fs);
			if (base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadExif))
			{
				return ReadIfdMetadata(bmd);
			}
		}
		return null;
	}

	/// <summary>
	/// Unsupported types throw. Otherwise each source is read only when its feature is supported.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override ImageMetadata LoadAllMetadata()
	{
		if (!base.ImageFileType.IsSupportedFileType())
		{
			throw new InvalidOperationException(base.ImageFileType.FileTypeAsExtension() + " is not supported for a comprehensive metadata read");
		}
		// Starting from empty objects lets the merge below dereference both, even when a source
		// was skipped.
		ImageIfdMetadata imageIfdMetadata = new ImageIfdMetadata();
		ImageXmpMetadata imageXmpMetadata = new ImageXmpMetadata();
		if (base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadExif) || base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadEmbeddedXmp))
		{
			using (FileStream fs = File.OpenRead(base.FilePath))
			{
				BitmapFrame bmd = GetBitmapFrameFromFileStream(fs);
				if (base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadExif))
				{
					imageIfdMetadata = ReadIfdMetadata(bmd);
				}
				if (base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadEmbeddedXmp))
				{
					imageXmpMetadata = ReadXmpMetadata(bmd);
				}
			}
		}
		// The sidecar replaces the embedded XMP object wholesale. Fields the sidecar loader does
		// not set (Rating, GpsPosition, MicrosoftRegionInfo, DateModified) keep the defaults of a
		// new ImageXmpMetadata.
		if (base.ImageFileType.IsFeatureMetadataSupported(MetadataFeatures.ReadSidecarXmp))
		{
			string sidecarPath = IOUtilities.BuildXmpSidecarFilePath(base.FilePath);
			if (File.Exists(sidecarPath))
			{
				imageXmpMetadata = LoadSidecarXmpMetadata(sidecarPath);
			}
		}
		// Dates prefer the IFD value and fall back to XMP. Title and Description prefer XMP and
		// fall back to IFD.
		ImageMetadata imageMetadata = new ImageMetadata
		{
			Rating = imageXmpMetadata.Rating,
			CreationSoftware = imageIfdMetadata.CreationSoftware,
			DateModified = Coalesce(imageIfdMetadata.DateModified, imageXmpMetadata.DateModified),
			DateTaken = Coalesce(imageIfdMetadata.DateTaken, imageXmpMetadata.DateTaken),
			Title = Coalesce(imageXmpMetadata.Title, imageIfdMetadata.Title),
			Description = Coalesce(imageXmpMetadata.Description, imageIfdMetadata.Description)
		};
		// An IFD position is used only when it is a valid coordinate. Otherwise the XMP position
		// is taken, which may be null.
		imageMetadata.GpsPosition = ((imageIfdMetadata.GpsPosition != null && imageIfdMetadata.GpsPosition.IsValidCoordinate) ? imageIfdMetadata.GpsPosition : imageXmpMetadata.GpsPosition);
		imageMetadata.MicrosoftRegionInfo = imageXmpMetadata.MicrosoftRegionInfo;
		imageMetadata.MwgRegions = imageXmpMetadata.MwgRegions;
		// IFD tags come first, then XMP tags not already present. For example, IFD ["a","b"] and
		// XMP ["b","c"] give ["a","b","c"].
		TagList xmpOrExifTags = new TagList(imageIfdMetadata.Tags?.ToArray());
		imageXmpMetadata.Tags?.ForEach(delegate(string s)
		{
			if (!xmpOrExifTags.Contains(s))
			{
				xmpOrExifTags.Add(s);
			}
		});
		imageMetadata.Tags = xmpOrExifTags;
		imageMetadata.CreatorTool = imageXmpMetadata.CreatorTool;
		// Never null: takes the first non-empty address, else an empty Address.
		imageMetadata.AddressOfLocationShown = ConsolidateAddress(imageXmpMetadata.AddressOfLocationShown, imageIfdMetadata.AddressOfLocationShown);
		imageMetadata.MetadataDate = imageXmpMetadata.MetadataDate;
		return imageMetadata;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private ImageIfdMetadata ReadIfdMetadata(BitmapFrame bmd)
	{
		BitmapMetadata bitmapMetadata = bmd.Metadata as BitmapMetadata;
		ExifProvider exif = new ExifProvider(bitmapMetadata, base.ImageFileType);
		GpsProvider gps = new GpsProvider(bitmapMetadata, base.ImageFileType);
		IptcProvider iptc = new IptcProvider(bitmapMetadata, base.ImageFileType);
		// Each field is read in its own GetWithRetries call so one failure does not lose the
		// others. DateModified wraps a non-nullable value, so a failed read yields a non-null
		// DateTime.MinValue rather than null, and Coalesce then keeps it over the XMP date.
		return new ImageIfdMetadata
		{
			CreationSoftware = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => bmd.ApplicationName),
			DateModified = new DateTime?(GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => exif.DateTimeModified)),
			DateTaken = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => exif.DateTimeTaken ?? iptc.DateTimeCreated),
			Title = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => exif.GetTitle()),
			Description = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => iptc.Caption ?? exif.GetSubject()),
			GpsPosition = GetWithRetries(bitmapMetadata, delegate
			{
				// Invalid coordinates become null so the merge in LoadAllMetadata can fall back to
				// XMP.
				if (gps.GpsPositionOfLocationCreated != null && gps.GpsPositionOfLocationCreated.IsValidCoordinate)
				{
					return gps.GpsPositionOfLocationCreated;
				}
				return null;
			}),
			Tags = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => bmd.Keywords.ToList()),
			AddressOfLocationShown = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => iptc.AddressOfLocationShown)
		};
	}

	/// <summary>
	/// Rating prefers the xap value over the Microsoft one. CreatorTool prefers the reader's value
	/// over the TIFF Software tag.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private ImageXmpMetadata ReadXmpMetadata(BitmapFrame bmd)
	{
		BitmapMetadata bitmapMetadata = bmd.Metadata as BitmapMetadata;
		XmpCoreProvider core = new XmpCoreProvider(bitmapMetadata, base.ImageFileType);
		XmpExifProvider exif = new XmpExifProvider(bitmapMetadata, base.ImageFileType);
		XmpMicrosoftProvider microsoft = new XmpMicrosoftProvider(bitmapMetadata, base.ImageFileType);
		new XmpRightsProvider(bitmapMetadata, base.ImageFileType);
		XmpTiffProvider tiff = new XmpTiffProvider(bitmapMetadata, base.ImageFileType);
		XmpXapProvider xap = new XmpXapProvider(bitmapMetadata, base.ImageFileType);
		ImageXmpMetadata imageXmpMetadata = new ImageXmpMetadata
		{
			Rating = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => Coalesce(xap.Rating, microsoft.Rating)),
			DateModified = new DateTime?(GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => core.DateTimeModified)),
			Title = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => core.Title),
			Description = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => core.Description),
			GpsPosition = GetWithRetries(bitmapMetadata, delegate
			{
				if (exif.GpsPositionOfLocationCreated != null && exif.GpsPositionOfLocationCreated.IsValidCoordinate)
				{
					return exif.GpsPositionOfLocationCreated;
				}
				return null;
			}),
			MicrosoftRegionInfo = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => microsoft.RegionInfo)
		};
		using NordetiaXmpReader nordetiaXmpReader = new NordetiaXmpReader(base.FilePath, XmpReaderSource.Embedded);
		// These two reads are not wrapped, so any exception from them propagates to the caller.
		imageXmpMetadata.MwgRegions = nordetiaXmpReader.ReadMwgRegions();
		imageXmpMetadata.Tags = nordetiaXmpReader.ReadSubjects();
		imageXmpMetadata.CreatorTool = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => nordetiaXmpReader.ReadCreatorTool() ?? tiff.Software);
		imageXmpMetadata.AddressOfLocationShown = GetWithRetries(bitmapMetadata, (BitmapMetadata bmd) => nordetiaXmpReader.ReadIptcExtAddressShown());
		DateTime? dateTime = nordetiaXmpReader.ReadMetadataDate();
		// Same Utc-to-local conversion as in ReadImageAttributes.
		imageXmpMetadata.MetadataDate = ((dateTime.HasValue && dateTime.Value.Kind == DateTimeKind.Utc) ? new DateTime?(dateTime.Value.ToLocalTime()) : dateTime);
		return imageXmpMetadata;
	}

	/// <summary>
	/// Reads only from the sidecar file. Nothing here is wrapped, so reader exceptions propagate,
	/// and fields not read stay at their defaults.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public ImageXmpMetadata LoadSidecarXmpMetadata(string sidecarFilePath)
	{
		ImageXmpMetadata result = new ImageXmpMetadata();
		using (NordetiaXmpReader nordetiaXmpReader = new NordetiaXmpReader(sidecarFilePath, XmpReaderSource.Sidecar))
		{
			result.MwgRegions = nordetiaXmpReader.ReadMwgRegions();
			result.Tags = nordetiaXmpReader.ReadSubjects();
			result.Description = nordetiaXmpReader.ReadDescription();
			result.Title = nordetiaXmpReader.ReadTitle();
			result.CreatorTool = nordetiaXmpReader.ReadCreatorTool();
			result.DateTaken = nordetiaXmpReader.ReadDateTaken();
			result.AddressOfLocationShown = nordetiaXmpReader.ReadIptcExtAddressShown();
			DateTime? dateTime = nordetiaXmpReader.ReadMetadataDate();
			result.MetadataDate = ((dateTime.HasValue && dateTime.Value.Kind == DateTimeKind.Utc) ? new DateTime?(dateTime.Value.ToLocalTime()) : dateTime);
		}
		return result;
	}

	/// <summary>
	/// Calls action once with bmd. On any exception it returns default(T): null for reference and
	/// nullable types, DateTime.MinValue for DateTime, 0 for numbers.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private T GetWithRetries<T>(BitmapMetadata bmd, Func<BitmapMetadata, T> action)
	{
		try
		{
			return action(bmd);
		}
		catch
		{
		}
		return default(T);
	}

	/// <summary>
	/// Returns the first argument that is not null, else default. Non-nullable value types are
	/// never null, so first is always returned for them. For example, Coalesce(null, "x") gives
	/// "x".
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private T Coalesce<T>(T first, T second)
	{
		if ((object)first != null)
		{
			return first;
		}
		if ((object)second != null)
		{
			return second;
		}
		return default(T);
	}

	/// <summary>
	/// a wins over b. An Address that is null or Empty is skipped, and a new empty Address is
	/// returned when both are skipped.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private Address ConsolidateAddress(Address a, Address b)
	{
		if (a != null && !a.Empty)
		{
			return a;
		}
		if (b != null && !b.Empty)
		{
			return b;
		}
		return new Address();
	}

	/// <summary>
	/// Creates the shared logger named after this class.
	/// </summary>
	static WindowsImageMetadataReader()
	{
		_logger = LogManager.GetCurrentClassLogger();
	}
}
