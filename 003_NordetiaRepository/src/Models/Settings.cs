/*
 * Persisted application settings. They cover startup behavior, face detection and thumbnail sizes,
 * which metadata parts to export, CPU throttling and logging. They also hold face quality
 * thresholds, sort preferences, the last manual face size and photo-viewer window placement,
 * language and sidecar naming. Many export flags are nullable bools, so unset can be told apart
 * from false.
 */
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
	public class Settings
	{
		public long Id { get; set; }
		public bool RunNordetiaOnSystemStartup { get; set; }
		public int FaceLocateSetting { get; set; }
		public int FaceThumbnailWidthSetting { get; set; }
		public int MinFaceWidthSetting { get; set; }
		public bool ExportImageMetadata { get; set; }
		public bool? ExportKeywords { get; set; }
		public bool ExportNamesAsKeywords { get; set; }
		public bool? ExportMicrosoftFaceRegions { get; set; }
		public bool? ExportMWGFaceRegions { get; set; }
		public bool? ExportIPTCFaceRegions { get; set; }
		public bool? ExportGeoCoordinates { get; set; }
		public bool? ExportDateTimeTaken { get; set; }
		public bool? ExportTitle { get; set; }
		public bool? ExportDescription { get; set; }
		public bool? ExportAuthor { get; set; }
		public bool? ExportCopyright { get; set; }
		public bool? NonDestructiveMetadataMode { get; set; }
		/// <summary>
		/// Holds the separator text. Converting it through ExifKeywordDelimiter's string conversion
		/// maps "," to Comma and null or any other text to Semicolon.
		/// </summary>
		public string ExifKeywordDelimiter { get; set; }
		public int CpuThrottlingFactor { get; set; }
		public int? LoggingLevel { get; set; }
		public float MinimumSuggestionFaceQualityScore { get; set; }
		public float MinimumSubmitFaceQualityScore { get; set; }
		public int FaceTemplateVersion { get; set; }
		public int PeopleDetailsSortPreference { get; set; }
		/// <summary>
		/// Face and photo sort preferences start at 1, while PeopleDetailsSortPreference starts at
		/// 0.
		/// </summary>
		public int FaceDetailsSortPreference { get; set; } = 1;
		public int PhotoDetailsSortPreference { get; set; } = 1;
		

		//_The following values will only be non-null if the user /manually/ resized a face_
		public double? LastManualFaceWidth { get; set; }
		public double? LastManualFaceHeight { get; set; }

		//_The following values will only be non-null if the user /manually/ resized/relocated the PhotoViewer_window
		public double? PhotoViewerWindowLeft { get; set; }
		public double? PhotoViewerWindowTop { get; set; }
		public double? PhotoViewerWindowWidth { get; set; }
		public double? PhotoViewerWindowHeight { get; set; }

		/// <summary>
		/// Starts at 0; the meaning of each mode number is not defined here.
		/// </summary>
		public int DefaultFaceScanMode { get; set; } = 0;
		public string Language { get; set; }
		public int? SidecarNamingConvention { get; set; }
	}
}
