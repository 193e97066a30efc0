/*
 * Brings the main database to a usable baseline each time it runs. With no Settings row, it
 * inserts one filled with defaults. Otherwise it reads the first row, fills each missing or
 * non-positive value, and saves only if something changed. It then backfills image files whose
 * last-write time is unset, copying in their creation time. The Settings and ImageFiles tables
 * must already exist, since both are queried directly.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using NLog;
using Nordetia.Repository.Models;

namespace Nordetia.Repository
{
    public class SeedDataGenerator
    {
        private const string DEFAULT_EXIF_KEYWORD_DELIMITER = ";";  // Semi-colon is the recommended delimiter by both Microsoft and IPTC
        /// <summary>
        /// Minimum face quality scores; the upgrade branch below restores these values when a
        /// stored score is zero or negative.
        /// </summary>
        private const float MIN_SUGGESTION_FACE_QUALITY_SCORE = 9.5f;
        private const float MIN_SUBMIT_FACE_QUALITY_SCORE = 7f;
        private const int MIN_FACE_WIDTH_DEFAULT = 120;

        public static void GenerateSeedData(NordetiaDataContext dbContext)
        {
            ILogger logger = LogManager.GetCurrentClassLogger();

            // Create the settings if they don't exist
            if (!dbContext.Settings.Any())
            {
                logger.Info("No settings existed. Creating default settings..");

                // Only a first-run row gets these values; existing rows are repaired field by
                // field in the else branch.
                Settings defaultSettings = new Settings
                {
                    RunNordetiaOnSystemStartup = true,
                    FaceLocateSetting = 39,                         // Medium
                    ExportImageMetadata = false,
                    ExportNamesAsKeywords = false,
                    ExportKeywords = true,
                    ExportMicrosoftFaceRegions = true,
                    ExportMWGFaceRegions = true,
                    ExportIPTCFaceRegions = true,
                    ExportGeoCoordinates = true,
                    ExportDateTimeTaken = true,
                    ExportTitle = true,
                    ExportDescription = true,
                    ExportAuthor = true,
                    ExportCopyright = true,
                    ExifKeywordDelimiter = DEFAULT_EXIF_KEYWORD_DELIMITER,
                    CpuThrottlingFactor = 10,                       // Recommended
                    FaceThumbnailWidthSetting = 100,
                    MinFaceWidthSetting = MIN_FACE_WIDTH_DEFAULT,
                    MinimumSuggestionFaceQualityScore = MIN_SUGGESTION_FACE_QUALITY_SCORE,
                    MinimumSubmitFaceQualityScore = MIN_SUBMIT_FACE_QUALITY_SCORE,
                    LoggingLevel = LogLevel.Debug.Ordinal
                };

                dbContext.Settings.Add(defaultSettings);
                // Saved here, before the file-date pass, so the new row is persisted even if that
                // later pass throws.
                dbContext.SaveChanges();

                logger.Info("Default settings successfully created");
            }
            else
            {
                // Make sure existing databases get any new metadata-export settings with the same defaults.
                bool settingsChanged = false;
                // Only the first Settings row is read and repaired; any further rows are left as
                // they are.
                Settings existingSettings = dbContext.Settings.First();

                // Nullable settings added after a database was created are null in older rows;
                // each null gets a value and flags a save.
                if (existingSettings.LoggingLevel == null)
                {
                    existingSettings.LoggingLevel = LogLevel.Debug.Ordinal;
                    settingsChanged = true;
                }

                if (existingSettings.ExportMicrosoftFaceRegions == null)
                {
                    // A missing export flag inherits the general ExportImageMetadata choice; for
                    // example, a user with metadata export off also gets face-region export off.
                    existingSettings.ExportMicrosoftFaceRegions = existingSettings.ExportImageMetadata;
                    settingsChanged = true;
                }

                if (existingSettings.ExportMWGFaceRegions == null)
                {
                    existingSettings.ExportMWGFaceRegions = existingSettings.ExportImageMetadata;
                    settingsChanged = true;
                }

                if (existingSettings.ExportIPTCFaceRegions == null)
                {
                    existingSettings.ExportIPTCFaceRegions = existingSettings.ExportImageMetadata;
                    settingsChanged = true;
                }

                if (existingSettings.ExportGeoCoordinates == null)
                {
                    existingSettings.ExportGeoCoordinates = existingSettings.ExportImageMetadata;
                    settingsChanged = true;
                }

                if (existingSettings.ExportDateTimeTaken == null)
                {
                    existingSettings.ExportDateTimeTaken = existingSettings.ExportImageMetadata;
                    settingsChanged = true;
                }

                if (existingSettings.ExportDescription == null)
                {
                    existingSettings.ExportDescription = existingSettings.ExportImageMetadata;
                    settingsChanged = true;
                }

                if (existingSettings.ExportTitle == null)
                {
                    // This must follow the ExportDescription block, because the title copies the
                    // description, which by then has already been filled from ExportImageMetadata
                    // if it was null.
                    existingSettings.ExportTitle = existingSettings.ExportDescription;
                    settingsChanged = true;
                }

                if (existingSettings.ExportKeywords == null)
                {
                    existingSettings.ExportKeywords = existingSettings.ExportImageMetadata;
                    settingsChanged = true;
                }

                if (existingSettings.ExportAuthor == null)
                {
                    existingSettings.ExportAuthor = existingSettings.ExportImageMetadata;
                    settingsChanged = true;
                }

                if (existingSettings.ExportCopyright == null)
                {
                    existingSettings.ExportCopyright = existingSettings.ExportImageMetadata;
                    settingsChanged = true;
                }

                // Semicolon is the recommended EXIF keyword delimiter by both Microsoft and IPTC
                if (existingSettings.ExifKeywordDelimiter != ";")
                {
                    // Any other delimiter, including null, is overwritten, so a custom delimiter
                    // does not survive a run.
                    existingSettings.ExifKeywordDelimiter = ";";
                    settingsChanged = true;
                }

                // If an existing user has this set to zero, the max number of suggestions will be zero and nothing will ever
                // be found for their existing database.
                if (existingSettings.MinimumSuggestionFaceQualityScore <= 0f)
                {
                    existingSettings.MinimumSuggestionFaceQualityScore = MIN_SUGGESTION_FACE_QUALITY_SCORE;
                    settingsChanged = true;
                }

                // The negated test catches any value that is not above zero; for example, 0 or -5
                // becomes 120.
                if (!(existingSettings.MinFaceWidthSetting > 0))
                {
                    existingSettings.MinFaceWidthSetting = MIN_FACE_WIDTH_DEFAULT;
                    settingsChanged = true;
                }

                // If an existing user has this set to zero, the max number of new faces submitted per image will be zero and we won't be submitting any more
                // new faces to existing people in their wall of faces, and we wouldn't be sending new faces from existing People into decommissoned person groups.
                if (existingSettings.MinimumSubmitFaceQualityScore <= 0f)
                {
                    existingSettings.MinimumSubmitFaceQualityScore = MIN_SUBMIT_FACE_QUALITY_SCORE;
                    settingsChanged = true;
                }

                if (!(existingSettings.FaceTemplateVersion > 0))
                {
                    existingSettings.FaceTemplateVersion = 20;
                    settingsChanged = true;
                }

                if (settingsChanged)
                {
                    // Update marks the whole row as modified, so every settings column is written,
                    // not only the fields changed above.
                    dbContext.Update(existingSettings);
                    dbContext.SaveChanges();
                }
            }

            // One-time updgrade for existing data.
            int updatedFileDates = 0;
            // Matches last-write times at or below DateTime.MinValue, the default of an unset
            // DateTime; the filter runs in the database and the loop edits the tracked results.
            foreach (ImageFile i in dbContext.ImageFiles.Where(i => i.FileLastWriteTimeUtc <= DateTime.MinValue))
            {
                // The creation time fills in for the missing write time; if the creation time is
                // also unset, the row is matched again on the next run.
                i.FileLastWriteTimeUtc = i.FileCreationTimeUtc;
                // Update marks the entity as modified, although change tracking would already see
                // the edit.
                dbContext.ImageFiles.Update(i);
                updatedFileDates++;
            }

            if (updatedFileDates > 0)
            {
                logger.Info("Updated the FileLastWriteTimeUtc for {0} image files", updatedFileDates);
                // All backfilled rows are saved together in one call, and only when at least one
                // row changed.
                dbContext.SaveChanges();
            }
        }
    }
}
