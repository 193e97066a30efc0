/*
 * Writes an image record's pending metadata sections into each of its files and records the
 * outcome on the record. ConditionallyWriteImageMetadata checks the license feature and the export
 * setting. The private WriteImageMetadata then deep-loads the image, requires every library folder
 * to exist, and calls the per-file overload for each file in turn. That overload stages regions,
 * keywords, GPS, dates and text in a resolved IImageMetadataWriter. It commits them as EXIF,
 * embedded XMP or an XMP sidecar, retrying on lock contention, and then checks file type and pixel
 * hash. The outer method folds the per-file results into dirty, failed or written state and saves.
 */
using MvvmCross;

using System.Diagnostics;

using Nordetia.Repository.Models;
using Nordetia.Repository.Enums;

using Zejji.Entity;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Imaging;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Services.FileProcessing
{
    /// <summary>
    /// Keeps one piece of state across calls: the library folder availability cache. Every image
    /// handled by the same instance therefore shares the results of earlier folder checks.
    /// </summary>
    public class NordetiaImageMetadataWriter : DataAwareServiceBase, INordetiaImageMetadataWriter
    {
        /// <summary>
        /// Passes through the commit loop in the per-file write. Only failures classed as transient
        /// lead past the first pass, so four attempts allow at most three waits.
        /// </summary>
        private const int MetadataWriteMaxAttempts = 4;
        /// <summary>
        /// Base wait, multiplied by the attempt number. After attempts 1, 2 and 3 the waits are
        /// 250, 500 and 750 ms, 1500 ms in total.
        /// </summary>
        private const int MetadataWriteRetryDelayMs = 250;
        /// <summary>
        /// Category returned when a file is absent and stored on the image row.
        /// IsFileMissingFailure and LooksLikeFileMissingWriteFailure compare against it ignoring
        /// case.
        /// </summary>
        public const string FileMissingFailureCategory = "FileMissing";

        private readonly Licensing.ILicenseManagerService licenseManager;
        private readonly ISettingsService settingsService;
        private readonly IKeywordService keywordService;
        private readonly INordetiaImageService nordetiaImageService;
        private readonly IImageFileService imageFileService;
        private readonly ILibraryService libraryService;
        private readonly IPeopleService peopleService;
        private readonly ILockedFilesList lockedFilesList;
        private readonly IImageFileUtilities imageFileUtilities;
        /// <summary>
        /// Maps a library Id to whether its adjusted folder existed on the first check. Nothing in
        /// this class removes entries, so an unreachable library keeps being skipped for this
        /// instance's lifetime.
        /// </summary>
        private readonly Dictionary<long, bool> libraryPathAvailabilityCache = new Dictionary<long, bool>();

        /// <summary>
        /// Stores the injected collaborators and passes the scope factory and the class name string
        /// to the base class.
        /// </summary>
        public NordetiaImageMetadataWriter(
            IDbContextScopeFactory dbContextScopeFactory,
            Licensing.ILicenseManagerService licenseManager,
            ISettingsService settingsService,
            INordetiaImageService nordetiaImageService,
            IImageFileService imageFileService,
            IKeywordService keywordService,
            ILibraryService libraryService,
            IPeopleService peopleService,
            ILockedFilesList lockedFilesList,
            IImageFileUtilities imageFileUtilities)
            : base(dbContextScopeFactory, "NordetiaImageMetadataWriter")
        {
            this.licenseManager = licenseManager;
            this.settingsService = settingsService;
            this.nordetiaImageService = nordetiaImageService;
            this.imageFileService = imageFileService;
            this.keywordService = keywordService;
            this.libraryService = libraryService;
            this.peopleService = peopleService;
            this.lockedFilesList = lockedFilesList;
            this.imageFileUtilities = imageFileUtilities;
        }

        /// <summary>
        /// Returns false without touching any file when the license lacks ExportMetadata or the
        /// ExportImageMetadata setting is off. Otherwise it returns the image-level result, which
        /// is true once the per-file loop and the database save finish without an escaping
        /// exception.
        /// </summary>
        public async Task<bool> ConditionallyWriteImageMetadata(long nordetiaImageId)
        {
            Logger.Debug("ConditionallyWriteImageMetadata(Id => {0})", nordetiaImageId);

            if (!licenseManager.IsFeatureSupported(Licensing.SupportedFeature.ExportMetadata))
            {
                Logger.Debug("ExportMetadata feature is not supported with current license");
                return false;
            }

            // Settings are read once here and passed down, so every file of the image is written
            // with the same flags.
            var settings = settingsService.GetSettings();

            if (settings.ExportImageMetadata)
                return await WriteImageMetadata(nordetiaImageId, settings);

            Logger.Debug("ExportImageMetadata setting is not enabled");

            return false;
        }

        /// <summary>
        /// Returns false when the image is not found, needs no update, has an unreachable library,
        /// or throws. It returns true otherwise, even when some files failed, because per-file
        /// outcomes are recorded on the image row rather than in the return value.
        /// </summary>
        private async Task<bool> WriteImageMetadata(long nordetiaImageId, Settings settings)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("WriteImageMetadata(Id=>{0})", nordetiaImageId);

            NordetiaImage nordetiaImage = null;

            // The per-file overload later reads ImageFiles, Faces and NordetiaImageKeywords from
            // this loaded instance.
            nordetiaImage = await nordetiaImageService.GetNordetiaImageDeepLoad(nordetiaImageId);


            if (nordetiaImage != null)
            {
                // Images that report no pending update return false before any library or file
                // access.
                if (!nordetiaImage.RequiresMetadataUpdate())
                {
                    Logger.Debug("Writing of image meta-data is not required for imageId {0}", nordetiaImageId);
                    return false;
                }

                // Every library of the image must be reachable before any file is written, so an
                // offline folder leaves the whole image dirty instead of half-written.
                if (!AreImageLibrariesAvailable(nordetiaImage, out var unavailableLibraryPath))
                {
                    Logger.Debug("Skipping metadata write for imageId {0} ('{1}'); library folder unavailable ('{2}')",
                        nordetiaImageId, nordetiaImage.Name, unavailableLibraryPath);
                    return false;
                }

                try
                {
                    // One timestamp is shared by all files of this image and stored as
                    // ImageMetadataDate, so the files and the row carry the same value.
                    var metadataDate = DateTime.Now;

                    // Three outcome flags are gathered across files. The ?? chains below keep the
                    // first category and message seen, while the source last-write time keeps the
                    // latest value.
                    var metadataWriteFailed = false;
                    var metadataWriteTransientFailure = false;
                    var metadataWriteSkippedMissingFile = false;
                    string metadataWriteFailureCategory = null;
                    string metadataWriteFailureMessage = null;
                    DateTime? metadataWriteFailureSourceLastWriteTimeUtc = null;
                    // Captured before the loop so that a hard failure can still record which
                    // sections were pending, even though the success branch resets
                    // DirtyMetadataSections to None.
                    var failedSections = nordetiaImage.DirtyMetadataSections;


                    Logger.Debug("NordetiaImageId {0} has {1} image files. Writing to each in sequence", nordetiaImage.Id,
                        nordetiaImage.ImageFiles?.Count);

                    // Files are written one after another, not in parallel. Each call locks and
                    // releases its own file through lockedFilesList.
                    foreach (var imageFile in nordetiaImage.ImageFiles)
                    {
                        var writeResult = await WriteImageMetadata(nordetiaImage, imageFile, metadataDate, nordetiaImage.DirtyMetadataSections, settings);
                        if (!writeResult.Success)
                        {
                            // A transient result falls back to the FileLocked category when the
                            // writer supplied none.
                            if (writeResult.IsTransient)
                            {
                                Logger.Info("Transient metadata write failure for nordetiaImageId {0} ({1}): {2}",
                                    nordetiaImage.Id, writeResult.FailureCategory ?? "FileLocked", writeResult.FailureMessage);
                                metadataWriteTransientFailure = true;
                                metadataWriteFailureCategory = metadataWriteFailureCategory
                                    ?? writeResult.FailureCategory
                                    ?? "FileLocked";
                                metadataWriteFailureMessage = metadataWriteFailureMessage ?? writeResult.FailureMessage;
                            }
                            else if (IsFileMissingFailure(writeResult.FailureCategory))
                            {
                                metadataWriteSkippedMissingFile = true;
                                metadataWriteFailureCategory = metadataWriteFailureCategory ?? writeResult.FailureCategory;
                                metadataWriteFailureMessage = metadataWriteFailureMessage ?? writeResult.FailureMessage;
                            }
                            else
                            {
                                Logger.Warn("Unable to write metadata for nordetiaImageId {0}", nordetiaImage.Id);
                                metadataWriteFailed = true;
                                metadataWriteFailureCategory = metadataWriteFailureCategory ?? writeResult.FailureCategory;
                                metadataWriteFailureMessage = metadataWriteFailureMessage ?? writeResult.FailureMessage;
                                // Example: hard failures on files last written at 10:00 and 10:05
                                // keep 10:05. Null times are ignored by Max.
                                metadataWriteFailureSourceLastWriteTimeUtc = Max(
                                    metadataWriteFailureSourceLastWriteTimeUtc,
                                    writeResult.SourceLastWriteTimeUtc);
                            }
                        }
                    }

                    // JoinExisting takes part in an ambient scope if one is active. The per-file
                    // writes have already saved their own changes in separate scopes before this
                    // point.
                    using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
                    {
                        //Re-load our nordetia-image (to avoid context issues)
                        nordetiaImage = nordetiaImageService.Find(nordetiaImageId);

                        if (nordetiaImage != null)
                        {
                            // A hard failure on any file outranks transient and missing-file
                            // results. Example: one locked file plus one file failing with
                            // UnexpectedError reaches the final else and marks the image failed.
                            // Transient-only outcomes clear stale failure fields but keep
                            // DirtyMetadataSections, so the image is picked up again.
                            if (metadataWriteTransientFailure && !metadataWriteFailed)
                            {
                                Logger.Info("Leaving imageId {0} dirty after transient metadata write contention ({1})",
                                    nordetiaImageId, metadataWriteFailureCategory ?? "FileLocked");
                                ClearMetadataWriteFailure(nordetiaImage);
                            }
                            else if (metadataWriteSkippedMissingFile && !metadataWriteFailed)
                            {
                                Logger.Info("Leaving imageId {0} dirty after missing-file metadata skip", nordetiaImageId);
                                ClearMetadataWriteFailure(nordetiaImage);
                                nordetiaImage.MetadataWriteFailureCategory = FileMissingFailureCategory;
                                nordetiaImage.MetadataWriteFailureMessage = Truncate(metadataWriteFailureMessage ?? "File not found", 2000);
                            }
                            else
                            {
                                // Both full success and hard failure consume the pending work. The
                                // processed version catches up with MetadataVersion and dirty
                                // sections are cleared, so the failure fields below are the only
                                // record of what was not written.
                                nordetiaImage.ImageMetadataDate = metadataDate;
                                nordetiaImage.MetadataProcessed = nordetiaImage.MetadataVersion;
                                nordetiaImage.DirtyMetadataSections = MetadataSections.None;

                                if (metadataWriteFailed)
                                {
                                    // MetadataWriteFailureCount grows by one on each hard-failed
                                    // pass. The category is capped at 100 characters and the
                                    // message at 2000.
                                    nordetiaImage.MetadataWriteFailed = true;
                                    nordetiaImage.MetadataWriteFailureCount += 1;
                                    nordetiaImage.MetadataWriteFailedOn = DateTime.Now;
                                    nordetiaImage.MetadataWriteFailureCategory = Truncate(metadataWriteFailureCategory ?? "Unknown", 100);
                                    nordetiaImage.MetadataWriteFailureMessage = Truncate(metadataWriteFailureMessage ?? "Metadata write failed", 2000);
                                    nordetiaImage.MetadataWriteFailedSections = failedSections;
                                    nordetiaImage.MetadataWriteFailureSourceLastWriteTimeUtc = metadataWriteFailureSourceLastWriteTimeUtc;
                                }
                                else
                                {
                                    ClearMetadataWriteFailure(nordetiaImage);
                                }
                            }

                            // The save runs inside SqliteBusyRetry, so a busy database is retried
                            // rather than failing the pass. The string labels the log output.
                            nordetiaImageService.Update(nordetiaImage);
                            await SqliteBusyRetry.RunAsync(
                                () => dbContextScope.SaveChangesAsync(),
                                Logger,
                                "NordetiaImageMetadataWriter WriteImageMetadata");
                        }
                    }

                    Logger.Debug("Finished updating metadata");

                    return true; //Success!
                }
                catch (Exception ex)
                {
                    // Exceptions that the per-file overload does not turn into results, such as
                    // those from the reload or the save, end here and make the method return
                    // false.
                    Logger.Error(ex,
                        "Unexpected error while writing image metadata for imageId {0}. Metadata writing probably failed..",
                        nordetiaImageId);
                }
            }

            return false;
        }

        /// <summary>
        /// Stops at the first unreachable library and reports its path. An image with no files
        /// counts as available, and the cache keeps repeated checks of the same library cheap.
        /// </summary>
        private bool AreImageLibrariesAvailable(NordetiaImage nordetiaImage, out string unavailableLibraryPath)
        {
            unavailableLibraryPath = null;

            if (nordetiaImage?.ImageFiles == null || nordetiaImage.ImageFiles.Count == 0)
            {
                return true;
            }

            foreach (var imageFile in nordetiaImage.ImageFiles)
            {
                var library = libraryService.GetLibrary(imageFile.LibraryId);
                if (!IsLibraryPathAvailable(library, out unavailableLibraryPath))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null library or a blank Path is unavailable and is not cached, so unavailablePath is
        /// then null or the blank path. Any other result is cached by library Id. Example: two
        /// images in library 7 cause one Directory.Exists call.
        /// </summary>
        private bool IsLibraryPathAvailable(Library library, out string unavailablePath)
        {
            unavailablePath = null;
            if (library == null || string.IsNullOrWhiteSpace(library.Path))
            {
                unavailablePath = library?.Path;
                return false;
            }

            if (libraryPathAvailabilityCache.TryGetValue(library.Id, out var cachedAvailability))
            {
                if (!cachedAvailability)
                    unavailablePath = library.Path;
                return cachedAvailability;
            }

            // The existence check uses the adjusted path, while the cache key and the messages use
            // the stored Path.
            var path = PathAdapter.GetAdjustedPath(library.Path);
            var isAvailable = Directory.Exists(path);
            libraryPathAvailabilityCache[library.Id] = isAvailable;

            if (!isAvailable)
            {
                unavailablePath = library.Path;
                Logger.Warn("Library path unavailable; skipping metadata writes for this library until it returns: '{0}'",
                    library.Path);
            }

            return isAvailable;
        }

        /// <summary>
        /// Writes the requested sections into one file and reports the outcome as a result instead
        /// of throwing. The file is registered in lockedFilesList for the whole operation. Success
        /// is reported only after a commit succeeds, the file type still matches and, for embedded
        /// writes, the pixel hash and file timestamps are saved.
        /// </summary>
        private async Task<MetadataFileWriteResult> WriteImageMetadata(NordetiaImage nordetiaImage, ImageFile imageFile,
            DateTime metadataDate, MetadataSections metadataSections, Settings settings)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("WriteImageMetadata(Id=>{0}, Sections=>{1}, Date=>{2})", nordetiaImage.Id, metadataSections, metadataDate);

            var library = libraryService.GetLibrary(imageFile.LibraryId);
            var absoluteFilePath = imageFile.GetAbsoluteFilePath(library);

            // Starts as the later of the disk timestamp and the stored one. It is recomputed after
            // the attempt near the end of the method.
            var fileWriteResult = new MetadataFileWriteResult
            {
                SourceLastWriteTimeUtc = Max(
                    IOUtilities.GetFileLastWriteTimeUtc(absoluteFilePath),
                    imageFile.FileLastWriteTimeUtc)
            };
            // Stays null when the resolved writer does not implement this interface.
            // Provider-based checks then never class a failure as transient or MakerNotes, so the
            // commit loop runs only once.
            Services.Imaging.IImageMetadataWriteFailureInfoProvider writeFailureInfo = null;

            // Registered before the try so the release in finally always pairs with it, including
            // on the early missing-file return.
            lockedFilesList.AddImageFile(library, nordetiaImage, imageFile);

            try
            {
                #region Activity 1 - Update meta-data

                // A missing file returns at once with the FileMissing category and Success false,
                // which the image-level loop treats as a reason to keep the image dirty.
                if (!File.Exists(absoluteFilePath))
                {
                    Logger.Warn("Skipping metadata write for imageId {0}; file not found ('{1}')",
                        nordetiaImage.Id, absoluteFilePath);
                    fileWriteResult.FailureCategory = FileMissingFailureCategory;
                    fileWriteResult.FailureMessage = $"Could not find file '{absoluteFilePath}'";
                    return fileWriteResult;
                }

                // The writer is resolved from the MvvmCross container for each file. The Update
                // calls below stage values on it, and the Commit calls later write them to a path.
                var metadataWriter = Mvx.IoCProvider.Resolve<IImageMetadataWriter>();
                writeFailureInfo = metadataWriter as Services.Imaging.IImageMetadataWriteFailureInfoProvider;
                // Clears the provider's last failure before any staging, so a report from an
                // earlier file cannot be read as this file's failure.
                writeFailureInfo?.ClearLastWriteFailure();
                var imageSize = new System.Drawing.Size(nordetiaImage.Width, nordetiaImage.Height);
                // Keeps the sections exactly as requested, because metadataSections may gain
                // Keywords below. ShouldWriteFaceRegionTags and ShouldWriteKeywordTags judge
                // against the original request.
                var requestedSections = metadataSections;

                // The read-only scope covers the person and keyword lookups used while staging
                // regions and keywords.
                using (var dbContextScope = DbContextScopeFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
                {
                    MwgRegions mwgRegions = null;
                    // Regions are built when face regions were requested. They are also built when
                    // keywords were requested with names exported as keywords, because the keyword
                    // list then needs the person names.
                    var writeFaceRegions = ((metadataSections & MetadataSections.FaceRegions) == MetadataSections.FaceRegions)
                        || ((metadataSections & MetadataSections.Keywords) == MetadataSections.Keywords
                            && (settings.ExportKeywords ?? false)
                            && settings.ExportNamesAsKeywords);
                    if (writeFaceRegions)
                    {
                        List<MwgRegion> regionList = new List<MwgRegion>();
                        // A face becomes a region only when its person is Identified and has a
                        // non-empty name. Unassigned or unconfirmed faces are left out.
                        foreach (Face f in nordetiaImage.Faces.Where(f => f.PersonId.HasValue))
                        {
                            var person = await peopleService.FindAsync(f.PersonId.Value);
                            if (person.IdentificationStatus == PersonIdentificationStatus.Identified &&
                                !string.IsNullOrEmpty(person.Name))
                            {
                                var mwgRegion = f.CreateMwgRegion(person.Name, imageSize, nordetiaImage.ExifOrientation);
                                Logger.Debug("Creating new face region for {0}", person.Name);
                                regionList.Add(mwgRegion);
                            }
                        }

                        // Applied dimensions are the stored width and height in pixels, cast to
                        // uint for the region structure.
                        var mwgApplied = new MwgAppliedToDimensions
                        {
                            Height = (uint)imageSize.Height,
                            Width = (uint)imageSize.Width,
                            Unit = "pixel"
                        };

                        mwgRegions = new MwgRegions(regionList, mwgApplied,
                            (Core.Imaging.ExifOrientation)nordetiaImage.ExifOrientation);
                    }

                    if ((metadataSections & MetadataSections.FaceRegions) == MetadataSections.FaceRegions)
                    {
                        var regionCount = mwgRegions?.RegionList?.Count ?? 0;
                        // An empty region list is still written for a targeted face-region
                        // request, so stale regions in the file are cleared. On a full rewrite it
                        // is skipped and existing regions stay.
                        if (ShouldWriteFaceRegionTags(requestedSections, regionCount))
                        {
                            Logger.Debug("Updating face metadata..");
                            metadataWriter.UpdateFaceRegions(mwgRegions);
                            Logger.Debug("Wrote {0} face regions", regionCount);
                        }
                        else
                        {
                            Logger.Debug("Skipping empty face-region write on full metadata rewrite for imageId {0}", nordetiaImage.Id);
                        }

                        //Set meta-data sections to include keywords if export names as keywords is required (as modifying regions will also affect keywords)
                        if ((settings.ExportKeywords ?? false) &&
                            settings.ExportNamesAsKeywords &&
                            regionCount > 0)
                        {
                            // Example: FaceRegions alone, with two named regions and both export
                            // settings on, also writes Keywords in this pass.
                            metadataSections |= MetadataSections.Keywords;
                        }
                    }

                    // A GeoCoords request writes the position, the address built from the image
                    // and the location title together.
                    if ((metadataSections & MetadataSections.GeoCoords) == MetadataSections.GeoCoords)
                    {
                        Logger.Debug("Updating GeoCoords");
                        var gpsPostion = nordetiaImage.BuildGPSPosition();
                        Logger.Debug("Writing updated GeoCoords: Lat=>{0}; Lon=>{1}", gpsPostion.Latitude.DegreesMinutesSeconds,
                            gpsPostion.Longitude.DegreesMinutesSeconds);
                        metadataWriter.UpdateGpsLocation(gpsPostion, nordetiaImage.BuildAddress());

                        //Title
                        Logger.Debug("Updating LocationTitle to '{0}'",
                            string.IsNullOrWhiteSpace(nordetiaImage.LocationTitle) ? "<empty>" : nordetiaImage.LocationTitle);
                        metadataWriter.UpdateLocationTitle(nordetiaImage.LocationTitle);
                    }

                    if ((metadataSections & MetadataSections.Keywords) == MetadataSections.Keywords)
                    {
                        Logger.Debug("Updating Keywords..");
                        var keywords = new List<string>();

                        // Keyword links whose keyword record is not found are skipped without an
                        // error.
                        foreach (var keyword in nordetiaImage.NordetiaImageKeywords)
                        {
                            var k = keywordService.Find(keyword.KeywordId);
                            if (k != null)
                                keywords.Add(k.Text);
                        }

                        if ((settings.ExportKeywords ?? false) &&
                            settings.ExportNamesAsKeywords &&
                            mwgRegions?.RegionList != null &&
                            mwgRegions.RegionList.Count > 0)
                        {
                            IEnumerable<string> regionNames = mwgRegions.RegionList.Select(mwg => mwg.Name);
                            foreach (var name in regionNames)
                            {
                                // A name is appended only when no existing keyword matches it
                                // ignoring case. Example: keyword "anna" and region "Anna" give
                                // one entry.
                                if (!keywords.Any(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)))
                                    keywords.Add(name);
                            }
                        }

                        // Judged against requestedSections. When Keywords was only added above
                        // because of named regions, the count is already above zero and the write
                        // goes ahead.
                        if (ShouldWriteKeywordTags(requestedSections, keywords.Count))
                        {
                            metadataWriter.UpdateKeywords(keywords.ToArray());
                            Logger.Debug("Wrote {0} keywords", keywords.Count);
                        }
                        else
                        {
                            Logger.Debug("Skipping empty keyword write for imageId {0} so existing file keywords are not cleared",
                                nordetiaImage.Id);
                        }
                    }
                }


                if ((metadataSections & MetadataSections.DateTimeTaken) == MetadataSections.DateTimeTaken)
                {
                    Logger.Debug("Updating DateTaken to '{0}'",
                        nordetiaImage.ImageDate.HasValue ? nordetiaImage.ImageDate.Value.ToString("s") : "<empty>");
                    // A null ImageDate is passed through unchanged to the writer.
                    metadataWriter.UpdateDateTimeTaken(nordetiaImage.ImageDate);
                }

                if ((metadataSections & MetadataSections.Title) == MetadataSections.Title)
                {
                    Logger.Debug("Updating Title to '{0}'",
                        string.IsNullOrEmpty(nordetiaImage.Title) ? "<empty>" : nordetiaImage.Title);
                    metadataWriter.UpdateTitle(nordetiaImage.Title);
                }

                if ((metadataSections & MetadataSections.Description) == MetadataSections.Description)
                {
                    Logger.Debug("Updating Description to '{0}'",
                        string.IsNullOrEmpty(nordetiaImage.Description) ? "<empty>" : nordetiaImage.Description);
                    metadataWriter.UpdateDescription(nordetiaImage.Description);
                }

                if ((metadataSections & MetadataSections.Author) == MetadataSections.Author)
                {
                    Logger.Debug("Updating Author to '{0}'",
                        string.IsNullOrEmpty(nordetiaImage.Author) ? "<empty>" : nordetiaImage.Author);
                    metadataWriter.UpdateAuthor(nordetiaImage.Author);
                }

                if ((metadataSections & MetadataSections.Copyright) == MetadataSections.Copyright)
                {
                    Logger.Debug("Updating Copyright to '{0}'",
                        string.IsNullOrEmpty(nordetiaImage.Copyright) ? "<empty>" : nordetiaImage.Copyright);
                    metadataWriter.UpdateCopyright(nordetiaImage.Copyright);
                }

                if ((metadataSections & MetadataSections.Orientation) == MetadataSections.Orientation)
                {
                    //Update the orientation
                    var orientation = (Core.Imaging.Metadata.MetadataEnums.Orientations)nordetiaImage.ExifOrientation;
                    Logger.Debug("Updating Orientation to '{0}'", orientation);
                    metadataWriter.UpdateOrientation(orientation);
                }

                // Determine the non-destructive metadata mode. When enabled, all metadata changes are written
                // as XMP into a sidecar file (.xmp) instead of modifying the original image file in-place.
                // This preserves the original file byte-for-byte.
                var nonDestructiveMetadataMode = settings.NonDestructiveMetadataMode ?? false;
                // The stored integer is cast to SidecarNamingMode, defaulting to 0 when the
                // setting is unset.
                var sidecarNamingMode = (IOUtilities.SidecarNamingMode)(settings.SidecarNamingConvention ?? 0);
                var isVideoFile = nordetiaImage.Type == ImageFileType.Video;
                var isJpegFile = nordetiaImage.Type == ImageFileType.Jpeg;
                var preferXmpSidecar = nordetiaImage.Type.IsFeatureMetadataSupported(MetadataFeatures.WriteXmpSidecar);
                // In normal mode, a JPEG that already has a sidecar also has that sidecar updated,
                // in addition to the embedded writes.
                var usesExistingXmpSidecar = !nonDestructiveMetadataMode
                    && isJpegFile
                    && IOUtilities.ResolveExistingXmpSidecar(absoluteFilePath, sidecarNamingMode) != null;
                // Set when an earlier pass flagged the image MetadataSidecarFallback. Such JPEGs
                // skip embedded writes and are written to the sidecar only.
                var isMakerNotesXmpSidecarFallback = !nonDestructiveMetadataMode
                    && nordetiaImage.MetadataSidecarFallback
                    && isJpegFile;
                // Any one of the four conditions routes the commit through a sidecar.
                var useSidecarMetadataPath = nonDestructiveMetadataMode
                    || preferXmpSidecar
                    || usesExistingXmpSidecar
                    || isMakerNotesXmpSidecarFallback;

                if (isMakerNotesXmpSidecarFallback)
                {
                    Logger.Info("Skipping embedded metadata write for imageId {0}; MakerNotes fallback uses the XMP sidecar",
                        nordetiaImage.Id);
                }

                // -------------------------------------------------------
                // WRITE: Commit metadata to file with timing-safe retry.
                // In non-destructive mode, we always take the XMP-only path:
                // we skip EXIF/embedded XMP commits entirely and call CommitXmpSidecar to write a .xmp next to the image.
                // The original file is not modified.
                // In normal (destructive) mode, we attempt EXIF first, then embedded XMP.
                // Transient lock/contention conditions are retried with delay before
                // surfacing as write failures.
                // -------------------------------------------------------
                var write = false;
                // write holds the result of the last commit, while writeFailure records whether
                // any required commit failed. Success later needs write true and writeFailure
                // false.
                var writeFailure = false;
                var exifChanged = false;

                // Each attempt resets the flags and the provider's last failure, then reruns every
                // commit for this file.
                for (var writeAttempt = 1; writeAttempt <= MetadataWriteMaxAttempts; writeAttempt++)
                {
                    writeFailureInfo?.ClearLastWriteFailure();
                    write = true;
                    writeFailure = false;

                    // EXIF write -> embedded XMP write
                    exifChanged = false;
                    // Set when an embedded JPEG commit fails for a MakerNotes reason. A successful
                    // sidecar write in the same attempt then forgives that failure.
                    var makerNotesEmbeddedWriteFailure = false;
                    if (!isMakerNotesXmpSidecarFallback)
                    {
                        if (!nonDestructiveMetadataMode && nordetiaImage.Type.IsFeatureMetadataSupported(MetadataFeatures.WriteExif))
                        {
                            // exifChanged from this commit is passed to the XMP commits that
                            // follow.
                            write = metadataWriter.CommitExif(absoluteFilePath, out exifChanged);
                            if (!write)
                            {
                                writeFailure = true;
                                // Repair and a second commit are tried only for non-transient
                                // failures. Transient ones are left to the retry loop.
                                if (!IsTransientFailure(writeFailureInfo))
                                {
                                    //Failed to write meta-data. Try repairing the file then write again
                                    var metadataRepairService = Mvx.IoCProvider.Resolve<IMetadataRepairService>();
                                    metadataRepairService.AttemptMetadataRepair(absoluteFilePath);
                                    write = metadataWriter.CommitExif(absoluteFilePath, out exifChanged);
                                }

                                if (!write)
                                {
                                    Logger.Warn("Unable to write EXIF meta-data!");
                                    if (nordetiaImage.Type == ImageFileType.Jpeg && IsMakerNotesFailure(writeFailureInfo))
                                        makerNotesEmbeddedWriteFailure = true;
                                }
                                else
                                {
                                    // The second commit after repair succeeded, so the EXIF
                                    // failure no longer counts.
                                    writeFailure = false;
                                }
                            }
                        }

                        if (!nonDestructiveMetadataMode && nordetiaImage.Type.IsFeatureMetadataSupported(MetadataFeatures.WriteEmbeddedXmp))
                        {
                            // Embedded XMP is committed even after an EXIF failure. Its success
                            // sets write but leaves writeFailure set, so an earlier EXIF failure
                            // is not hidden.
                            write = metadataWriter.CommitXMPInPlace(absoluteFilePath, exifChanged, metadataDate);
                            if (!write)
                            {
                                writeFailure = true;
                                if (nordetiaImage.Type == ImageFileType.Jpeg && IsMakerNotesFailure(writeFailureInfo))
                                    makerNotesEmbeddedWriteFailure = true;
                            }
                        }
                    }

                    if (useSidecarMetadataPath)
                    {
                        // --- XMP SIDECAR PATH: commit cached metadata into a .xmp sidecar file ---
                        var sidecarPath = IOUtilities.ChooseXmpSidecarWritePath(absoluteFilePath, sidecarNamingMode, isVideoFile);
                        // Checked before the commit, so the creation time is copied only when this
                        // write creates the sidecar.
                        var sidecarPreexisted = File.Exists(sidecarPath);
                        var sidecarWritten = metadataWriter.CommitXmpSidecar(sidecarPath, exifChanged, metadataDate);
                        if (sidecarWritten)
                        {
                            write = true; // At least one metadata target wrote successfully.
                            // Only a MakerNotes embedded failure is forgiven by a sidecar success,
                            // and the image is flagged so later passes go straight to the sidecar.
                            // Other embedded failures still count.
                            if (makerNotesEmbeddedWriteFailure)
                            {
                                writeFailure = false;
                                nordetiaImage.MetadataSidecarFallback = true;
                                Logger.Info("MakerNotes JPEG kept on XMP sidecar for imageId {0}", nordetiaImage.Id);
                            }
                            // Preserve the associated media's creation time on the sidecar only when it is first created.
                            if (!sidecarPreexisted)
                            {
                                var preserveMetadataOnlyCreationTime = IOUtilities.GetFileCreationTimeUtc(absoluteFilePath);
                                // DateTime.MinValue or earlier is treated as unknown, and the
                                // sidecar keeps its own creation time.
                                if (preserveMetadataOnlyCreationTime > DateTime.MinValue)
                                {
                                    IOUtilities.SetFileCreationTimeUtc(sidecarPath, preserveMetadataOnlyCreationTime);
                                }
                            }
                        }
                        else
                        {
                            writeFailure = true;
                        }
                    }

                    // Retry only for transient lock/contention failures.
                    if (!writeFailure || !IsTransientFailure(writeFailureInfo) || writeAttempt >= MetadataWriteMaxAttempts)
                    {
                        break;
                    }

                    Logger.Info("Metadata write hit transient lock for imageId {0} (attempt {1}/{2}); retrying in {3}ms",
                        nordetiaImage.Id, writeAttempt, MetadataWriteMaxAttempts, MetadataWriteRetryDelayMs * writeAttempt);
                    await Task.Delay(MetadataWriteRetryDelayMs * writeAttempt);
                }

                // If a MakerNotes issue blocked embedded metadata on a JPEG, retry once with a non-destructive XMP sidecar.
                // This preserves MakerNotes by avoiding rewrites inside the image bytes. Ignore if metadata already
                // committed to an XMP sidecar (which already isolates the original image).
                if (writeFailure && !useSidecarMetadataPath && !nonDestructiveMetadataMode && nordetiaImage.Type == ImageFileType.Jpeg
                    && IsMakerNotesFailure(writeFailureInfo))
                {
                    // Runs at most once, after the loop, and only when no sidecar was used for
                    // this file. The path is chosen as for a non-video file.
                    var fallbackSidecarPath = IOUtilities.ChooseXmpSidecarWritePath(absoluteFilePath, sidecarNamingMode, false);
                    Logger.Info("Embedded write failed with MakerNotes issue for imageId {0}; falling back to XMP sidecar '{1}'",
                        nordetiaImage.Id, fallbackSidecarPath);
                    var sidecarPreexisted = File.Exists(fallbackSidecarPath);
                    var fallbackWrite = metadataWriter.CommitXmpSidecar(fallbackSidecarPath, exifChanged, metadataDate);
                    if (fallbackWrite)
                    {
                        write = true;
                        writeFailure = false;
                        useSidecarMetadataPath = true;
                        if (!sidecarPreexisted)
                        {
                            var preserveMetadataOnlyCreationTime = IOUtilities.GetFileCreationTimeUtc(absoluteFilePath);
                            if (preserveMetadataOnlyCreationTime > DateTime.MinValue)
                            {
                                IOUtilities.SetFileCreationTimeUtc(fallbackSidecarPath, preserveMetadataOnlyCreationTime);
                            }
                        }
                        // The flag is saved by the UpdateAsync call in the integrity block below,
                        // and only if that block is reached.
                        nordetiaImage.MetadataSidecarFallback = true;
                        Logger.Info("MakerNotes sidecar fallback succeeded for imageId {0}", nordetiaImage.Id);
                    }
                    else
                    {
                        writeFailure = true;
                        Logger.Warn("MakerNotes sidecar fallback also failed for imageId {0}", nordetiaImage.Id);
                    }
                }

                // Any other combination skips the integrity work and falls through to the failure
                // classification after finally.
                if (write && !writeFailure)
                {
                    Logger.Debug("Metadata written sucessfully. Ensuring File integrity..");
                    //File integrity verify is free! We should know about and fix any modifications
                    //caused by the metadata writer
                    var passedIntegrityTest = true;

                    // The type is re-detected from the file on disk. A mismatch with the stored
                    // type fails integrity, keeps the stored hash and produces a failure result.
                    var fileType = imageFileUtilities.GetImageFileType(absoluteFilePath);

                    if (fileType != nordetiaImage.Type)
                    {
                        //Do not update the image data hash as a serious error has occurred!
                        Logger.Warn("File types differed!?. Corrupted image detected");
                        passedIntegrityTest = false; //At least FAIL the integrity test..!
                    }

                    string pixelHash = nordetiaImage.PixelHash;
                    if (passedIntegrityTest)
                    {
                        // Embedded EXIF/XMP writes change header/container bytes, so the stored image
                        // fingerprint must be refreshed even when pixel data is unchanged.
                        var embeddedMetadataWritten = !isMakerNotesXmpSidecarFallback
                            && !nonDestructiveMetadataMode
                            && nordetiaImage.Type.IsFeatureMetadataSupported(MetadataFeatures.WriteEmbeddedXmp);

                        if (embeddedMetadataWritten)
                        {
                            Logger.Debug("Checking if image hash modified due to metadata write..");
                            //Check uncompressed pixel data hash (may have been changed
                            // if IM or other corrupted the jpg pixel structure when writing)
                            using (var imageStream = File.OpenRead(absoluteFilePath))
                            {
                                try
                                {
                                    imageStream.Seek(0, SeekOrigin.Begin);
                                    pixelHash = ImageUtils.CalculatePixelDataMD5Hash(imageStream, fileType)
                                        .FormatAsHexString();
                                }
                                catch (Exception ex)
                                {
                                    // An exception while hashing is treated as a failed integrity
                                    // check, so it becomes a failure result instead of reaching
                                    // the outer catch.
                                    passedIntegrityTest = false;
                                    Logger.Warn(ex,
                                        "File integrity check failure. Perhaps the meta-data writer corrupted the file!?");
                                }
                            }
                        }
                    }


                    if (passedIntegrityTest)
                    {
                        // ForceCreateNew saves the hash and timestamps in their own scope,
                        // independent of any ambient one. RefreshEntitiesInParentScope then brings
                        // the parent scope's copy of the image up to date.
                        using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                        {
                            //Update to new pixel structure
                            if (pixelHash != nordetiaImage.PixelHash)
                            {
                                Logger.Info("Metadata writing modified the pixel structure of the image! Updating local hash value..");
                                nordetiaImage.PixelHash = pixelHash;
                            }

                            nordetiaImage.ImageMetadataDate = metadataDate;
                            await nordetiaImageService.UpdateAsync(nordetiaImage, false);
                            // Last-write times are read after the write, so the stored values
                            // match the modified files. The sidecar time is stored only when a
                            // sidecar path was used.
                            imageFile.FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(absoluteFilePath);
                            if (useSidecarMetadataPath)
                                imageFile.SidecarFileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(
                                    IOUtilities.ChooseXmpSidecarWritePath(absoluteFilePath, sidecarNamingMode, isVideoFile));
                            imageFileService.Update(imageFile);
                            await SqliteBusyRetry.RunAsync(
                                () => dbContextScope.SaveChangesAsync(),
                                Logger,
                                "NordetiaImageMetadataWriter WriteImageFileMetadata");
                            dbContextScope.RefreshEntitiesInParentScope(new List<NordetiaImage> {nordetiaImage});
                        }

                        fileWriteResult.Success = true;
                        return fileWriteResult;
                    }

                    Logger.Debug($"File Integrity OK: {passedIntegrityTest}");
                }

                #endregion Activity 1 - Update meta-data
            }
            catch (Exception ex)
            {
                // Exceptions that look lock-related become transient FileLocked results, which
                // keep the image dirty. All others become UnexpectedError, and neither case
                // rethrows.
                if (IsTransientException(ex))
                {
                    Logger.Info(ex, "Transient error while writing image metadata for imageId {0}. Will keep dirty and retry later.", nordetiaImage.Id);
                    fileWriteResult.FailureCategory = "FileLocked";
                    fileWriteResult.FailureMessage = ex.Message;
                    fileWriteResult.IsTransient = true;
                }
                else
                {
                    Logger.Error(ex, "Unexpected error while writing image metadata for imageId {0}. Metadata writing probably failed..", nordetiaImage.Id);
                    fileWriteResult.FailureCategory = "UnexpectedError";
                    fileWriteResult.FailureMessage = ex.Message;
                }
            }
            finally
            {
                lockedFilesList.ReleaseImageFile(library, nordetiaImage, imageFile);
            }

            // A result still without a category, after a failed commit or a failed integrity
            // check, takes the provider's last failure or the generic defaults.
            if (string.IsNullOrWhiteSpace(fileWriteResult.FailureCategory))
            {
                fileWriteResult.FailureCategory = writeFailureInfo?.LastWriteFailureCategory ?? "MetadataWriteFailed";
                fileWriteResult.FailureMessage = writeFailureInfo?.LastWriteFailureMessage ?? "Metadata write failed";
            }

            // Text can also make a result transient. Example: a message containing "sharing
            // violation" is transient even without the FileLocked category.
            if (!fileWriteResult.IsTransient)
                fileWriteResult.IsTransient = IsTransientFailureCategory(fileWriteResult.FailureCategory)
                    || IsTransientFailureMessage(fileWriteResult.FailureMessage);

            // Recomputed after the attempt, so the value reflects any change the write made to the
            // file.
            fileWriteResult.SourceLastWriteTimeUtc = Max(
                IOUtilities.GetFileLastWriteTimeUtc(absoluteFilePath),
                imageFile.FileLastWriteTimeUtc);

            return fileWriteResult;
        }

        /// <summary>
        /// Returns true when a metadata write failure is likely caused by at-that-moment locked source/sidecar files.
        /// </summary>
        private static bool IsTransientFailure(Nordetia.Core.Services.Imaging.IImageMetadataWriteFailureInfoProvider failureInfoProvider)
        {
            // With no provider, no failure counts as transient.
            if (failureInfoProvider == null)
                return false;

            if (IsTransientFailureCategory(failureInfoProvider.LastWriteFailureCategory))
                return true;

            return IsTransientFailureMessage(failureInfoProvider.LastWriteFailureMessage);
        }

        /// <summary>
        /// True for the FileMissing category, ignoring case, or for a message containing one of
        /// three phrases, also compared ignoring case. Null or blank input gives false.
        /// </summary>
        public static bool LooksLikeFileMissingWriteFailure(string category, string message)
        {
            if (IsFileMissingFailure(category))
                return true;

            if (string.IsNullOrWhiteSpace(message))
                return false;

            return message.IndexOf("file not found", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Could not find", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("No such file", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A null or blank category is never a missing-file failure.
        /// </summary>
        private static bool IsFileMissingFailure(string category)
        {
            return !string.IsNullOrWhiteSpace(category)
                && string.Equals(category, FileMissingFailureCategory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the FileLocked category, compared ignoring case, is transient. Null or blank gives
        /// false.
        /// </summary>
        private static bool IsTransientFailureCategory(string category)
        {
            return !string.IsNullOrWhiteSpace(category)
                && string.Equals(category, "FileLocked", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches the MalformedMakerNotes category or MakerNotes wording in the message, ignoring
        /// case. A null provider or blank message gives false.
        /// </summary>
        private static bool IsMakerNotesFailure(Nordetia.Core.Services.Imaging.IImageMetadataWriteFailureInfoProvider failureInfoProvider)
        {
            if (failureInfoProvider == null)
                return false;

            if (string.Equals(failureInfoProvider.LastWriteFailureCategory, "MalformedMakerNotes", StringComparison.OrdinalIgnoreCase))
                return true;

            var message = failureInfoProvider.LastWriteFailureMessage;
            if (string.IsNullOrWhiteSpace(message))
                return false;

            return message.IndexOf("MakerNotes", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Maker notes", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("makernotes", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// "locked" counts only when "file" also appears. Example: "The file is locked" is
        /// transient, but "Account locked" is not.
        /// </summary>
        private static bool IsTransientFailureMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            return message.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("sharing violation", StringComparison.OrdinalIgnoreCase) >= 0
                || (message.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    message.IndexOf("file", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// IO and access exceptions are transient by message text or by two specific HResult
        /// values. Any exception type is transient when its message matches, and inner exceptions
        /// are checked recursively down the chain.
        /// </summary>
        private static bool IsTransientException(Exception ex)
        {
            if (ex == null)
                return false;

            if (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (IsTransientFailureMessage(ex.Message))
                    return true;

                if (ex.HResult == unchecked((int)0x80070020) ||
                    ex.HResult == unchecked((int)0x80070021))
                    return true;
            }

            return IsTransientFailureMessage(ex.Message)
                || (ex.InnerException != null && IsTransientException(ex.InnerException));
        }

        internal static bool IsFullMetadataRewrite(MetadataSections sections)
        {
            return (sections & (MetadataSections.FaceRegions
                | MetadataSections.GeoCoords
                | MetadataSections.Keywords
                | MetadataSections.DateTimeTaken
                | MetadataSections.Title
                | MetadataSections.Description
                | MetadataSections.Author
                | MetadataSections.Copyright))
                == (MetadataSections.FaceRegions
                    | MetadataSections.GeoCoords
                    | MetadataSections.Keywords
                    | MetadataSections.DateTimeTaken
                    | MetadataSections.Title
                    | MetadataSections.Description
                    | MetadataSections.Author
                    | MetadataSections.Copyright);
        }

        /// <summary>
        /// A non-empty list always writes. An empty list writes only for a targeted Keywords
        /// request. Example: Keywords|Title with zero keywords writes an empty list and clears the
        /// file's keywords, while a full rewrite with zero keywords skips the write.
        /// </summary>
        internal static bool ShouldWriteKeywordTags(MetadataSections originalSections, int keywordCount)
        {
            if (keywordCount > 0)
                return true;

            if ((originalSections & MetadataSections.Keywords) != MetadataSections.Keywords)
                return false;

            // If keyword was explicitly included (targeted keyword write) but ended up empty anyway,
            // include an empty write so stale keywords are cleared. Full rewrites should still refresh
            // the file without forcing a destructive empty keyword packet.
            return !IsFullMetadataRewrite(originalSections);
        }

        /// <summary>
        /// Same rule as ShouldWriteKeywordTags, applied to face regions and the FaceRegions flag.
        /// </summary>
        internal static bool ShouldWriteFaceRegionTags(MetadataSections originalSections, int regionCount)
        {
            if (regionCount > 0)
                return true;

            if ((originalSections & MetadataSections.FaceRegions) != MetadataSections.FaceRegions)
                return false;

            return !IsFullMetadataRewrite(originalSections);
        }

        /// <summary>
        /// Resets every failure field except MetadataWriteFailureCount, which keeps its running
        /// total.
        /// </summary>
        private static void ClearMetadataWriteFailure(NordetiaImage nordetiaImage)
        {
            nordetiaImage.MetadataWriteFailed = false;
            nordetiaImage.MetadataWriteFailureCategory = null;
            nordetiaImage.MetadataWriteFailureMessage = null;
            nordetiaImage.MetadataWriteFailedOn = null;
            nordetiaImage.MetadataWriteFailedSections = MetadataSections.None;
            nordetiaImage.MetadataWriteFailureSourceLastWriteTimeUtc = null;
        }

        /// <summary>
        /// A null argument yields the other one, two nulls give null, and equal values return a.
        /// </summary>
        private static DateTime? Max(DateTime? a, DateTime? b)
        {
            if (!a.HasValue)
                return b;

            if (!b.HasValue)
                return a;

            return a.Value >= b.Value ? a : b;
        }

        /// <summary>
        /// Keeps the first maxLength characters, and null or short strings pass through. Example: a
        /// 2500-character message with maxLength 2000 keeps characters 0 to 1999.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value;

            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Per-file outcome handed from the per-file overload to the image-level loop. Every
        /// failure leaves that overload with a non-empty category.
        /// </summary>
        private class MetadataFileWriteResult
        {
            public bool Success { get; set; }
            public bool IsTransient { get; set; }
            public string FailureCategory { get; set; }
            public string FailureMessage { get; set; }
            /// <summary>
            /// The later of the disk and stored last-write times. The image-level loop keeps the
            /// maximum across files that failed hard.
            /// </summary>
            public DateTime? SourceLastWriteTimeUtc { get; set; }
        }
    }
}
