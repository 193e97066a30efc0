/*
 * Entity for one image's content and metadata. It holds dimensions, a pixel hash, date and
 * precision, processing and metadata-write state, GPS, address and descriptive text, and its
 * status. Files on disk, faces, suggestions and keyword links hang off it as collections, each
 * created empty in the constructor. SetImageDate is the one piece of logic. It either replaces the
 * date outright or swaps in a new calendar day while keeping the existing time of day.
 */
using System;
using Nordetia.Repository.Enums;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nordetia.Repository.Models
{
	public class NordetiaImage
	{
		public long Id { get; set; }
		public string Name { get; set; }
		public ImageFileType Type { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public long FileSize { get; set; }
		/// <summary>
		/// No hashing logic lives here; the value is assigned elsewhere.
		/// </summary>
		public string PixelHash { get; set; }
		public int ExifOrientation { get; set; }
		public DateTime? ImageDate { get; set; } //[Optional]
		public DatePrecision? ImageDatePrecision { get; set; } //[Optional]
		public bool HasDateDiscrepancy { get; set; }
		public DateTime? AlternateImageDate { get; set; } //[Optional]
		public int Version { get; set; }
		public int Processed { get; set; }
		public DateTime? ProcessedDate { get; set; } //[Optional]
		public int MetadataVersion { get; set; }
		public int MetadataProcessed { get; set; }
		public MetadataSections DirtyMetadataSections { get; set; }
		public bool MetadataWriteFailed { get; set; }
		public int MetadataWriteFailureCount { get; set; }
		public DateTime? MetadataWriteFailedOn { get; set; } //[Optional]
		public string MetadataWriteFailureCategory { get; set; } //[Optional]
		public string MetadataWriteFailureMessage { get; set; } //[Optional]
		public MetadataSections MetadataWriteFailedSections { get; set; }
		public DateTime? MetadataWriteFailureSourceLastWriteTimeUtc { get; set; } //[Optional]
		public bool MetadataSidecarFallback { get; set; }
		public DateTime? ImageMetadataDate { get; set; } //[Optional]

		/// <summary>
		/// The property name differs from the column, so the database column stays
		/// GpsLatLocationCreated.
		/// </summary>
		[Column("GpsLatLocationCreated")]
		public double? GpsLatLocation { get; set; } //[Optional]

		/// <summary>
		/// Maps to column GpsLonLocationCreated, mirroring the latitude mapping.
		/// </summary>
		[Column("GpsLonLocationCreated")]
		public double? GpsLonLocation { get; set; } //[Optional]

		public string AddressCountry { get; set; } //[Optional]
		public string AddressRegion { get; set; } //[Optional]
		public string AddressCity { get; set; } //[Optional]
		public string AddressLine { get; set; } //[Optional]
		public string LocationTitle { get; set; } //[Optional]
		public string Description { get; set; } //[Optional]
		public string Title { get; set; } //[Optional]
		public string Author { get; set; } //[Optional]
		public string Copyright { get; set; } //[Optional]
		public NordetiaImageStatus Status { get; set; }
		public DateTime CreatedOn { get; set; }

		public ICollection<ImageFile> ImageFiles { get; set; }
		public ICollection<Face> Faces { get; set; }
		public ICollection<Suggestion> Suggestions { get; set; }
		public ICollection<NordetiaImageKeyword> NordetiaImageKeywords { get; set; }

		public NordetiaImage()
		{
			Faces = new HashSet<Face>();
			Suggestions = new HashSet<Suggestion>();
			ImageFiles = new HashSet<ImageFile>();
			NordetiaImageKeywords = new HashSet<NordetiaImageKeyword>();
		}

		/// <summary>
		/// With updateImageTimes false, only the calendar date comes from newDateTime: a null
		/// clears the date, an existing date keeps its time of day, and no existing date gives
		/// midnight. With updateImageTimes true, the value is copied unchanged, time and all.
		/// ImageDatePrecision is never touched.
		/// </summary>
		public void SetImageDate(DateTime? newDateTime, bool updateImageTimes)
		{
			if (updateImageTimes == false)
			{
				if (newDateTime == null)
				{
					ImageDate = null;
				}
				else if (ImageDate != null)
				{
					var d = newDateTime.Value;
					var t = ImageDate.Value;

					// Example: ImageDate 2019-01-01 14:30:05.250 and a new value of 2021-05-03
					// 09:00 give 2021-05-03 14:30:05.250. The rebuilt value has
					// DateTimeKind.Unspecified.
					ImageDate = new DateTime(d.Year, d.Month, d.Day, t.Hour, t.Minute, t.Second, t.Millisecond);
				}
				else
				{
					var d = newDateTime.Value;
					// Example: new value 2021-05-03 18:45 with no prior date gives 2021-05-03
					// 00:00:00.000.
					ImageDate = new DateTime(d.Year, d.Month, d.Day, 0, 0, 0, 0);
				}
			}
			else
			{
				ImageDate = newDateTime;
			}
		}

	}
}
