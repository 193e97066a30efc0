/*
 * One record of application settings: startup behavior, face locating and width options, which
 * metadata to export, the keyword delimiter, CPU throttling, logging level, face quality
 * thresholds and the face template version.
 */
namespace Nordetia.Repository.Models
{
    using System;
    
    public class Settings
    {
        public long Id { get; set; }
        public bool RunNordetiaOnSystemStartup { get; set; }
        public int FaceLocateSetting { get; set; }
        public int FaceThumbnailWidthSetting { get; set; }
        public int MinFaceWidthSetting { get; set; }
        public bool ExportImageMetadata { get; set; }
        /// <summary>
        /// Several export flags are nullable, so readers must handle a missing value.
        /// ExportImageMetadata and ExportNamesAsKeywords are plain bools and always hold a value.
        /// </summary>
        public Nullable<bool> ExportKeywords { get; set; }
        public bool ExportNamesAsKeywords { get; set; }
        public Nullable<bool> ExportMicrosoftFaceRegions { get; set; }
        public Nullable<bool> ExportMWGFaceRegions { get; set; }
        public Nullable<bool> ExportGeoCoordinates { get; set; }
        public Nullable<bool> ExportDateTimeTaken { get; set; }
        public Nullable<bool> ExportTitle { get; set; }
        public Nullable<bool> ExportDescription { get; set; }
        public string ExifKeywordDelimiter { get; set; }
        public int CpuThrottlingFactor { get; set; }
        public Nullable<int> LoggingLevel { get; set; }
        /// <summary>
        /// This is separate from the submit threshold, so suggestion and submission can use
        /// different minimums.
        /// </summary>
        public float MinimumSuggestionFaceQualityScore { get; set; }
        public float MinimumSubmitFaceQualityScore { get; set; }
        public int FaceTemplateVersion { get; set; }
    }
}
