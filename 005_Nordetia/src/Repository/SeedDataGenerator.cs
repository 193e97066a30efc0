/*
 * Makes sure the settings table holds one usable row and repairs image file timestamps. When there
 * is no settings row, a full row of defaults is inserted. Otherwise the first row is checked field
 * by field: null export flags are filled in, the delimiter is reset, and numeric values that are
 * zero or less get defaults. That row is written back only if something changed. In both cases
 * every image file whose last write time is at or below DateTime.MinValue then takes its creation
 * time, and these edits are saved in one batch when at least one was made.
 */
using NLog;
using System;
using Nordetia.Repository.Models;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Nordetia.Repository {
    /// <summary>
    /// Holds only a static method, so callers never need an instance.
    /// </summary>
    public class SeedDataGenerator {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GenerateSeedData(NordetiaDataContext dbContext) {
            NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
            int repairedFileCount;
            // Any on the DbSet becomes an existence query, so this checks for zero rows without
            // loading any of them.
            bool noSettings = !System.Linq.Queryable.Any(dbContext.Settings);
            if (noSettings) {
                logger.Info(StringTable.StringTable.GetResourceString(193270));
                // Defaults for a new row. The delimiter comes from the same resource entry the
                // repair branch compares against, so a seeded row never triggers that reset.
                // LoggingLevel stores the numeric ordinal of NLog's Debug level, not the LogLevel
                // object. FaceTemplateVersion is not set here, so it keeps its default.
                Nordetia.Repository.Models.Settings newSettings = new Nordetia.Repository.Models.Settings {
                    RunNordetiaOnSystemStartup = true,
                    FaceLocateSetting = 39,
                    ExportImageMetadata = false,
                    ExportNamesAsKeywords = false,
                    ExportKeywords = true,
                    ExportMicrosoftFaceRegions = true,
                    ExportMWGFaceRegions = true,
                    ExportGeoCoordinates = true,
                    ExportDateTimeTaken = true,
                    ExportTitle = true,
                    ExportDescription = true,
                    ExifKeywordDelimiter = StringTable.StringTable.GetResourceString(114768),
                    CpuThrottlingFactor = 10,
                    FaceThumbnailWidthSetting = 100,
                    MinFaceWidthSetting = 120,
                    MinimumSuggestionFaceQualityScore = 9.5f,
                    MinimumSubmitFaceQualityScore = 7.0f,
                    LoggingLevel = NLog.LogLevel.Debug.Ordinal
                };
                dbContext.Settings.Add(newSettings);
                // Saved at once because the image file pass below calls SaveChanges only when it
                // repairs a file, so it would not persist this row otherwise.
                dbContext.SaveChanges();
                logger.Info(StringTable.StringTable.GetResourceString(193370));
            } else {
                // Collects whether any field was altered, so Update and SaveChanges at the end run
                // at most once and only when needed.
                bool changed = false;
                // First cannot fail here, because this branch runs only after Any found a row. Any
                // further rows are neither read nor changed.
                Nordetia.Repository.Models.Settings settings = System.Linq.Queryable.First(dbContext.Settings);
                // A null LoggingLevel gets the Debug ordinal, the same value a new row receives.
                bool loggingLevelMissing = !settings.LoggingLevel.HasValue;
                if (loggingLevelMissing) {
                    settings.LoggingLevel = NLog.LogLevel.Debug.Ordinal;
                    changed = true;
                }
                {
                    bool microsoftFaceRegionsMissing = !settings.ExportMicrosoftFaceRegions.HasValue;
                    if (microsoftFaceRegionsMissing) {
                        // Each null per-field export flag takes the general ExportImageMetadata
                        // value. For example, a row with ExportImageMetadata true and these flags
                        // null ends with all of them true. A non-null value, even false, is kept.
                        settings.ExportMicrosoftFaceRegions = settings.ExportImageMetadata;
                        changed = true;
                    }
                    {
                        bool mwgFaceRegionsMissing = !settings.ExportMWGFaceRegions.HasValue;
                        if (mwgFaceRegionsMissing) {
                            settings.ExportMWGFaceRegions = settings.ExportImageMetadata;
                            changed = true;
                        }
                        {
                            bool geoCoordinatesMissing = !settings.ExportGeoCoordinates.HasValue;
                            if (geoCoordinatesMissing) {
                                settings.ExportGeoCoordinates = settings.ExportImageMetadata;
                                changed = true;
                            }
                            {
                                bool dateTimeTakenMissing = !settings.ExportDateTimeTaken.HasValue;
                                if (dateTimeTakenMissing) {
                                    settings.ExportDateTimeTaken = settings.ExportImageMetadata;
                                    changed = true;
                                }
                                {
                                    bool descriptionMissing = !settings.ExportDescription.HasValue;
                                    if (descriptionMissing) {
                                        settings.ExportDescription = settings.ExportImageMetadata;
                                        changed = true;
                                    }
                                    {
                                        bool titleMissing = !settings.ExportTitle.HasValue;
                                        if (titleMissing) {
                                            // Title copies ExportDescription, not
                                            // ExportImageMetadata. Because the description flag is
                                            // filled in just above, a row where both were null
                                            // ends with Title equal to ExportImageMetadata.
                                            settings.ExportTitle = settings.ExportDescription;
                                            changed = true;
                                        }
                                        {
                                            bool keywordsMissing = !settings.ExportKeywords.HasValue;
                                            if (keywordsMissing) {
                                                settings.ExportKeywords = settings.ExportImageMetadata;
                                                changed = true;
                                            }
                                            {
                                                // The comparison runs on every call, so any stored
                                                // delimiter other than the resource value is
                                                // replaced, whether it is null, empty or a different
                                                // character.
                                                bool delimiterDiffers = settings.ExifKeywordDelimiter != StringTable.StringTable.GetResourceString(114768);
                                                if (delimiterDiffers) {
                                                    settings.ExifKeywordDelimiter = StringTable.StringTable.GetResourceString(114768);
                                                    changed = true;
                                                }
                                                {
                                                    // Scores and widths are reset only when they are
                                                    // zero or negative. Positive values are kept however
                                                    // small, so a suggestion score of 0.5 stays 0.5.
                                                    bool suggestionScoreInvalid = settings.MinimumSuggestionFaceQualityScore <= 0f;
                                                    if (suggestionScoreInvalid) {
                                                        settings.MinimumSuggestionFaceQualityScore = 9.5f;
                                                        changed = true;
                                                    }
                                                    {
                                                        bool minFaceWidthInvalid = settings.MinFaceWidthSetting <= 0;
                                                        if (minFaceWidthInvalid) {
                                                            settings.MinFaceWidthSetting = 120;
                                                            changed = true;
                                                        }
                                                        {
                                                            bool submitScoreInvalid = settings.MinimumSubmitFaceQualityScore <= 0f;
                                                            if (submitScoreInvalid) {
                                                                settings.MinimumSubmitFaceQualityScore = 7f;
                                                                changed = true;
                                                            }
                                                            {
                                                                // A version of zero or less becomes 20. The seed
                                                                // branch never sets this field, so a seeded row
                                                                // reaches this check on the next run.
                                                                bool templateVersionInvalid = settings.FaceTemplateVersion <= 0;
                                                                if (templateVersionInvalid) {
                                                                    settings.FaceTemplateVersion = 20;
                                                                    changed = true;
                                                                }
                                                                {
                                                                    bool saveNeeded = changed;
                                                                    if (saveNeeded) {
                                                                        // Update marks every property of the row as
                                                                        // modified, so SaveChanges writes the whole row and
                                                                        // not just the fields changed above.
                                                                        dbContext.Update(settings);
                                                                        dbContext.SaveChanges();
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The image file pass runs after either settings branch.
            repairedFileCount = 0;
            Microsoft.EntityFrameworkCore.DbSet<Nordetia.Repository.Models.ImageFile> imageFiles = dbContext.ImageFiles;
            {
                // A last write time at or below DateTime.MinValue, such as a default DateTime, is
                // replaced by the creation time. The filter is part of the query sent to the
                // database.
                foreach (Nordetia.Repository.Models.ImageFile imageFile in System.Linq.Queryable.Where(imageFiles, file => file.FileLastWriteTimeUtc <= System.DateTime.MinValue)) {
                    imageFile.FileLastWriteTimeUtc = imageFile.FileCreationTimeUtc;
                    // Each repaired entity is only marked for update here. Nothing is written
                    // until the single SaveChanges below.
                    dbContext.ImageFiles.Update(imageFile);
                    repairedFileCount++;
                }
                {
                    bool anyRepaired = repairedFileCount > 0;
                    if (anyRepaired) {
                        // The repaired count is passed as a format argument to the logged message,
                        // and saving happens only when that count is above zero.
                        logger.Info(StringTable.StringTable.GetResourceString(193448), repairedFileCount);
                        dbContext.SaveChanges();
                    }
                }
            }
        }
    }
}
