using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Utility;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.FileProcessing
{
    public class NordetiaImageFileProcessor : DataAwareServiceBase, INordetiaImageFileProcessor
    {
        private IFaceService faceService;
        private IPeopleService peopleService;
        private IThumbnailService thumbnailService;
        private IFaceRecognitionService faceRecognitionService;
        private IFaceTemplateService faceTemplateService;
        private IFaceReconciliationService faceReconciliationService;
        private IImageMetadataReader imageMetadataReader;
        private INordetiaImageService nordetiaImageService;
        private ILocationApi locationApi;
        private INordetiaImageKeywordService nordetiaImageKeywordService;
        private IKeywordService keywordService;
        private ISuggestionService suggestionService;
        private IEntityChangeTracker entityChangeTracker;
        private ISettingsService settingsService;
        private ILicenseManagerService licenseManagerService;
        private string previousFile = "";
        private bool submitSdkFaces = true;

        public NordetiaImageFileProcessor(IDbContextScopeFactory dbContextScopeFactory,
            IFaceService faceService,
            IPeopleService peopleService,
            IThumbnailService thumbnailService,
            IFaceRecognitionService faceRecognitionService,
            IFaceTemplateService faceTemplateService,
            IFaceReconciliationService faceReconciliationService,
            IImageMetadataReader imageMetadataReader,
            INordetiaImageService nordetiaImageService,
            ILocationApi locationApi,
            INordetiaImageKeywordService nordetiaImageKeywordService,
            IKeywordService keywordService,
            ISuggestionService suggestionService,
            ISettingsService settingsService,
            ILicenseManagerService licenseManagerService) 
                : base (dbContextScopeFactory, "INordetiaImageFileProcessor")
        {
            this.faceService = faceService;
            this.peopleService = peopleService;
            this.thumbnailService = thumbnailService;
            this.faceRecognitionService = faceRecognitionService;
            this.faceTemplateService = faceTemplateService;
            this.faceReconciliationService = faceReconciliationService;
            this.imageMetadataReader = imageMetadataReader;
            this.nordetiaImageService = nordetiaImageService;
            this.locationApi = locationApi;
            this.nordetiaImageKeywordService = nordetiaImageKeywordService;
            this.keywordService = keywordService;
            this.suggestionService = suggestionService;
            this.settingsService = settingsService;
            this.licenseManagerService = licenseManagerService;
        }

        /// <summary>
        /// Create records in the Application data store that match the "Regioninfo" contained in an image's XMP metadata 
        /// </summary>
        public async Task<NordetiaImage> ProcessNordetiaImage(ImageFileOperationResult imageFileOperationResult,
            ImageFaceDetectionResult imageFaceDetectionResult, bool submitSdkFaces = true, FaceScanMode faceScanMode = FaceScanMode.AddNewFaces, bool forceRescan = false)
        {
            NordetiaImage nordetiaImage = imageFileOperationResult.NordetiaImage;
            ImageFile imageFile = imageFileOperationResult.ImageFile;
            // The flag is kept in a field. ProcessJalroliaImage and the face helpers read the
            // value left by the most recent call here, or true if this method was never called.
            this.submitSdkFaces = submitSdkFaces;
            Logger.Debug("ProcessNordetiaImage(Id=>{0}; Path=>{1})", nordetiaImage.Id, imageFile.Path);
            Logger.Info("======= STARTED PROCESSING FILE ======");
            // A tracker is resolved for each call and stored in a field, so the helpers in this
            // class report into the tracker of the image currently being processed.
            entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            string absoluteFilePath = imageFile.GetAbsoluteFilePath();
            string[] validFaceIds = new string[0];
            // The scope is joined rather than forced new, so a caller's open scope and its pending
            // changes are saved together by the SaveChanges below.
            using (IDbContextScope dbContextScope = DbContextScopeFactory.Create (DbContextScopeOption.JoinExisting))
            {
                NordetiaDataContext dbContext = dbContextScope.DbContexts.Get<NordetiaDataContext>();
                // Ensure entity context tracking has a reference to NordetiaImage.
                dbContext.Attach(nordetiaImage);

                //metadata from the API is not attached to the database context,
                //and we need to know if certain settings (title and description)
                //was changed from metadata changes.

                string originalTitle = nordetiaImage.Title;
                string originalDescription = nordetiaImage.Description;
                string originalAuthor = nordetiaImage.Author;
                string originalCopyright = nordetiaImage.Copyright;
                string originalLocationTitle = nordetiaImage.LocationTitle;
                DateTime? originalImageDate = nordetiaImage.ImageDate;
                bool originalHasDateDiscrepancy = nordetiaImage.HasDateDiscrepancy;
                DateTime? originalAlternateImageDate = nordetiaImage.AlternateImageDate;

                Logger.Debug("Date merge initial state for imageId {0}: OriginalImageDate={1}, OriginalHasDateDiscrepancy={2}, OriginalAlternateImageDate={3}",
                    nordetiaImage.Id,
                    originalImageDate.HasValue ? originalImageDate.Value.ToString("o") : "<null>",
                    originalHasDateDiscrepancy,
                    originalAlternateImageDate.HasValue ? originalAlternateImageDate.Value.ToString("o") : "<null>");

                bool titleChanged = false;
                bool descriptionChanged = false;
                bool authorChanged = false;
                bool copyrightChanged = false;
                bool locationTitleChanged = false;
                // A user-set value that is implausible pseudo-text (e.g. a camera MakerNotes binary
                // mis-read back as a text string) is cleared by the cleaners below. Tracking that here lets
                // the cleared fields be marked dirty so SyncMetadata writes the empty value back to the file,
                // rather than the entity-change builder skipping unchanged fields and leaving the bad text.
                bool discardedImplausibleUserText = false;

                Logger.Debug("Reading image metadata..");

                imageMetadataReader.Initialize(absoluteFilePath);
                ImageMetadata imageMetadata = imageMetadataReader.LoadAllMetadata();
                if (imageMetadata != null)
                {
                    if (imageMetadata.ExifOrientation != nordetiaImage.ExifOrientation)
                    {
                        Logger.Debug("ExifOrientation mismatch: DB={0}, File={1}. Updating.", nordetiaImage.ExifOrientation, imageMetadata.ExifOrientation);
                        nordetiaImage.ExifOrientation = imageMetadata.ExifOrientation;
                    }

                    var metaDataFaceRegions = imageMetadata.BuildMetadataFaceRegions(nordetiaImage).ToArray();

                    FaceDetectionResult[] apiFaces = null;

                    if (imageFaceDetectionResult.JobStatus == JobStatus.Done)
                    {
                        // A null Faces makes reconciliation run as if the detection job had
                        // produced no faces.
                        apiFaces = imageFaceDetectionResult.Faces;
                    }

                    ApiFaceReconciliationResult apiFaceReconciliationResult = faceReconciliationService.ReconcileApiFaces(nordetiaImage, apiFaces);

                    apiFaces = apiFaceReconciliationResult.DesiredApiFaces;

                    // In ExistingFacesOnly mode, detections are narrowed before metadata
                    // reconciliation. For a rescan (Version above 1), the stored faces also take
                    // part in the filter. A new image is filtered against metadata regions only.
                    if (faceScanMode == FaceScanMode.ExistingFacesOnly)
                    {
                        if (nordetiaImage.Version > 1)
                        {
                            ICollection<Face> dbFaces = await faceService.GetFacesByNordetiaImage(nordetiaImage.Id);
                            apiFaces = ExistingFacesOnlyFilter.Filter(apiFaces, dbFaces.ToArray(), metaDataFaceRegions);
                            Logger.Debug($"FaceScanMode.ExistingFacesOnly (rescan): Filtered API faces from {apiFaceReconciliationResult.DesiredApiFaces?.Length ?? 0} to {apiFaces?.Length ?? 0}");
                        }
                        else
                        {
                            apiFaces = ExistingFacesOnlyFilter.Filter(apiFaces, null, metaDataFaceRegions);
                            Logger.Debug($"FaceScanMode.ExistingFacesOnly (new): Filtered API faces from {apiFaceReconciliationResult.DesiredApiFaces?.Length ?? 0} to {apiFaces?.Length ?? 0}");
                        }
                    }

                    MetadataFaceReconciliationResult reconcilationResult = faceReconciliationService.ReconcileMetadataFaces(nordetiaImage, metaDataFaceRegions, apiFaces);

                    Logger.Debug("NordetiaImage.Version => {0}, Processed => {1}", nordetiaImage.Version, nordetiaImage.Processed);

                    // Decide whether this is the initial metadata pass
                    // by checking whether ANY face entities exist for this image.
                    ICollection<Face> existingFaces = await faceService.GetFacesByNordetiaImage(nordetiaImage.Id);
                    // The first pass is detected from the database, not from Version or Processed.
                    // Any stored face, even a deleted one if GetFacesByNordetiaImage returns those,
                    // sends the image down the reconciliation path instead of the create path.
                    bool isFirstProcessingPass = !existingFaces.Any();

                    if (!isFirstProcessingPass)
                    {
                        // --- Subsequent pass: full face reconciliation ---
                        validFaceIds = await ReconcileNordetiaImageFaces(nordetiaImage, absoluteFilePath,
                            imageFileOperationResult.ModificationType, reconcilationResult, faceScanMode, forceRescan);
                    }
                    else
                    {
                        // --- First processing pass only ---
                        // Create face entities straight from the metadata + API matches.
                        await CreateEntitiesFromReconciliationMatches(nordetiaImage, reconcilationResult);
                    }

                    await ReconcileKeywordEntitiesFromMetadata(nordetiaImage, imageFileOperationResult.ModificationType, imageMetadata.Tags, entityChangeTracker);

                    await ReconcileLocationMetadata(nordetiaImage, imageFileOperationResult.ModificationType, imageMetadata.GpsPosition, imageMetadata.AddressOfLocationShown);

                    // "mark-as-dirty" user-facing text fields

                    // 1. Auto-clear any user-facing metadata text that the metadata reader flagged as implausible binary
                    //    (e.g. camera MakerNotes misread as a string). Storing null (rather than leaving the junk)
                    //    also keeps it out of saved image metadata and SendTo.

                    //title
                    if (UserMetadataText.HasImplausibleBinaryText(nordetiaImage.Title))
                    {
                        Logger.Warn("Cleared implausible Title on imageId {0} (camera MakerNotes binary imported as text)", nordetiaImage.Id);
                        nordetiaImage.Title = null;
                        titleChanged = true;
                        discardedImplausibleUserText = true;
                    }
                    //description
                    if (UserMetadataText.HasImplausibleBinaryText(nordetiaImage.Description))
                    {
                        nordetiaImage.Description = null;
                        descriptionChanged = true;
                        discardedImplausibleUserText = true;
                    }
                    //author
                    if (UserMetadataText.HasImplausibleBinaryText(nordetiaImage.Author))
                    {
                        nordetiaImage.Author = null;
                        authorChanged = true;
                        discardedImplausibleUserText = true;
                    }
                    //copyright
                    if (UserMetadataText.HasImplausibleBinaryText(nordetiaImage.Copyright))
                    {
                        nordetiaImage.Copyright = null;
                        copyrightChanged = true;
                        discardedImplausibleUserText = true;
                    }
                    //location title
                    if (UserMetadataText.HasImplausibleBinaryText(nordetiaImage.LocationTitle))
                    {
                        nordetiaImage.LocationTitle = null;
                        locationTitleChanged = true;
                        discardedImplausibleUserText = true;
                    }

                    // 2. Apply metadata text only where the record is still empty

                    //location title
                    if (string.IsNullOrWhiteSpace(nordetiaImage.LocationTitle) && !string.IsNullOrWhiteSpace(imageMetadata.LocationTitle))
                    {
                        nordetiaImage.LocationTitle = imageMetadata.LocationTitle;
                        // The location title is flagged only when it really differs from the value
                        // held before processing, compared ordinally. Refilling the same text
                        // after the clear above does not mark the section dirty.
                        if (!string.Equals(originalLocationTitle, nordetiaImage.LocationTitle, StringComparison.Ordinal))
                        {
                            locationTitleChanged = true;
                        }
                    }

                    //title
                    if (!String.IsNullOrWhiteSpace(imageMetadata.Title) && String.IsNullOrWhiteSpace (nordetiaImage.Title))
                    {
                        nordetiaImage.Title = imageMetadata.Title;
                        titleChanged = true;
                    }

                    //description
                    if (!string.IsNullOrWhiteSpace (imageMetadata.Description) && String.IsNullOrWhiteSpace (nordetiaImage.Description))
                    {
                        nordetiaImage.Description = imageMetadata.Description;
                        descriptionChanged = true;
                    }

                    //author
                    if (!string.IsNullOrWhiteSpace(imageMetadata.Author) && String.IsNullOrWhiteSpace(nordetiaImage.Author))
                    {
                        nordetiaImage.Author = imageMetadata.Author;
                        authorChanged = true;
                    }

                    //copyright
                    if (!string.IsNullOrWhiteSpace(imageMetadata.Copyright) && String.IsNullOrWhiteSpace(nordetiaImage.Copyright))
                    {
                        nordetiaImage.Copyright = imageMetadata.Copyright;
                        copyrightChanged = true;
                    } 

                    //dates
                    Logger.Debug("Date merge input for imageId {0}: ExistingImageDate={1}, ExistingHasDateDiscrepancy={2}, ExistingAlternateImageDate={3}, IncomingDateTaken={4}, IncomingHasDateDiscrepancy={5}, IncomingAlternateDateTaken={6}",
                        nordetiaImage.Id,
                        nordetiaImage.ImageDate.HasValue ? nordetiaImage.ImageDate.Value.ToString("o") : "<null>",
                        nordetiaImage.HasDateDiscrepancy,
                        nordetiaImage.AlternateImageDate.HasValue ? nordetiaImage.AlternateImageDate.Value.ToString("o") : "<null>",
                        imageMetadata.DateTaken.HasValue ? imageMetadata.DateTaken.Value.ToString("o") : "<null>",
                        imageMetadata.HasDateDiscrepancy,
                        imageMetadata.AlternateDateTaken.HasValue ? imageMetadata.AlternateDateTaken.Value.ToString("o") : "<null>");

                    // With no stored date, the file's date, discrepancy flag and alternate date
                    // are all copied together, so the three fields always come from the same
                    // source.
                    if (!nordetiaImage.ImageDate.HasValue && imageMetadata.DateTaken.HasValue)
                    {
                        Logger.Debug($"Setting ImageDate from DateTaken: {imageMetadata.DateTaken}");
                        nordetiaImage.ImageDate = imageMetadata.DateTaken;
                        nordetiaImage.HasDateDiscrepancy = imageMetadata.HasDateDiscrepancy;
                        nordetiaImage.AlternateImageDate = imageMetadata.AlternateDateTaken;
                    }
                    else if (nordetiaImage.ImageDate.HasValue && imageMetadata.DateTaken.HasValue)
                    {
                        // When the stored date and the file date differ, the stored ImageDate is
                        // kept, and the file date is recorded only as the alternate. The stored
                        // value is never overwritten here.
                        if (!AreEquivalentDatesForMerge(nordetiaImage.ImageDate.Value, imageMetadata.DateTaken.Value))
                        {
                            Logger.Debug($"Detected alternate date taken value from metadata for imageId {nordetiaImage.Id}. Existing={nordetiaImage.ImageDate}, Incoming={imageMetadata.DateTaken}");

                            // This covers the first time a discrepancy is found. No flag and no
                            // alternate date are stored yet, so the incoming file date becomes the
                            // alternate.
                            if (!nordetiaImage.HasDateDiscrepancy && !nordetiaImage.AlternateImageDate.HasValue)
                            {
                                nordetiaImage.HasDateDiscrepancy = true;
                                nordetiaImage.AlternateImageDate = imageMetadata.DateTaken;
                            }
                            else if (!nordetiaImage.AlternateImageDate.HasValue || AreEquivalentDatesForMerge(nordetiaImage.AlternateImageDate.Value, nordetiaImage.ImageDate.Value))
                            {
                                nordetiaImage.HasDateDiscrepancy = true;
                                nordetiaImage.AlternateImageDate = imageMetadata.DateTaken;
                            }
                        }
                        else if (imageMetadata.HasDateDiscrepancy
                                 && imageMetadata.AlternateDateTaken.HasValue
                                 && !AreEquivalentDatesForMerge(imageMetadata.AlternateDateTaken.Value, nordetiaImage.ImageDate.Value)
                                 && (!nordetiaImage.HasDateDiscrepancy
                                     || !nordetiaImage.AlternateImageDate.HasValue
                                     || AreEquivalentDatesForMerge(nordetiaImage.AlternateImageDate.Value, nordetiaImage.ImageDate.Value)))
                        {
                            // The main date in the file still equals our stored value, but the file
                            // records a differing alternate date that we have not captured yet.
                            Logger.Debug($"Detected in-file date discrepancy matching the DB date for imageId {nordetiaImage.Id}. Existing={nordetiaImage.ImageDate}, InFileAlternate={imageMetadata.AlternateDateTaken}");
                            nordetiaImage.HasDateDiscrepancy = true;
                            nordetiaImage.AlternateImageDate = imageMetadata.AlternateDateTaken;
                        }
                    }

                    Logger.Debug("Date merge output for imageId {0}: ImageDate={1}, HasDateDiscrepancy={2}, AlternateImageDate={3}",
                        nordetiaImage.Id,
                        nordetiaImage.ImageDate.HasValue ? nordetiaImage.ImageDate.Value.ToString("o") : "<null>",
                        nordetiaImage.HasDateDiscrepancy,
                        nordetiaImage.AlternateImageDate.HasValue ? nordetiaImage.AlternateImageDate.Value.ToString("o") : "<null>");
                }

                // Titles and description changes detected from metadata need to be reported back to the SendTo provider so that they can mark titles and descriptions as 
                // needing an update.
                bool fromMetadataChange = imageFileOperationResult.ModificationType == ImageFileModificationType.MetadataDate || imageFileOperationResult.ModificationType == ImageFileModificationType.Other;
                // Dirty sections are queued for write-back only when the file change came from
                // metadata, or when implausible text was cleared. Without the second condition, a
                // cleared field on a new or moved file would never be written back, and the bad
                // text would stay in the file.
                if (fromMetadataChange || discardedImplausibleUserText)
                {
                    MetadataSections dirtySections = MetadataSections.None;
                    if (titleChanged) dirtySections |= MetadataSections.Title;
                    if (descriptionChanged) dirtySections |= MetadataSections.Description;
                    if (authorChanged) dirtySections |= MetadataSections.Author;
                    if (copyrightChanged) dirtySections |= MetadataSections.Copyright;
                    if (locationTitleChanged) dirtySections |= MetadataSections.GeoCoords;
                    // An empty flag set is never queued, so a metadata change that altered no
                    // tracked text adds no write-back entry.
                    if (dirtySections != MetadataSections.None)
                    {
                        entityChangeTracker.AddImageWithDirtyMetadata(nordetiaImage.Id, dirtySections);
                    }
                }

                // picture has been processed
                MarkNewImageMetadataDirtyIfNeeded(nordetiaImage);
                // Processed is set to the current Version, which records that this version of the
                // image has been handled.
                nordetiaImage.Processed = nordetiaImage.Version;
                nordetiaImage.ProcessedDate = DateTime.Now;
                await nordetiaImageService.UpdateAsync(nordetiaImage, false);

                // Commit the trackable unit to storage....
                await SqliteBusyRetry.RunAsync(() => dbContextScope.SaveChangesAsync(), Logger, "ProcessNordetiaImage SaveChanges", 5);
            }

            // Changes are published only after the scope is disposed and saved, so listeners never
            // see entities that were not committed.
            await entityChangeTracker.PublishChangesToDataProvider();

            // The array stays empty on the first pass, and ReconcileNordetiaImageFaces returns the list
            // it builds, so the monitored set is whatever that method produced.
            faceRecognitionService.MonitorForFaceIdChanges(validFaceIds);
            Logger.Info("======= COMPLETED PROCESSING FILE ======");
            return nordetiaImage;
        }

        /// <summary>
        /// Create records in the Application data store that match the "Regioninfo" contained in an image's XMP metadata 
        /// </summary>
        public async Task<NordetiaImage> ProcessJalroliaImage (ImageFaceDetectionResult imageFaceDetectionResult)
		{
			NordetiaImage nordetiaImage = imageFaceDetectionResult.NordetiaImage;
		    ImportableImage importableImage = imageFaceDetectionResult.State as ImportableImage;
			Logger.Debug("ProcessJalroliaImage With ImportData(Id=>{0}; Path=>{1})", nordetiaImage.Id, importableImage.Path);
			Logger.Info("======= STARTED PROCESSING FILE ======");
			entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            // This value is read but not used in this method. Only the submit threshold decides
            // which faces count as valid.
            float minFaceQuality = settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            float minSubmitQuality = settingsService.GetSettings().MinimumSubmitFaceQualityScore;
            string[] validFaceIds = new string[0];
            // Face ids are collected only from finished detection jobs. For any other status the
            // array stays empty, so nothing is submitted or monitored.
            if (imageFaceDetectionResult.JobStatus == JobStatus.Done) 
                validFaceIds = imageFaceDetectionResult
                    .Faces
                    .Where (f => f.IsSuitableForRecognition(minSubmitQuality))
                    .Select (f => f.FaceId).ToArray ();

            if (submitSdkFaces && validFaceIds.Any())
            {
                // This selection uses the same filter as validFaceIds above, so it yields the same
                // ids.
                string[] facesToBeAddedToApi = imageFaceDetectionResult
                    .Faces
                    .Where(f => f.IsSuitableForRecognition(minSubmitQuality))
                    .Select(f => f.FaceId).ToArray();
                if (facesToBeAddedToApi.Any()) await faceRecognitionService.AddFaces(facesToBeAddedToApi);
            }

            using (IDbContextScope dbContextScope = DbContextScopeFactory.Create (DbContextScopeOption.JoinExisting))
			{
                var metaDataFaceRegions = importableImage.FaceRegions.ToArray();
                MetadataFaceReconciliationResult reconcilationResult = faceReconciliationService.ReconcileMetadataFaces(
                    nordetiaImage, 
                    metaDataFaceRegions, 
                    imageFaceDetectionResult.Faces);

				await CreateEntitiesFromReconciliationMatches (nordetiaImage, reconcilationResult);

                // Keywords, description and location are imported only for a new image (Version 1).
                // Re-importing an existing image leaves its keywords, description and address as they are.
                if (nordetiaImage.Version == 1)
                {
                    //process keywords, etc
                    if (importableImage.Tags != null && importableImage.Tags.Any())
                        await ReconcileKeywordEntitiesFromMetadata(nordetiaImage, ImageFileModificationType.None, importableImage.Tags, entityChangeTracker);
                    await ReconcileLocationMetadata(nordetiaImage, ImageFileModificationType.None, importableImage.GpsPosition, importableImage.AddressOfLocationShown);
                    if (!string.IsNullOrWhiteSpace(importableImage.Description))
                        nordetiaImage.Description = importableImage.Description;
                }

                // picture has been processed
                nordetiaImage.Processed = nordetiaImage.Version;
                nordetiaImage.ProcessedDate = DateTime.Now;
                // This guard is also inside MarkNewImageMetadataDirtyIfNeeded, which returns early
                // for any other version.
                if (nordetiaImage.Version == 1) // Only for new image don't mark old images as dirty
                {
                    MarkNewImageMetadataDirtyIfNeeded(nordetiaImage);
                }
                await nordetiaImageService.UpdateAsync(nordetiaImage, false);

                // Commit the trackable unit to storage....
                await SqliteBusyRetry.RunAsync(() => dbContextScope.SaveChangesAsync(), Logger, "ProcessJalroliaImage SaveChanges", 5);
            }

			await entityChangeTracker.PublishChangesToDataProvider();
            if (validFaceIds.Any()) faceRecognitionService.MonitorForFaceIdChanges(validFaceIds);
			Logger.Info("======= COMPLETED PROCESSING FILE ======");
			return nordetiaImage;
        }

        /// <summary>
        /// This marks a newly added image for metadata export, but only when the license allows
        /// export, the export setting is on, and at least one configured section has data.
        /// </summary>
        private void MarkNewImageMetadataDirtyIfNeeded(NordetiaImage nordetiaImage)
        {
            if (nordetiaImage == null || nordetiaImage.Version != 1)
                return;

            var settings = settingsService.GetSettings();
            if (!licenseManagerService.IsFeatureSupported(SupportedFeature.ExportMetadata))
                return;

            if (!settings.ExportImageMetadata)
                return;

            var dirtySections = GetConfiguredMetadataSectionsForNewImage(nordetiaImage, settings);
            if (dirtySections == MetadataSections.None)
                return;

            // MetadataVersion is bumped only when at least one section becomes dirty, so a new
            // image with nothing to export keeps its version.
            nordetiaImage.MetadataVersion++;
            // The sections are ORed into the existing flags, so sections already marked dirty are
            // never cleared here.
            nordetiaImage.DirtyMetadataSections |= dirtySections;
        }

        private MetadataSections GetConfiguredMetadataSectionsForNewImage(NordetiaImage nordetiaImage, Settings settings)
        {
            MetadataSections dirtySections = MetadataSections.None;

            // Only faces with a PersonId count. Unassigned faces never make face regions or name
            // keywords dirty.
            bool hasAssignedFaces = nordetiaImage.Faces.Any(f => f.PersonId.HasValue);
            // Any one of the three face-region formats being enabled is enough. Unset settings
            // count as disabled through GetValueOrDefault.
            if ((settings.ExportMicrosoftFaceRegions.GetValueOrDefault() ||
                 settings.ExportMWGFaceRegions.GetValueOrDefault() ||
                 settings.ExportIPTCFaceRegions.GetValueOrDefault()) &&
                hasAssignedFaces)
            {
                dirtySections |= MetadataSections.FaceRegions;
            }

            if (settings.ExportKeywords.GetValueOrDefault() &&
                (nordetiaImage.NordetiaImageKeywords.Any() || (settings.ExportNamesAsKeywords && hasAssignedFaces)))
            {
                dirtySections |= MetadataSections.Keywords;
            }

            // A single coordinate, any address part, or a location title is enough to mark
            // Location dirty.
            if (settings.ExportGeoCoordinates.GetValueOrDefault() &&
                (nordetiaImage.GpsLatLocation.HasValue ||
                 nordetiaImage.GpsLonLocation.HasValue ||
                 !string.IsNullOrWhiteSpace(nordetiaImage.AddressCountry) ||
                 !string.IsNullOrWhiteSpace(nordetiaImage.AddressRegion) ||
                 !string.IsNullOrWhiteSpace(nordetiaImage.AddressCity) ||
                 !string.IsNullOrWhiteSpace(nordetiaImage.AddressLine) ||
                 !string.IsNullOrWhiteSpace(nordetiaImage.LocationTitle)))
            {
                dirtySections |= MetadataSections.GeoCoords;
            }

            if (settings.ExportDateTimeTaken.GetValueOrDefault() && nordetiaImage.ImageDate.HasValue)
                dirtySections |= MetadataSections.DateTimeTaken;
            if (settings.ExportTitle.GetValueOrDefault() && !string.IsNullOrWhiteSpace(nordetiaImage.Title))
                dirtySections |= MetadataSections.Title;
            if (settings.ExportDescription.GetValueOrDefault() && !string.IsNullOrWhiteSpace(nordetiaImage.Description))
                dirtySections |= MetadataSections.Description;

            return dirtySections;
        }

        /// <summary>Applies unrecognised face and persons tags to the specified NordetiaImage instance, prior to a merge with the original image</summary>
		private async Task CreateEntitiesFromReconciliationMatches(NordetiaImage nordetiaImage, MetadataFaceReconciliationResult reconcilationResult)
        {
            if (reconcilationResult == null) throw new ArgumentNullException("reconcilationResult");
            bool isTraceEnabled = Logger.IsTraceEnabled;
            if (isTraceEnabled)
            {
                Logger.Trace("CreateEntitiesFromReconciliationMatches() Begin");
                Logger.Trace($"Total Faces to Process: {reconcilationResult.AllResults.Length}");
            }

            // Clear the recognition submission queue before the first metadata face in a new file if we've got People count constraint in Trial mode
            if (nordetiaImage.Name != previousFile && licenseManagerService.HasPeopleCountConstraint() && reconcilationResult.AllResults.Length > 0)
            {
                previousFile = nordetiaImage.Name;
                licenseManagerService.PeopleInCache = 0;
            }

            for (int i = 0; i < reconcilationResult.AllResults.Length; i++)
            {
                Logger.Debug($"Processing face Index {i}");
                await CreateEntityFromMetadataApiReconciliationMatch(nordetiaImage, reconcilationResult.AllResults[i]);
            }
            Logger.Trace($"CreateEntitiesFromReconciliationMatches() with {reconcilationResult.AllResults?.Length} Faces End");
        }

        /// <summary>Returns true when a face covering the same detection is already stored for the specified NordetiaImage</summary>
		private async Task<bool> SkipIfSameDetectionAlreadyStored(NordetiaImage nordetiaImage, MetadataFaceReconciliationItem reconciliationItem)
        {
            if (reconciliationItem == null) return false;

            FaceDetectionResult apiFace = reconciliationItem.ApiFace;
            MetadataFaceRegion metaDataFace = reconciliationItem.MetadataFace;

            string incomingExternalId = apiFace?.FaceId;
            System.Drawing.Rectangle incomingRect = Rectangle.Empty;
            // The detection box is used in preference to the metadata region. If neither exists,
            // the rectangle stays empty.
            if (apiFace?.Box != null) incomingRect = apiFace.ToRectangle();
            else if (metaDataFace != null) incomingRect = metaDataFace.ToRectangle();

            // Gather candidates: faces already attached to this NordetiaImage (the entity we're processing),
            // plus freshly-loaded DB faces for the same image (so faces associated by a previous run are visible).
            var candidates = new List<Face>();
            if (nordetiaImage.Faces != null) candidates.AddRange(nordetiaImage.Faces.Where(f => f != null && !f.Deleted));
            // Stored faces are loaded only for an image that already has an id. A new image relies
            // on its in-memory Faces collection alone.
            if (nordetiaImage.Id != default(long))
            {
                ICollection<Face> saved = await faceService.GetFacesByNordetiaImage(nordetiaImage.Id);
                foreach (Face face in saved)
                {
                    if (face == null || face.Deleted) continue;
                    // A stored face is skipped if it is the same object or has the same
                    // non-default id as a candidate already in the list, so no face is counted
                    // twice.
                    if (candidates.Any(c => object.ReferenceEquals(c, face) || (c.Id != default(long) && c.Id == face.Id))) continue;
                    candidates.Add(face);
                }
            }

            Face existing = DuplicateFaceCleanup.FindSameDetection(candidates, incomingExternalId, incomingRect);
            if (existing == null) return false;

            Logger.Warn("Skipping duplicate face on image {0}. Face {1} already covers this detection (ExternalId={2}).",
                nordetiaImage.Id, existing.Id, incomingExternalId);

            // Stamp the incoming ExternalId onto the existing face if it didn't have one.
            if (string.IsNullOrEmpty(existing.ExternalId) && !string.IsNullOrEmpty(incomingExternalId))
            {
                existing.ExternalId = incomingExternalId;
                if (apiFace != null) existing.Quality = apiFace.Quality;
                // Update and change tracking apply only to faces that are already stored. A face
                // that is not yet saved gets the new values in memory only.
                if (existing.Id != default(long))
                {
                    faceService.Update(existing);
                    entityChangeTracker.AddModifiedFace(existing);
                }
            }

            return true;
        }

        /// <summary>Applies unrecognised face and persons tags to the specified NordetiaImage instance, prior to a merge with the original image</summary>
        private async Task CreateEntityFromMetadataApiReconciliationMatch(NordetiaImage nordetiaImage, MetadataFaceReconciliationItem reconciliationItem)
        {
            bool isTraceEnabled = Logger.IsTraceEnabled;

            if (isTraceEnabled) Logger.Trace("CreateEntityFromMetadataApiReconciliationMatch() Begin");

            float minFaceRecognitionQuality = settingsService.GetSettings().MinimumSubmitFaceQualityScore;
            float minFaceQuality = settingsService.GetSettings().MinimumSuggestionFaceQualityScore;

            // Defensive dedup: if a face with the same FaceId (or an essentially identical bbox)
            // is already linked to this NordetiaImage, skip.
            if (await SkipIfSameDetectionAlreadyStored(nordetiaImage, reconciliationItem)) return;

            List<Face> facesToSubmitToRecognition = new List<Face>();
            Dictionary<string, List<Face>> facesToSetSubject = new Dictionary<string, List<Face>>();

            MetadataFaceRegion metaDataFace = reconciliationItem.MetadataFace;
            FaceDetectionResult apiFace = reconciliationItem.ApiFace;

            if (metaDataFace == null)
            {
                // New face (only exists in api scan result)
                if (isTraceEnabled) Logger.Trace("Result was an api-only face");
                // A face that exists only as a detection is submitted for recognition when its
                // quality passes the submit threshold.
                Face face = await CreateOrUpdateFaceEntityFromApiDetected(nordetiaImage, apiFace, null);
                if (face != null && submitSdkFaces && face.IsSuitableForRecognition(minFaceRecognitionQuality))
                    facesToSubmitToRecognition.Add(face);
            }
            else if (apiFace == null)
            {
                if (isTraceEnabled) Logger.Trace("Result was an metadata-only face");
                // New face (only exists in metadata)
                await CreateNewFaceEntityFromMetadata(nordetiaImage, metaDataFace);
            }
            else
            {
                if (isTraceEnabled) Logger.Trace("Metadata Face with name " + metaDataFace.PersonName + " matches FaceId :" + apiFace.FaceId);
                Face face = await CreateNewFaceEntityFromMetadata(nordetiaImage, metaDataFace);
                if (face == null)
                {
                    // The metadata region has no person name, so the face is kept as a detected face.
                    Face apiOnlyFace = await CreateOrUpdateFaceEntityFromApiDetected(nordetiaImage, apiFace, null);
                    if (apiOnlyFace != null && submitSdkFaces && apiOnlyFace.IsSuitableForRecognition(minFaceRecognitionQuality))
                        await faceRecognitionService.AddFaces(new string[] { apiOnlyFace.ExternalId });
                    return;
                }

                bool coordsChangedByApi = false;

                face.ExternalId = apiFace.FaceId;
                face.Quality = apiFace.Quality;

                if (apiFace?.Box != null)
                {
                    // Coordinates are compared before they are overwritten. Only a real change in
                    // position or size regenerates the thumbnail.
                    coordsChangedByApi = 
                        ((face.X != apiFace.Box.Cx) || (face.Y != apiFace.Box.Cy) || (face.Width != apiFace.Box.Width) || (face.Height != apiFace.Box.Height));

                    face.X = apiFace.Box.Cx;
                    face.Y = apiFace.Box.Cy;
                    face.Width = apiFace.Box.Width;
                    face.Height = apiFace.Box.Height;
                    face.Rotation = apiFace.Box.Rotation;
                }
                if (coordsChangedByApi)
                {
                    // A failed thumbnail regeneration is logged and does not stop processing of
                    // the face.
                    try {
                        await thumbnailService.RegenerateFaceThumbnail(face, nordetiaImage);
                    }
                    catch (Exception ex){
                        Logger.Error(ex, "Error regenerating thumbnail for metadata+API matched face Id {0}", face.Id);
                    }
                }
                // Matched faces use the suggestion threshold, while api-only faces use the submit
                // threshold. They are grouped by metadata person name so each person's subject can
                // be set.
                if (face != null && submitSdkFaces && face.IsSuitableForRecognition(minFaceQuality))
                {
                    if (facesToSetSubject.ContainsKey(metaDataFace.PersonName) == false) {
                        facesToSetSubject.Add(metaDataFace.PersonName, new List<Face>()); 
                    }
                       
                    facesToSetSubject[metaDataFace.PersonName].Add(face);
                }
            }
            if (facesToSubmitToRecognition.Any()) 
            {
                // ExternalIds are submitted only after the face has been created, and all of them
                // go in one call.
                await faceRecognitionService.AddFaces(facesToSubmitToRecognition.Select(f => f.ExternalId).ToArray());
            }
            if (facesToSetSubject.Any ())
            {
                foreach (string personName in facesToSetSubject.Keys)
                {
                    foreach (Face face in facesToSetSubject [personName]) 
                    {
                        face.SuggestionCandidate = await faceTemplateService.SetSubjectForFaces (face, face.Person);
                    }
                }
            }
        }

        /// <summary>Saves a DbFace after it has been reconciled to an item found in metadata or a detection</summary>
        private async Task ReconcileExistingDbFaceWithReconciliationResult(NordetiaImage nordetiaImage, DbFaceReconciliationItem reconciliationItem, FaceScanMode faceScanMode)
        {
            Logger.Debug("ReconcileExistingDbFaceWithReconciliationResult() Begin");
            if (reconciliationItem == null) throw new ArgumentNullException("reconciliationItem");

            Face dbFace = reconciliationItem.DbFace;
            MetadataFaceRegion metadataFace = reconciliationItem.ReconciledMetadataFace?.MetadataFace;
            FaceDetectionResult apiFace = reconciliationItem.ReconciledMetadataFace?.ApiFace;
            List<Tuple<string, Face>> subjectFaces = new List<Tuple<string, Face>> ();

            if (dbFace == null)
            {
                Logger.Info ("Warning! DbFace parameter was null. Nothing to do?");
                return;
            }

            Logger.Debug($"DbFaceId => {dbFace.Id}");

		    // In ExistingFacesOnly mode, a deleted face is left deleted, and the method returns
		    // before any change is made.
		    if (ExistingFacesOnlyFilter.LeaveDeletedFace(faceScanMode, dbFace.Deleted))
            {
                Logger.Debug("ExistingFacesOnly: not restoring deleted face {0}", dbFace.Id);
                return;
            }

            //keep the face coordinates from the existing face to check for changes
            FaceCoords dbFaceCoords = new FaceCoords ();
            dbFaceCoords.FaceX = dbFace.X;
            dbFaceCoords.FaceY = dbFace.Y;
            dbFaceCoords.FaceWidth = dbFace.Width;
            dbFaceCoords.FaceHeight = dbFace.Height;
            float minFaceRecognitionQuality = settingsService.GetSettings().MinimumSubmitFaceQualityScore;
            float minFaceQuality = settingsService.GetSettings().MinimumSuggestionFaceQualityScore;

            if (apiFace != null)
            {
                Logger.Debug("DbFace was reconciled to API Detected face");
                //restore the deleted face if it was one of our deleted ones that has been redetected
		        if (dbFace.Deleted && metadataFace==null)
                {
                    Logger.Debug("Un-deleting face that was re-detected by API");
                    dbFace.Deleted = false;
                }
                bool externalIdChanged = (apiFace.FaceId != dbFace.ExternalId);
                //if the external id changed, delete the old face from API
                if (externalIdChanged)
                {
                    Logger.Debug($"External FaceId was changed from '{dbFace.ExternalId}' to '{apiFace.FaceId}'");
                    // Clear old suggestions inside
                    if (!String.IsNullOrEmpty(dbFace.ExternalId))
                    {
                        List<Suggestion> suggestions = await suggestionService.GetQueryable().Include(s => s.Person).Where(s => s.FaceId == dbFace.Id).ToListAsync();
                        foreach (Suggestion suggestion in suggestions)
                        {
                            await suggestionService.DeleteAsync(suggestion, false);
                            entityChangeTracker.DeleteSuggestion(suggestion);
                        }
                        await faceRecognitionService.DeleteFaces(new string[] { dbFace.ExternalId });
                    }
                }

                dbFace.ExternalId = apiFace.FaceId;
                dbFace.Quality = apiFace.Quality;
                // For faces imported through a third-party application, we give preference to the coordinates received from metadata.
                if (dbFace.Source != FaceSource.ImportedFace)
                {
                    dbFace.X = apiFace.Box.Cx;
                    dbFace.Y = apiFace.Box.Cy;
                    dbFace.Width = apiFace.Box.Width;
                    dbFace.Height = apiFace.Box.Height;
                }
                // Faces are resubmitted only when there is no metadata match or the ExternalId
                // changed, so an unchanged metadata-backed face is not submitted again.
                if (submitSdkFaces && (metadataFace == null || externalIdChanged))
                {
                    if (dbFace.IsSuitableForRecognition(minFaceRecognitionQuality))
                    {
                        // An unassigned or unidentified face goes to recognition. An identified
                        // face that is a suggestion candidate instead updates its person's
                        // subject.
                        if (dbFace.Person == null || dbFace.Person.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                            await faceRecognitionService.AddFaces(new string[] { dbFace.ExternalId });

                        else if (dbFace.SuggestionCandidate)
                        {
                            if (dbFace.PersonId.HasValue)
                            {
                                 await faceTemplateService.SetSubjectForFaces(new TrackedFace[] { TrackedFace.FromFace(dbFace) }, dbFace.PersonId.Value, false);
                            }
                        }
                    }
                }
            }
            if (metadataFace != null)
            {
                // Metadata Face was reconciled
                Logger.Debug("DbFace was reconciled to Metadata Detected face");
                // Undelete the face as we now know it exists in metadata!
                dbFace.Deleted = false;

                //update the face coordinates
                if (apiFace == null)
                {
                    dbFace.X = metadataFace.X;
                    dbFace.Y = metadataFace.Y;
                    dbFace.Width = metadataFace.Width;
                    dbFace.Height = metadataFace.Height;
                }
                if (!String.IsNullOrEmpty(metadataFace.PersonName))
                {
                    //If name associated with the face on metadata doesn't match dbface's person's name
                    if (String.Equals(dbFace.Person?.Name, metadataFace.PersonName, StringComparison.InvariantCultureIgnoreCase) == false)
                    {
                        Logger.Debug($"Metadata suggests the person's name has changed from '{dbFace.Person?.Name}' to '{metadataFace.PersonName}'");

                        // Capture whether the face we are about to move was its old person's primary (main) portrait.
                        long? oldPersonId = dbFace.PersonId;
                        Person oldPerson = null;
                        bool movedFaceWasOldPersonPrimary = false;
                        if (oldPersonId.HasValue)
                        {
                            oldPerson = await peopleService.FindAsync(oldPersonId.Value);
                            // The face is the old person's main portrait when both hold the same
                            // ThumbnailId. This is checked before the face moves.
                            movedFaceWasOldPersonPrimary = oldPerson != null && oldPerson.ThumbnailId.HasValue && dbFace.ThumbnailId.HasValue
                                && oldPerson.ThumbnailId.Value == dbFace.ThumbnailId.Value;
                            entityChangeTracker.AddModifiedPerson(oldPerson);
                            // The old person is reported as possibly orphaned, because moving this
                            // face may leave them without faces.
                            entityChangeTracker.AddOrphanedPersonId(oldPersonId.Value);
                        }

                        // The name is trimmed before the lookup and before any new person is
                        // created, so stray spaces do not produce a separate person.
                        string personName = metadataFace.PersonName.Trim();
                        //try to find an existing person with the same name
                        Person person = await peopleService.GetPersonWithNameAsync (personName);
                        if (person == null) {
                            // In trial mode, each newly created person counts toward the people
                            // limit.
                            if (licenseManagerService.HasPeopleCountConstraint()) licenseManagerService.PeopleInCache++;
                            person = new Person();
                            person.Name = personName;
                            person.CreateDate = DateTime.Now;
                            person.ThumbnailId = dbFace.ThumbnailId;
                            person.IdentificationStatus = PersonIdentificationStatus.Identified;
                            peopleService.Add (person);
                            entityChangeTracker.AddNewPerson(person);
                            dbFace.Person = person;
                            dbFace.PersonId = person.Id;
                        }
                        else
                        {
                            entityChangeTracker.AddModifiedPerson(person);
                            dbFace.Person = person;
                            dbFace.PersonId = person.Id;
                        }

                        //add this face to the person
                        person.Faces.Add (dbFace);

                        // If the moved face was the old person's main portrait, move the main portrait to another
                        // still-assigned face of that person (their first remaining face) so the person keeps a
                        // main portrait. If they have no other faces left, leave it unset.
                        if (movedFaceWasOldPersonPrimary && oldPerson != null)
                        {
                            // The replacement must be another live, not-saved-for-later face of
                            // the old person with a thumbnail. If none exists, the result is null
                            // and the portrait is cleared.
                            long? replacementThumbId = await faceService.GetQueryable()
                                .Where(f => f.PersonId == oldPerson.Id && f.Id != dbFace.Id && !f.Deleted && !f.SavedForLater && f.ThumbnailId != null)
                                .Select(f => f.ThumbnailId)
                                .FirstOrDefaultAsync();
                            oldPerson.ThumbnailId = replacementThumbId;
                            peopleService.Update(oldPerson);
                            entityChangeTracker.UpdateModifiedPerson(oldPerson);
                        }

                        //remove any suggestions for that person that might exist for that face.
                        dbFace.SuggestionCandidate = await faceTemplateService.SetSubjectForFaces (dbFace, person);
                    }
                }
                // The people count is updated for every metadata match, even when no person was
                // created.
                if (licenseManagerService.HasPeopleCountConstraint()) licenseManagerService.UpdatePeopleCountConstraint();
            }

            //only create new thumbnails if the coordinates changed enough
            if (dbFaceCoords.AreCoordsChangedEnough (dbFace.X, dbFace.Y, dbFace.Width, dbFace.Height)) {
                try
                {
                    await thumbnailService.RegenerateFaceThumbnail(dbFace, nordetiaImage);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error regenerating face thumbnail for face Id {0}!", dbFace.Id);
                }
            }

            //update the face 
            faceService.Update(dbFace);
            entityChangeTracker.AddModifiedFace(dbFace);
            Logger.Debug("ReconcileExistingDbFaceWithReconciliationResult() End");
        }

        /// <summary>Reconciles existing faces on a NordetiaImage with unrecognised faces and names in image metadata</summary>
        private async Task<string[]> ReconcileNordetiaImageFaces(NordetiaImage nordetiaImage, string filePath, ImageFileModificationType imageFileModificationType, MetadataFaceReconciliationResult reconciliationResult, FaceScanMode faceScanMode, bool forceRescan)
        {
            Logger.Debug("ReconcileNordetiaImageFaces(Id={0}; ModificationType={1}) Begin", nordetiaImage.Id, imageFileModificationType);
            float minFaceQuality = settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            float minSubmitQuality = settingsService.GetSettings().MinimumSubmitFaceQualityScore;
            var newFacesIds = new List<string>();
            ICollection<Face> dbFaces = await faceService.GetFacesByNordetiaImage(nordetiaImage.Id, true);
            // The set of file faces that carry a suggestion, read once per scan. A face with an
            // open/pending suggestion did not originate from this XMP and must not be removed by the
            // discard sweep.
            HashSet<long> suggestedFaceIds = new HashSet<long>();
            // Suggestions are read only for an ExistingFacesOnly force rescan, the only case that
            // uses them. Otherwise the set stays empty.
            if (forceRescan && faceScanMode == FaceScanMode.ExistingFacesOnly)
            {
                var suggestedIds = await suggestionService.GetQueryable()
                    .Where(s => s.NordetiaImageId == nordetiaImage.Id)
                    .Select(s => s.FaceId)
                    .ToListAsync();
                suggestedFaceIds = new HashSet<long>(suggestedIds);
            }
            var faceReconciliationResult = faceReconciliationService
                .ReconcileDbFacesWithMetadataAndApiDetected(nordetiaImage, dbFaces.ToArray(), reconciliationResult);

            // Clear the recognition submission queue when metadata faces is the first file in a new directory if we've got People count constraint in Trial mode
            if (nordetiaImage.Name != previousFile && licenseManagerService.HasPeopleCountConstraint() 
                && faceReconciliationResult.AllResults?.Length > 0)
            {
                previousFile = nordetiaImage.Name;
                licenseManagerService.PeopleInCache = 0;
            }

            foreach (var item in faceReconciliationResult.AllResults)
            {
                if (item.DbFace != null)
                {
                    if (item.ReconciledMetadataFace != null)
                    {
                        await ReconcileExistingDbFaceWithReconciliationResult(nordetiaImage, item, faceScanMode);
                        // In the ExistingFacesOnly force rescan, a matched face that still has no person and
                        // no suggestion is an artefact of an earlier pre-filter run. Discard it so the rescan
                        // does not re-add it as unnamed.
                        if (forceRescan && faceScanMode == FaceScanMode.ExistingFacesOnly
                            && ExistingFacesOnlyFilter.IsUnnamedWithoutSuggestion(item.DbFace, suggestedFaceIds.Contains(item.DbFace.Id)))
                        {
                            Logger.Debug("ExistingFacesOnly force rescan: removing unnamed face {0} on image {1}", item.DbFace.Id, nordetiaImage.Id);
                            await DiscardFaceMissingFromScan(item.DbFace);
                        }
                    }
                    else
                    {
                        // In ExistingFacesOnly mode, an unmatched deleted face stays deleted.
                        // Otherwise unmatched faces are discarded, except those from an importing
                        // application, which are kept.
                        if (ExistingFacesOnlyFilter.LeaveDeletedFace(faceScanMode, item.DbFace.Deleted))
                        {
                            Logger.Debug("ExistingFacesOnly: leaving unmatched deleted face {0} deleted", item.DbFace.Id);
                        }
                        else if (item.DbFace.Source != FaceSource.ImportedFace)
                        {
                            await DiscardFaceMissingFromScan(item.DbFace);
                        }
                    }
                }
                else
                {
                    // In ExistingFacesOnly mode, a new item is not added if it overlaps a deleted
                    // face. In a force rescan, an item with no person name is not added either.
                    if (faceScanMode == FaceScanMode.ExistingFacesOnly
                        && (ExistingFacesOnlyFilter.OverlapsDeletedFace(item.ReconciledMetadataFace, dbFaces)
                            || (forceRescan && string.IsNullOrWhiteSpace(item.ReconciledMetadataFace?.MetadataFace?.PersonName))))
                    {
                        Logger.Debug("ExistingFacesOnly: not adding a deleted or unnamed face on image {0}", nordetiaImage.Id);
                    }
                    else
                    {
                        await CreateEntityFromMetadataApiReconciliationMatch(nordetiaImage, item.ReconciledMetadataFace);
                    }
                }
            }

            Logger.Debug("ReconcileNordetiaImageFaces() End");
            return newFacesIds.ToArray();
        }

        /// <summary>
        /// Removes (or marks for removal) a file face that no longer appears in the current scan result.
        /// A face that simply did not match the XMP should not be submitted to facial recognition.
        /// </summary>
        private async Task DiscardFaceMissingFromScan(Face face)
        {
            // A face is an artefact of the file when it has no assigned identified person.
            // A face whose person is identified must be preserved, so it is never hard-deleted here.
            bool shouldHardDelete = true;

            // A face is hard-deleted unless its person is identified. A face of an identified
            // person is kept and re-marked as ImportingApplication, so later scans do not try to
            // discard it again.
            if (face.PersonId.HasValue)
            {
                Person person = peopleService.Find(face.PersonId);
                shouldHardDelete = person.IdentificationStatus == PersonIdentificationStatus.NotIdentified;

                if (!shouldHardDelete)
                {
                    face.Source = FaceSource.ImportedFace;
                    faceService.Update(face);
                    entityChangeTracker.AddModifiedFace(face);
                    entityChangeTracker.AddModifiedPerson(person);
                    entityChangeTracker.AddOrphanedPersonId(person.Id);
                }
            }

            // The recognition entry and the suggestions are removed even when the face itself is
            // kept.
            if (!string.IsNullOrEmpty(face.ExternalId))
            {
                await faceRecognitionService.DeleteFaces(new[] { face.ExternalId });
            }

            List<Suggestion> suggestions = await suggestionService.GetQueryable().Where(s => s.FaceId == face.Id).ToListAsync();
            foreach (Suggestion suggestion in suggestions)
            {
                await suggestionService.DeleteAsync(suggestion, false);
                entityChangeTracker.DeleteSuggestion(suggestion);
            }

            if (face.PersonId.HasValue)
            {
                Person person = peopleService.Find(face.PersonId);
                entityChangeTracker.AddModifiedPerson(person);
                entityChangeTracker.AddOrphanedPersonId(person.Id);
            }

            if (shouldHardDelete)
            {
                faceService.Delete(face);
                entityChangeTracker.DeleteFace(face);
            }
        }

        /// <summary>Creates/updates faces that are not represented in metadata as a markup (they belong only to detection results)</summary>
        private async Task<Face> CreateOrUpdateFaceEntityFromApiDetected(NordetiaImage nordetiaImage, FaceDetectionResult apiFace, Face dbFace)
        {
            Face face = dbFace;
            if (face == null)
            {
                face = apiFace.CreateFaceEntity ();
                nordetiaImage.Faces.Add (face);
                faceService.Add (face);

                //Add the fingerprint as an image file to the nordetia image
                Thumbnail thumbnail = thumbnailService.GenerateScaledFaceThumbnail(nordetiaImage, nordetiaImage.ImageFiles.First (), face);
                await thumbnailService.SaveThumbnail(thumbnail);

                face.ThumbnailId = thumbnail.Id;
                // A detection with no FaceId gets a new unidentified person, so the face still
                // belongs to someone.
                if (String.IsNullOrEmpty (apiFace.FaceId)) {
                    // New detected face that hasn't yet been sent to API so create a new person associated with this face
                    Person person = peopleService.CreateNewUnidentifiedPerson(null);
                    //Add the face to the person
                    person.Faces.Add(face);
                    //Add the person to faceService
                    await peopleService.AddAsync(person, false);
                    entityChangeTracker.AddNewPerson (person);
                }
                //Update our model with the changes...
                entityChangeTracker.AddNewFace (face);
            }
            else
            {
                //Face was already matched with a unique one in database.
                // Update the face itself (probably never occurs, as matches with database are meant to be found above
                face.ExternalId = apiFace.FaceId;
                face.Quality = apiFace.Quality;
                faceService.Update (face);
                //Update our model with the changes...
                entityChangeTracker.AddModifiedFace (face);
            }
            return face;
        }



        /// <summary>Create a new face for the nordetiaImage, reading the metadata for things like nordetiaImage.X, etc)</summary>
        private async Task<Face> CreateNewFaceEntityFromMetadata(NordetiaImage nordetiaImage, MetadataFaceRegion metaDataFace)
        {
            string personName = metaDataFace.PersonName.Trim ();
            if (!String.IsNullOrEmpty(personName)) {
                // Only create faces where a person's name is present in the image meta data
                Thumbnail thumbnail = thumbnailService.GenerateScaledFaceThumbnail(nordetiaImage, nordetiaImage.ImageFiles.First (), metaDataFace);
                await thumbnailService.SaveThumbnail(thumbnail);
                long? thumbnailId = thumbnail.Id;

                // The lookup also accepts a similar existing name, using the 0.9 threshold passed
                // here, so a near-match reuses that person instead of creating a new one.
                Person person = await peopleService.GetPersonWithNameOrSimilarAsync(personName, true, 0.9);
                if (person == null)
                {
                    //Couldn't find person with same name in database, so creating new one.
                    if (Logger.IsTraceEnabled) Logger.Trace("Creating new person with name '" + personName + "' from existing image metadata");
                    if (licenseManagerService.HasPeopleCountConstraint()) licenseManagerService.PeopleInCache++;
                    person = new Person();
                    person.CreateDate = DateTime.Now;
                    person.Name = personName;
                    person.IdentificationStatus = PersonIdentificationStatus.Identified;
                    // A new person takes this face's thumbnail as their portrait.
                    person.ThumbnailId = thumbnailId;
                    peopleService.Add (person);
                    //Update our model with the changes...
                    entityChangeTracker.AddNewPerson (person);
                }
                else
                {
                    // If the person name was edited then Update our model with the changes...
                    entityChangeTracker.AddModifiedPerson (person);
                }

                // Create a Face entity and associate it with the nordetia image and person
                Face face = metaDataFace.CreateFaceEntity ();
                face.ThumbnailId = thumbnailId;
                face.NordetiaImage = nordetiaImage;
                face.Person = person;

                nordetiaImage.Faces.Add (face);
                //Add the face to the person
                person.Faces.Add (face);

                //Update our model with the changes...
                entityChangeTracker.AddNewFace (face);
                if (licenseManagerService.HasPeopleCountConstraint()) licenseManagerService.UpdatePeopleCountConstraint();
                return face;
            }
            return null;
        }

        private ImageMetadata ReadImageMetadata(string filePath) {
			imageMetadataReader.Initialize(filePath);
            return imageMetadataReader.LoadAllMetadata();
        }

		/// <summary>
		/// The image is reloaded on every attempt, and cleanup runs only if it still exists and is
		/// still Removed. A missing or restored image ends the loop without cleanup.
		/// </summary>
		public async Task CleanupNordetiaImageOnRemoval(NordetiaImage nordetiaImage)
		{
			Logger.Debug($"CleanupNordetiaImageOnRemoval( {nordetiaImage.Id} )");

			// Reload the record each attempt and only clean up an image that is still in the Removed state.
			long imageId = nordetiaImage.Id;
			int delayMs = 100;
			// Only busy or locked SQLite errors on attempts 1 to 4 are retried, with waits of 100,
			// 200, 400 and 800 ms. An error on the fifth attempt, or any other error, is thrown to
			// the caller.
			for (int attempt = 1; attempt <= 5; attempt++)
			{
				try
				{
					NordetiaImage loadedImage = await nordetiaImageService.GetNordetiaImageDeepLoad(imageId);
					if (loadedImage == null)
					{
						Logger.Info("Unable to load a record. It may have been deleted due to a previous operation");
						break;
					}

					if (loadedImage.Status != NordetiaImageStatus.Removed)
					{
						Logger.Info("NordetiaImage status was {0}. It must be in a Removed state!", loadedImage.Status);
						break;
					}

					// Fresh tracker per attempt, so it does not refer to the scope of a previous attempt.
					IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

					// A new scope is forced so that each attempt saves its own unit, with nothing
					// left over from a failed attempt.
					using (IDbContextScope dbContextScope = DbContextScopeFactory.Create (DbContextScopeOption.ForceCreateNew))
					{
						await CleanupNordetiaImageOnRemoval(loadedImage, entityChangeTracker);
						await dbContextScope.SaveChangesAsync();
					}

					await entityChangeTracker.PublishChangesToDataProvider();
					Logger.Debug("Finished cleaning up image id {0}", imageId);
					break;
				}
				catch (Exception ex) when (ex.IsSqliteBusyOrLockedException() && attempt < 5)
				{
					Logger.Warn(ex, "SQLite busy/locked during CleanupNordetiaImageOnRemoval for image id {0} (attempt {1}/{2}). Retrying in {3}ms...",
						imageId, attempt, 5, delayMs);
					await Task.Delay(delayMs);
					delayMs = Math.Min(delayMs * 2, 2000);
				}
			}
		}

		/// <summary>Cleanup handling of uneeded tags and other entities for a removed image that is no longer tracked by NORDETIA</summary>
		public async Task CleanupNordetiaImageOnRemoval(NordetiaImage nordetiaImage, IEntityChangeTracker entityChangeTracker)
		{
			Logger.Debug("CleanupNordetiaImageOnRemoval(Id=>{0})", nordetiaImage.Id);
			List<string> externalFaceIds = new List<string>();
            List<Thumbnail> thumbs = new List<Thumbnail>();
            float minSubmitQuality = settingsService.GetSettings().MinimumSubmitFaceQualityScore;

			// Remove all NORDETIA entities associated with the image.
			foreach (Face face in nordetiaImage.Faces)
			{
				foreach (Suggestion suggestion in await suggestionService.GetSuggestionsForFace(face.Id))
				{
                    // The people named in suggestions are reported as possibly orphaned, because
                    // removing the suggestion may leave them with nothing.
                    entityChangeTracker.AddModifiedPerson(suggestion.Person);
                    entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);
                    entityChangeTracker.DeleteSuggestion(suggestion);
                    suggestionService.Delete(suggestion);
                }

                Person person = null;

                if (face.PersonId.HasValue)
                {
                    person = peopleService.Find(face.PersonId.Value);
                    entityChangeTracker.AddModifiedPerson(person);
                    entityChangeTracker.AddOrphanedPersonId(person.Id);
                }

                // Only ids of faces suitable for recognition are collected for deletion from the
                // recognition service.
                if (face.IsSuitableForRecognition(minSubmitQuality)) externalFaceIds.Add(face.ExternalId);
                if (face.ThumbnailId != null)
                {
                    Thumbnail thumb = await thumbnailService.GetThumbnailAsync(face.ThumbnailId.Value);
                    if (thumb != null) thumbs.Add(thumb);
                }

                entityChangeTracker.DeleteFace(face);
                await faceService.DeleteAsync(face, false);
                person = null;
            }

            // Mark orphaned thumbnails as deleted, keeping any still used as a person's portrait
            if (thumbs.Any())
            {
                List<long> thumbIds = thumbs.Select(t => t.Id).ToList();
                var nonRemovableThumbIds = peopleService.GetQueryable()
                    .Where(p => thumbIds.Contains(p.ThumbnailId ?? 0))
                    .Select(p => p.ThumbnailId ?? 0);

                var removableThumbs = thumbs.Where(t => !nonRemovableThumbIds.Contains(t.Id));
                foreach (var thumb in removableThumbs) await thumbnailService.DeleteAsync(thumb, false);
            }
            // Finally delete our nordetia image
            await nordetiaImageService.DeleteAsync(nordetiaImage, false);
			if (externalFaceIds.Any())
			{
				await faceRecognitionService.DeleteFaces(externalFaceIds.ToArray());
			}
		}

		/// <summary>Applies unrecognised keyword tags to the specified NordetiaImage instance, prior to a merge with the original image</summary>
		private async Task ReconcileKeywordEntitiesFromMetadata (NordetiaImage nordetiaImage, ImageFileModificationType imageFileModificationType, TagList metaDataKeywords, IEntityChangeTracker entityChangeTracker)
		{
		    // Keywords from the file are added to the image and the keyword table, and keywords
		    // are marked dirty when something was added during a metadata change.
		    if (Logger.IsDebugEnabled) {
		        if (metaDataKeywords != null) Logger.Debug ("ReconcileKeywordEntitiesFromMetadata(Id=>{0}, Keywords=>{1})", nordetiaImage.Id, String.Join (",", metaDataKeywords.ToStringArray ()));
		        else Logger.Debug ("ReconcileKeywordEntitiesFromMetadata(Id=>{0}, Keywords=>null)", nordetiaImage.Id);
		    }

		    // Fetch all existing NordetiaImageKeywords for this image
			List<NordetiaImageKeyword> existingImageKeywords = await nordetiaImageKeywordService.GetByNordetiaImage(nordetiaImage.Id);
			List<NordetiaImageKeyword> imageKeywordsToRemove = new List<NordetiaImageKeyword>(existingImageKeywords);
		    bool keywordsChanged = false;

		    // ... then compare with the keywords from metadata
		    if (metaDataKeywords != null)
		    {
                // Filter out null or empty keywords.
                var nonEmptyMetadataKeywords = metaDataKeywords.Where(t => !String.IsNullOrEmpty(t.FullName));
                if (nonEmptyMetadataKeywords.Any ()) {
                    // Get all people names sent in this image, so we don't include keywords equal to image names.
                    List<string> peopleNamesInImage = nordetiaImage.Faces.Where(f => f.Person != null && !string.IsNullOrEmpty(f.Person.Name)).Select(f => f.Person.Name).ToList();

                    List<string> validKeywords = new List<string>();
                    foreach (var tag in nonEmptyMetadataKeywords) {
                        // A keyword matching the name of a person in the image, ignoring case, is
                        // skipped, so person tags do not also become keywords.
                        if (!peopleNamesInImage.Any(n => n.Equals(tag.FullName, StringComparison.OrdinalIgnoreCase))) validKeywords.Add(tag.FullName);
                    }

                    foreach (string sKeyword in validKeywords)
                    {
                        // Check if the keyword from metadata exists already in our Keywords table...
                        var keyword = await keywordService.FindByName(sKeyword);
                        if (keyword == null)
                        {
                            keyword = new Keyword { Text = sKeyword, CreateDate = DateTime.Now };
                            // (keyword not present) = > ensure we add it to the database
                            await keywordService.AddAsync(keyword, false);
                            entityChangeTracker.AddNewKeyword(keyword);
                            keywordsChanged = true;
                        }

                        // Next check if the keyword is already assigned to current image
                        var existingImageKeyword = existingImageKeywords.FirstOrDefault(k => k.Keyword.Text == sKeyword);
                        if (existingImageKeyword == null)
                        {
                            // (keyword not already associated with Image) => ensure we add it to the database =>
                            var imageKeyword = new NordetiaImageKeyword { Keyword = keyword, NordetiaImage = nordetiaImage };
                            nordetiaImage.NordetiaImageKeywords.Add(imageKeyword);
                            nordetiaImageService.Update(nordetiaImage);
                            entityChangeTracker.AddNewImageKeyword(imageKeyword);

                            keywordsChanged = true;
                        }
                        else
                        {
                            // Keep the imageKeyword
                            imageKeywordsToRemove.Remove(existingImageKeyword);
                        }
                    }
                }
            }

            // Keywords are queued for write-back only when they changed during a metadata change.
            // New or moved files never queue them.
            if (keywordsChanged && (imageFileModificationType == ImageFileModificationType.MetadataDate || imageFileModificationType == ImageFileModificationType.Other))
            {
                entityChangeTracker.AddImageWithDirtyMetadata(nordetiaImage.Id, MetadataSections.Keywords);
            }
        }

        /// <summary>Applies location metadata to the specified NordetiaImage instance, prior to a merge with the original image</summary>
        private async Task ReconcileLocationMetadata(NordetiaImage nordetiaImage, ImageFileModificationType imageFileModificationType, GpsPosition gpsPosition, Address address)
        {
            var originalLat = nordetiaImage.GpsLatLocation;
            var originalLon = nordetiaImage.GpsLonLocation;
            var originalCountry = nordetiaImage.AddressCountry;
            var originalRegion = nordetiaImage.AddressRegion;
            var originalCity = nordetiaImage.AddressCity;
            var originalLine = nordetiaImage.AddressLine;

            // A camera MakerNotes binary mis-read as a string can leave implausible pseudo-text in the
            // address fields. Clear the implausible value so it stays out of the database and out of SendTo/saved metadata;
            // the cleared value is dirtied below so it is written back to the file.
            if (UserMetadataText.HasImplausibleBinaryText(nordetiaImage.AddressCountry)
                || UserMetadataText.HasImplausibleBinaryText(nordetiaImage.AddressRegion)
                || UserMetadataText.HasImplausibleBinaryText(nordetiaImage.AddressCity)
                || UserMetadataText.HasImplausibleBinaryText(nordetiaImage.AddressLine))
            {
                Logger.Warn("Cleared implausible address text on imageId {0} (camera MakerNotes binary imported as location)", nordetiaImage.Id);
                nordetiaImage.AddressCountry = UserMetadataText.NullIfImplausible(nordetiaImage.AddressCountry);
                nordetiaImage.AddressRegion = UserMetadataText.NullIfImplausible(nordetiaImage.AddressRegion);
                nordetiaImage.AddressCity = UserMetadataText.NullIfImplausible(nordetiaImage.AddressCity);
                nordetiaImage.AddressLine = UserMetadataText.NullIfImplausible(nordetiaImage.AddressLine);
            }

            // Coordinates are used only when they are valid and have at least two dimensions.
            // Otherwise the stored coordinates are kept.
            bool isGpsDataComplete = (gpsPosition != null &&
                                      gpsPosition.IsValidCoordinate &&
                                      gpsPosition.Dimension >= GpsPosition.Dimensions.XY);

            // Always load gps lat/lon coords if they are complete
            if (isGpsDataComplete)
            {
                nordetiaImage.GpsLatLocation = gpsPosition.LatitudeAsDouble;
                nordetiaImage.GpsLonLocation = gpsPosition.LongitudeAsDouble;
            }

            // Only load location address if it doesn't appear to have anything on it.
            // This is because it could have come from a user's manual edit (MetaDataEditor) - in which
            // case we don't want to break it by overwriting it from metadata/API lookups.
            if (address == null || address.Empty == true)
            {
                bool dbHasAddress = (!String.IsNullOrWhiteSpace(nordetiaImage.AddressCity) ||
                                      !String.IsNullOrWhiteSpace(nordetiaImage.AddressCountry) ||
                                      !String.IsNullOrWhiteSpace(nordetiaImage.AddressRegion) ||
                                      !String.IsNullOrWhiteSpace(nordetiaImage.AddressLine));

                // Only attempt to load from gps position if we're: parsing new images & gps data was complete & the db doesn't already contain an address
                if (!dbHasAddress && isGpsDataComplete && imageFileModificationType != ImageFileModificationType.MetadataDate && imageFileModificationType != ImageFileModificationType.Other)
                {
                    // Find the address from gps position
                    try
                    {
                        // A failed/empty reverse geocode just leaves the address blank.
                        var nominatimResult = await locationApi.ReverseLookup(nordetiaImage.GpsLatLocation.Value, nordetiaImage.GpsLonLocation.Value);
                        if (nominatimResult != null)
                        {
                            var addressComponents = MapDisplayComponents.FromNominatimReverseLookupResponse(nominatimResult).Address;
                            nordetiaImage.AddressCity = addressComponents.City;
                            nordetiaImage.AddressCountry = addressComponents.Country;
                            nordetiaImage.AddressRegion = addressComponents.Region;
                            nordetiaImage.AddressLine = addressComponents.AddressLine;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "Reverse geocode lookup failed for image {0} ({1}, {2}). Address will be left empty; image processing continues.", nordetiaImage.Id, nordetiaImage.GpsLatLocation, nordetiaImage.GpsLonLocation);
                    }
                }
            }
            else // load from pre-existing address in imageMetadata
            {
                nordetiaImage.AddressCity = address.City;
                nordetiaImage.AddressCountry = address.Country;
                nordetiaImage.AddressRegion = address.Region;
                nordetiaImage.AddressLine = address.AddressLine;
            }

            // Address parts are compared ignoring case, so a change in casing alone does not count
            // as a location change.
            bool locationChanged = (originalLat != nordetiaImage.GpsLatLocation
                                || originalLon != nordetiaImage.GpsLonLocation
                                || !string.Equals(originalCountry, nordetiaImage.AddressCountry, StringComparison.OrdinalIgnoreCase)
                                || !string.Equals(originalRegion, nordetiaImage.AddressRegion, StringComparison.OrdinalIgnoreCase)
                                || !string.Equals(originalCity, nordetiaImage.AddressCity, StringComparison.OrdinalIgnoreCase)
                                || !string.Equals(originalLine, nordetiaImage.AddressLine, StringComparison.OrdinalIgnoreCase));

            bool fromMetadataChange = imageFileModificationType == ImageFileModificationType.MetadataDate || imageFileModificationType == ImageFileModificationType.Other;
            // This is checked against the values held before processing. The clear above has
            // already removed the implausible text from the entity.
            bool clearedImplausibleAddress = UserMetadataText.HasImplausibleBinaryText(originalCountry)
                                          || UserMetadataText.HasImplausibleBinaryText(originalRegion)
                                          || UserMetadataText.HasImplausibleBinaryText(originalCity)
                                          || UserMetadataText.HasImplausibleBinaryText(originalLine);
            if (locationChanged && (fromMetadataChange || clearedImplausibleAddress))
            {
                entityChangeTracker?.AddImageWithDirtyMetadata(nordetiaImage.Id, MetadataSections.GeoCoords);
            }
        }

        // Treats a January 1st value at midnight as matching the same year's January 1st
        // stored with the noon placeholder time, so updates don't fabricate a discrepancy.
        private static bool AreEquivalentDatesForMerge(DateTime a, DateTime b)
        {
            // Exact equality is checked first, so every other path below only handles values that
            // differ. The only other pair treated as equal is January 1st of one year at 00:00 and
            // at 12:00. For example, 2001-01-01 00:00 and 2001-01-01 12:00 count as equal, while
            // 2001-01-01 00:00 and 2001-01-02 12:00 do not.
            if (a == b) return true;
            // Both dates must fall on January 1st of the same year before the time of day is
            // compared at all. Other months or days never match unless they are exactly equal.
            if (a.Year == b.Year && a.Month == 1 && a.Day == 1
                && b.Month == 1 && b.Day == 1)
            {
                var noonPlaceholder = new TimeSpan(12, 0, 0);
                var midnight = TimeSpan.Zero;
                // The rule works both ways, so the argument order does not matter. Any other time
                // of day, such as 06:00, still makes the pair differ.
                if ((a.TimeOfDay == midnight && b.TimeOfDay == noonPlaceholder)
                    || (b.TimeOfDay == midnight && a.TimeOfDay == noonPlaceholder))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
