/*
 * Runs the second, face-focused stage of image processing and the cleanup of a removed image. Both
 * processing paths follow the same order. Face results are reconciled against embedded metadata
 * face regions and written as Face, Person and thumbnail records. Keywords and location come from
 * metadata, the image is stamped as processed at its current version, and the database scope is
 * saved. Only then are the queued entity changes published and the face recognition service told
 * to add, delete or watch face ids. Shared instance state ties the steps together: _submitSdkFaces
 * and _entityChangeTracker are set by the public entry points and read by the private helpers, and
 * _lastPath drives a per-image reset of the licence people counter.
 */
using Xamarin.Essentials;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.ViewModels;
using NLog;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using FaceExtensions;
using Measurement.Tolerance;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Imaging.VideoMetadata;
using Nordetia.Core.Logging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Caching;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Core.Extensions;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.Geocoding;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Jpeg;
using Nordetia.Core.Services.Licensing;
using IImageMetadataReader = Nordetia.Core.Services.Imaging.IImageMetadataReader;

namespace Nordetia.Core.Services.FileProcessing
{
    /// <summary>
    /// Keeps the database, the entity change tracker and the external face recognition service in
    /// step for one image at a time. Instance fields carry per-call state, so overlapping calls on
    /// one instance would share it.
    /// </summary>
    public class NordetiaImageFileProcessor : DataAwareServiceBase, INordetiaImageFileProcessor
    {
        private IFaceService _faceService;
        private readonly IPeopleService _peopleService;
        private readonly IThumbnailService _thumbnailService;
        private readonly IFaceRecognitionService _faceRecognitionService;
        private readonly IFaceTemplateService _faceTemplateService;
        private readonly IFaceReconciliationService _faceReconciliationService;
        private readonly IImageMetadataReader _imageMetadataReader;
        private readonly INordetiaImageService _nordetiaImageService;
        private readonly ILocationApi _locationService;
        private readonly INordetiaImageKeywordService _nordetiaImageKeywordService;
        private readonly IKeywordService _keywordService;
        private readonly ISuggestionService _suggestionService;
        /// <summary>
        /// Resolved again at the start of each public processing call. Every private helper records
        /// changes on it, so it must be set before any helper runs.
        /// </summary>
        private IEntityChangeTracker _entityChangeTracker;
        private readonly ISettingsService _settingsService;
        private readonly ILicenseManagerService _licenseManagerService;
        /// <summary>
        /// Name of the last image for which the licence PeopleInCache counter was reset to zero. A
        /// counter of people created for an image is therefore restarted only when a different
        /// image name arrives with non-empty reconciliation results.
        /// </summary>
        private string _lastPath;
        /// <summary>
        /// Set by ProcessNordetiaImage on each call. ProcessJalroliaImage does not set it, so that path
        /// uses whatever value the last ProcessNordetiaImage call left, or false if there has been none.
        /// </summary>
        private bool _submitSdkFaces = false;

        /// <summary>
        /// Handles an image whose file was read or changed on disk. Metadata faces are reconciled
        /// with the API detection result. Version 1 images are written as fresh faces, and later
        /// versions are merged with the faces already stored. Keywords, location, title,
        /// description and date are then refreshed from the metadata, and Processed is set to
        /// Version. The submitSdkFaces flag is kept in _submitSdkFaces and also governs later
        /// ProcessJalroliaImage calls.
        /// </summary>
        public async Task<NordetiaImage> ProcessNordetiaImage(ImageFileOperationResult imageFileOperationResult, ImageFaceDetectionResult imageFaceDetectionResult, bool submitSdkFaces = true)
        {
            var nordetiaImage = imageFileOperationResult.NordetiaImage;
            var imageFile = imageFileOperationResult.ImageFile;
            _submitSdkFaces = submitSdkFaces;

            Logger.Debug("Processing image file. nordetia_image_id={0} path={1}", nordetiaImage.Id, imageFile.Path);
            Logger.Info("Processing Step 2: Faces");
            // A new tracker per call keeps the change set published at the end limited to this
            // image.
            _entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            var filePath = EntityExtensions.GetAbsoluteFilePath(imageFile);
            var newFacesProcessed = new string[] { };

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                var dbContext = dbContextScope.DbContexts.Get<NordetiaDataContext>();
                // Attaching makes later property changes on the passed-in entity tracked by this
                // scope's context, so SaveChangesAsync persists them.
                dbContext.Attach(nordetiaImage);

                Logger.Debug("Loading image metadata");
                // Initialize must come before LoadAllMetadata because the reader is bound to one
                // file path at a time.
                _imageMetadataReader.Initialize(filePath);
                var imageMetadata = _imageMetadataReader.LoadAllMetadata();

                // When no metadata could be read, faces, keywords and location are left untouched,
                // but the image is still stamped as processed below.
                if (imageMetadata != null)
                {
                    var metaDataFaces = ImageMetadataExtensions.BuildMetadataFaceRegions(imageMetadata, nordetiaImage).ToArray();

                    FaceDetectionResult[] apiFaces = null;
                    // Detection faces are only used from a finished job. For any other status,
                    // null is passed to reconciliation as the API face set.
                    if (imageFaceDetectionResult.JobStatus == JobStatus.Done)
                    {
                        apiFaces = imageFaceDetectionResult.Faces;
                    }

                    // API faces are first filtered against the image, and only the surviving
                    // DesiredApiFaces take part in matching against metadata regions.
                    var apiReconciliationResult = _faceReconciliationService.ReconcileApiFaces(nordetiaImage, apiFaces);
                    apiFaces = apiReconciliationResult.DesiredApiFaces;
                    var reconcilationResult = _faceReconciliationService.ReconcileMetadataFaces(nordetiaImage, metaDataFaces, apiFaces);

                    Logger.Debug("Reconciling faces for image version {0}", nordetiaImage.Version);
                    // Version 1 means no earlier faces exist, so results are inserted directly.
                    // Higher versions need the three-way merge with database faces in
                    // ApplyFaceReconciliation.
                    if (nordetiaImage.Version > 1)
                    {
                        newFacesProcessed = await ApplyFaceReconciliation(nordetiaImage, filePath, imageFileOperationResult.ModificationType, reconcilationResult);
                    }
                    else
                    {
                        await WriteReconciliationResultsToDatabase(nordetiaImage, reconcilationResult);
                    }

                    // Unlike the import path, keywords and location are refreshed on every version
                    // here, and the modification type decides whether missing GPS or address data
                    // clears the stored values.
                    await StoreNewKeywordsFromImportedImage(nordetiaImage, imageFileOperationResult.ModificationType, imageMetadata.Tags, _entityChangeTracker);
                    await StoreLocation(nordetiaImage, imageFileOperationResult.ModificationType, imageMetadata.GpsPosition, imageMetadata.AddressOfLocationShown);

                    // These overwrite the stored values even when the metadata field is null.
                    nordetiaImage.Title = imageMetadata.Title;
                    nordetiaImage.Description = imageMetadata.Description;
                    nordetiaImage.ImageDate = imageMetadata.DateTaken;
                }

                // Setting Processed equal to Version marks this version as fully handled. For
                // example, Version 3 gives Processed 3.
                nordetiaImage.Processed = nordetiaImage.Version;
                nordetiaImage.ProcessedDate = DateTime.Now;

                await _nordetiaImageService.UpdateAsync(nordetiaImage);
                await dbContextScope.SaveChangesAsync();
            }

            // Publishing happens only after the scope has saved, so listeners never see changes
            // that failed to persist.
            await _entityChangeTracker.PublishChangesToDataProvider();

            _faceRecognitionService.MonitorForFaceIdChanges(newFacesProcessed);

            Logger.Info("Completed image processing");

            return nordetiaImage;
        }

        /// <summary>
        /// Handles the face detection result for an image from an import, where face regions, tags
        /// and location come from the ImportableImage in State rather than from reading the file.
        /// Faces good enough for recognition are submitted to the recognition service before the
        /// database work. Keywords, location and the metadata dirty flags are touched only for
        /// version 1.
        /// </summary>
        public async Task<NordetiaImage> ProcessJalroliaImage(ImageFaceDetectionResult imageFaceDetectionResult)
        {
            var nordetiaImage = imageFaceDetectionResult.NordetiaImage;
            // State must hold an ImportableImage. Otherwise the cast yields null and the next line
            // throws on importableImage.Path.
            var importableImage = imageFaceDetectionResult.State as ImportableImage;
            Logger.Debug("Processing import image results. nordetiaImageId={0}, path={1}",
                nordetiaImage.Id, importableImage.Path);
            Logger.Info("Processing Step 2: Faces");
            _entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            var settings = _settingsService.GetSettings();
            float minimumSuggestionQualityScore = settings.MinimumSuggestionFaceQualityScore;
            float minimumFaceQualityScore = settings.MinimumSubmitFaceQualityScore;
            var newFacesProcessed = new string[] { };

            // Only a finished job contributes face ids. Any other status leaves newFacesProcessed
            // empty, so nothing is submitted or monitored.
            var succeeded = imageFaceDetectionResult.JobStatus == JobStatus.Done;
            if (succeeded)
            {
                newFacesProcessed = imageFaceDetectionResult.Faces
                    .Where(result => result.IsSuitableForRecognition(minimumFaceQualityScore))
                    .Select(result => result.FaceId).ToArray();
            }

            // _submitSdkFaces is not a parameter here; it keeps the value from the most recent
            // ProcessNordetiaImage call, or false if none has run.
            bool submitFaces = _submitSdkFaces && newFacesProcessed.Any();
            if (submitFaces)
            {
                // Same quality filter as above, so these ids match newFacesProcessed. They are
                // added to recognition before the faces are written to the database in the scope
                // below.
                var newlyAddedFaces = imageFaceDetectionResult.Faces
                    .Where(result => result.IsSuitableForRecognition(minimumFaceQualityScore))
                    .Select(r => r.FaceId)
                    .ToArray();

                if (newlyAddedFaces.Any())
                {
                    await _faceRecognitionService.AddFaces(newlyAddedFaces);
                }
            }

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                // Import face regions play the role that file metadata regions play in
                // ProcessNordetiaImage, and all detected faces are passed without the API-side
                // filtering step.
                var metaDataFaces = importableImage.FaceRegions.ToArray();
                var reconcilationResult = _faceReconciliationService.ReconcileMetadataFaces(nordetiaImage, metaDataFaces, imageFaceDetectionResult.Faces);
                await WriteReconciliationResultsToDatabase(nordetiaImage, reconcilationResult);

                // Handle keywords
                // We only want to do this once, during the initial import
                if (nordetiaImage.Version == 1)
                {
                    // Tags are skipped when null or empty, but location is still stored, which may
                    // trigger a reverse geocoding lookup.
                    if (importableImage.Tags != null && importableImage.Tags.Any())
                    {
                        await StoreNewKeywordsFromImportedImage(nordetiaImage, ImageFileModificationType.None, importableImage.Tags, _entityChangeTracker);
                    }

                    await StoreLocation(nordetiaImage, ImageFileModificationType.None, importableImage.GpsPosition, importableImage.AddressOfLocationShown);
                }

                nordetiaImage.Processed = nordetiaImage.Version;
                nordetiaImage.ProcessedDate = DateTime.Now;
                // For a first import every metadata section is flagged dirty and MetadataVersion
                // is bumped. This marks the whole metadata set as changed for whatever consumes
                // those flags.
                if (nordetiaImage.Version == 1)
                {
                    nordetiaImage.MetadataVersion++;
                    nordetiaImage.DirtyMetadataSections = MetadataSections.All;
                }
                await _nordetiaImageService.UpdateAsync(nordetiaImage);
                await dbContextScope.SaveChangesAsync();
            }

            await _entityChangeTracker.PublishChangesToDataProvider();

            // Monitoring is only started when at least one face id passed the quality filter.
            if (newFacesProcessed.Any())
            {
                _faceRecognitionService.MonitorForFaceIdChanges(newFacesProcessed);
            }

            Logger.Info("Completed image processing");

            return nordetiaImage;
        }


        #region Internal Methods


        /// <summary>
        /// Inserts faces for every reconciliation item, one at a time in array order. A null result
        /// throws ArgumentNullException. An empty AllResults writes nothing and leaves the licence
        /// counter alone.
        /// </summary>
        private async Task WriteReconciliationResultsToDatabase(NordetiaImage nordetiaImage, MetadataFaceReconciliationResult reconcilationResult)
        {
            // Write the image's metadata faces back to the DB
            if (reconcilationResult == null)
            {
                throw new ArgumentNullException("reconciliation results cannot be null");
            }

            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("---------------------------------------");
                Logger.Trace($"ReconciliationItems.Length: {reconcilationResult.AllResults.Length}");
            }

            // Resets the licence people-in-cache counter once per distinct image name, and only
            // when a people-count constraint exists and there is at least one item. Repeated calls
            // for the same name keep counting from the previous value.
            if (nordetiaImage.Name != _lastPath &&
                _licenseManagerService.HasPeopleCountConstraint() &&
                reconcilationResult.AllResults.Length != 0)
            {
                _lastPath = nordetiaImage.Name;
                _licenseManagerService.PeopleInCache = 0;
            }

            // Items are awaited sequentially because each may create a Person by name. A later
            // item with the same name then finds that person instead of creating a duplicate.
            for (int i = 0; i < reconcilationResult.AllResults.Length; i++)
            {
                Logger.Debug($"WriteReconciliationResultsToDatabase: Working on result item: {i}");
                await ProcessReconciliationItem(nordetiaImage, reconcilationResult.AllResults[i]);
            }

            Logger.Trace($"Write finished. {reconcilationResult.AllResults?.Length} reconciled records");
        }

        /// <summary>
        /// Turns one metadata/API pair into a Face. API-only items become API faces, possibly with
        /// a new unidentified person. Metadata-only items become named faces. Pairs become a named
        /// face carrying the API face id and quality. Recognition submission and subject assignment
        /// happen only when _submitSdkFaces is true and the face meets the relevant quality
        /// threshold.
        /// </summary>
        private async Task ProcessReconciliationItem(NordetiaImage nordetiaImage, MetadataFaceReconciliationItem reconciliationItem)
        {
            Logger.Trace("Starting to process ReconciliationItem");
            
            // Two thresholds are used: the submit score gates sending API-only faces to
            // recognition, and the suggestion score gates subject assignment for paired faces.
            float minimumFaceQualityScore = _settingsService.GetSettings().MinimumSubmitFaceQualityScore;
            float minimumSuggestionQualityScore = _settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            List<Face> faces = new List<Face>();
            Dictionary<string, List<Face>> suggestionCandiates = new Dictionary<string, List<Face>>();
            
            var metadataFace = reconciliationItem.MetadataFace;
            FaceDetectionResult apiFace = reconciliationItem.ApiFace;

            // Neither side being null is assumed. An item with both null would reach
            // CreateApiOnlyFace with a null API face.
            if (metadataFace == null)
            {
                Logger.Trace("Processing ReconciliationItem with only an API face (no metadata)");
                Face apiOnlyFace = await CreateApiOnlyFace(nordetiaImage, apiFace, null);
                // CreateApiOnlyFace always builds a new face here because null is passed for the
                // existing face.
                if (apiOnlyFace != null && _submitSdkFaces && EntityExtensions.IsSuitableForRecognition(apiOnlyFace, minimumFaceQualityScore))
                {
                    faces.Add(apiOnlyFace);
                }
            } 
            else if (apiFace == null)
            {
                Logger.Trace("Processing ReconciliationItem with only a Metadata face (no API)");
                // A metadata-only face is never submitted to recognition because it has no API
                // face id.
                Face metaDataOnlyFace = await CreateMetadataOnlyFace(nordetiaImage, metadataFace);
            }
            else
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("Processing ReconciliationItem with metadata person " + metadataFace.PersonName + " and api face " + apiFace.FaceId);
                }
                
                // If the metadata name is blank or whitespace, CreateMetadataOnlyFace returns null
                // and no face is stored for this pair at all, even though the API found one.
                Face combinedFace = await CreateMetadataOnlyFace(nordetiaImage, metadataFace);
                if (combinedFace != null)
                {
                    combinedFace.ExternalId = apiFace.FaceId;
                    combinedFace.Quality = apiFace.Quality;
                    _faceService.Update(combinedFace);
                }

                // A paired face counts as a suggestion candidate only when it passes the
                // suggestion quality threshold, which can differ from the submit threshold.
                if (combinedFace != null && _submitSdkFaces && EntityExtensions.IsSuitableForRecognition(combinedFace, minimumSuggestionQualityScore))
                {
                    // Grouping by person name makes one item yield at most one entry with one
                    // face, since each call handles a single pair.
                    if (!suggestionCandiates.ContainsKey(metadataFace.PersonName))
                    {
                        suggestionCandiates.Add(metadataFace.PersonName, new List<Face>());
                    }
                    suggestionCandiates[metadataFace.PersonName].Add(combinedFace);
                }
            }

            // Faces are submitted by their ExternalId, which for API-only faces is the API face id
            // copied by FaceMapping.
            if (faces.Any())
            {
                await _faceRecognitionService.AddFaces(faces.Select(f => f.ExternalId).ToArray());
            }

            // Finally, now that we have faces, we can create the set subject assignments
            if (suggestionCandiates.Any())
            {
                foreach (string personName in suggestionCandiates.Keys)
                {
                    foreach (Face face in suggestionCandiates[personName])
                    {
                        // SetSubjectForFaces returns the flag stored on the face, which
                        // ProcessFaceRegion later checks before re-setting the subject.
                        face.SuggestionCandidate = await _faceTemplateService.SetSubjectForFaces(face, face.Person);
                    }
                }
            }
        }


        /// <summary>
        /// With a null dbFace, a new face is mapped from the API result, attached to the image,
        /// given a thumbnail cut from the first image file and recorded as new. With an existing
        /// dbFace, only its external id and quality are refreshed and it is recorded as modified.
        /// </summary>
        private async Task<Face> CreateApiOnlyFace(NordetiaImage nordetiaImage, FaceDetectionResult apiFace, Face dbFace)
        {
            var face = dbFace;
            if (face == null)
            {
                face = FaceMapping.ToRepositoryFace(apiFace);
                nordetiaImage.Faces.Add(face);
                _faceService.Add(face);
                // nordetiaImage.ImageFiles must hold at least one file, or First throws. The
                // thumbnail is saved before its Id is copied onto the face.
                var thumbnail = _thumbnailService.GenerateScaledFaceThumbnail(nordetiaImage, nordetiaImage.ImageFiles.First(), face);
                await _thumbnailService.SaveThumbnail(thumbnail);
                face.ThumbnailId = thumbnail.Id;

                // An API face without a face id gets its own new unidentified person, so the face
                // is never left without a person.
                if (string.IsNullOrEmpty(apiFace.FaceId))
                {
                    // We haven't set a local person for this face yet, but it pointless 
                    // to leave an unidentified.  Let's create a new (unidentified) one.
                    var unidentifiedPerson = _peopleService.CreateNewUnidentifiedPerson(null);
                    unidentifiedPerson.Faces.Add(face);
                    await _peopleService.AddAsync(unidentifiedPerson, false);
                    _entityChangeTracker.AddNewPerson(unidentifiedPerson);
                }

                // The face is recorded as new in both branches of the id check, after any person
                // link has been made.
                _entityChangeTracker.AddNewFace(face);
            }
            else
            {
                face.ExternalId = apiFace.FaceId;
                face.Quality = apiFace.Quality;
                _faceService.Update(face);
                _entityChangeTracker.AddModifiedFace(face);
            }

            return face;
        }
        
        /// <summary>
        /// Creates a face linked to a person from a named metadata region. The person is looked up
        /// by the trimmed name and created as Identified if missing. A blank, whitespace-only or
        /// null name returns null and creates nothing, not even a thumbnail.
        /// </summary>
        private async Task<Face> CreateMetadataOnlyFace(NordetiaImage nordetiaImage, MetadataFaceRegion metaDataFace)
        {
            string personName = metaDataFace.PersonName?.Trim();
            if (!string.IsNullOrEmpty(personName))
            {
                long? thumbnailId = null;
                // The thumbnail is made before the person lookup so a newly created person can
                // take it as its own thumbnail. The first image file is used as the source, so
                // ImageFiles must not be empty.
                var previewThumbnai = _thumbnailService.GenerateScaledFaceThumbnail(nordetiaImage, nordetiaImage.ImageFiles.First(), metaDataFace);
                await _thumbnailService.SaveThumbnail(previewThumbnai);
                thumbnailId = previewThumbnai.Id;

                var person = await _peopleService.GetPersonWithNameAsync(personName);
                if (person == null)
                {
                    Logger.Trace($"Creating a new Person record for name '{personName}'");

                    // PeopleInCache counts people created since the last reset in
                    // WriteReconciliationResultsToDatabase or ApplyFaceReconciliation, and is
                    // raised before the person is added.
                    if (_licenseManagerService.HasPeopleCountConstraint()) _licenseManagerService.PeopleInCache++;

                    person = new Person();
                    person.CreateDate = DateTime.Now;
                    person.Name = personName;
                    person.IdentificationStatus = PersonIdentificationStatus.Identified;
                    person.ThumbnailId = thumbnailId;

                    // The person is added before the face links to it, so later items with the
                    // same name find it through GetPersonWithNameAsync.
                    await _peopleService.AddAsync(person, true);
                    _entityChangeTracker.AddNewPerson(person);
                }
                else
                {
                    _entityChangeTracker.AddModifiedPerson(person);
                }

                // The face takes its box and other data from the region through CreateFaceEntity.
                // The image, person and thumbnail links are set here.
                Face face = metaDataFace.CreateFaceEntity();

                face.ThumbnailId = thumbnailId;
                face.NordetiaImage = nordetiaImage;
                face.Person = person;
                
                // Both sides of the relationships are filled in so the in-memory graph is
                // consistent before saving.
                nordetiaImage.Faces.Add(face);
                person.Faces.Add(face);

                _entityChangeTracker.AddNewFace(face);

                // The constraint is re-evaluated after every named face, which is where
                // PeopleInCache has just changed.
                if (_licenseManagerService.HasPeopleCountConstraint())
                {
                    _licenseManagerService.UpdatePeopleCountConstraint();
                }

                return face;
            }

            return null;
        }

        /// <summary>
        /// Merges the faces already stored for a re-processed image with the new metadata/API
        /// reconciliation. Matched stored faces are updated through ProcessFaceRegion, and new
        /// regions are inserted through ProcessReconciliationItem. Stored faces that no longer
        /// match anything are removed unless they are Manual. Faces of an identified person are
        /// kept and switched to Manual. The returned array is what ProcessNordetiaImage later
        /// passes to MonitorForFaceIdChanges.
        /// </summary>
        private async Task<string[]> ApplyFaceReconciliation(NordetiaImage nordetiaImage, string filePath, ImageFileModificationType imageFileModificationType, MetadataFaceReconciliationResult reconciliationResult)
        {
            Logger.Debug("ApplyFaceReconciliation: nordetiaImageId={0}, modificationType={1}", nordetiaImage.Id, imageFileModificationType);

            float minimumSuggestionQualityScore = _settingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            float minimumFaceQualityScore = _settingsService.GetSettings().MinimumSubmitFaceQualityScore;
            var newFaceIds = new List<string>();

            // ProcessNordetiaImage only calls this for Version above 1, and for any lower version
            // nothing but logging happens.
            if (nordetiaImage.Version > 1)
            {
                var dbFaces = await _faceService.GetFacesByNordetiaImage(nordetiaImage.Id, true);
                // Each resulting item pairs a stored face, a reconciled metadata/API item, or
                // both.
                var dbReconciliationResult = _faceReconciliationService.ReconcileDbFacesWithMetadataAndApiDetected(nordetiaImage, dbFaces.ToArray(), reconciliationResult);

                // The same once-per-image-name licence counter reset as in
                // WriteReconciliationResultsToDatabase, here keyed on the database reconciliation
                // results.
                if (nordetiaImage.Name != _lastPath &&
                    _licenseManagerService.HasPeopleCountConstraint() &&
                    dbReconciliationResult.AllResults?.Length > 0)
                {
                    _lastPath = nordetiaImage.Name;
                    _licenseManagerService.PeopleInCache = 0;
                }

                var reconciliationItems = dbReconciliationResult.AllResults;
                for (int i = 0; i < reconciliationItems.Length; i++)
                {
                    var reconciliationItem = reconciliationItems[i];
                    // No stored face means the region is new to this image and goes through the
                    // insert path at the bottom.
                    if (reconciliationItem.DbFace != null)
                    {
                        // A stored face that still matches a region is updated in place rather
                        // than recreated, so its id, person and suggestions survive.
                        if (reconciliationItem.ReconciledMetadataFace != null)
                        {
                            await ProcessFaceRegion(nordetiaImage, reconciliationItem);
                        }
                        else if (reconciliationItem.DbFace.Source != FaceSource.Manual)
                        {
                            // The face is no longer present in the image
                            var dbFace = reconciliationItem.DbFace;
                            // Unmatched non-Manual faces are deleted by default. A face without a
                            // PersonId is always deleted.
                            bool deleteFace = true;

                            if (dbFace.PersonId.HasValue)
                            {
                                var person = _peopleService.Find(dbFace.PersonId);
                                // Only faces of NotIdentified people are deleted. An identified
                                // person's face is kept and set to Manual, so later runs neither
                                // move its box nor remove it.
                                deleteFace = person.IdentificationStatus == PersonIdentificationStatus.NotIdentified;
                                if (!deleteFace)
                                {
                                    // Keep identified faces, but protect them from further automatic changes
                                    dbFace.Source = FaceSource.Manual;
                                    _faceService.Update(dbFace);
                                    _entityChangeTracker.AddModifiedFace(dbFace);
                                    _entityChangeTracker.AddModifiedPerson(person);
                                    _entityChangeTracker.AddOrphanedPersonId(person.Id);
                                }
                            }

                            // The recognition entry and the suggestions are removed even when the
                            // face itself is kept.
                            if (!string.IsNullOrEmpty(dbFace.ExternalId))
                            {
                                await _faceRecognitionService.DeleteFaces(new[] { dbFace.ExternalId });
                            }

                            // Suggestions are gathered first and then deleted one by one, each
                            // also recorded on the change tracker.
                            var existingSuggestions = await _suggestionService.GetQueryable().Where(s => s.FaceId == dbFace.Id).ToListAsync();
                            foreach (var suggestion in existingSuggestions)
                            {
                                await _suggestionService.DeleteAsync(suggestion);
                                _entityChangeTracker.DeleteSuggestion(suggestion);
                            }

                            // The person is marked modified and orphan-checked again here, for
                            // both kept and deleted faces.
                            if (dbFace.PersonId.HasValue)
                            {
                                var person = _peopleService.Find(dbFace.PersonId);
                                _entityChangeTracker.AddModifiedPerson(person);
                                _entityChangeTracker.AddOrphanedPersonId(person.Id);
                            }

                            // Deletion comes last, after suggestions and the recognition entry
                            // tied to this face have been removed.
                            if (deleteFace)
                            {
                                _faceService.Delete(dbFace);
                                _entityChangeTracker.DeleteFace(dbFace);
                            }
                        }
                    }
                    else
                    {
                        // Stored-face-less items are handed on whole, so new regions get the same
                        // person and recognition handling as a first import.
                        await ProcessReconciliationItem(nordetiaImage, reconciliationItem.ReconciledMetadataFace);
                    }
                }
            }

            Logger.Debug("ApplyFaceReconciliation: complete");

            return newFaceIds.ToArray();
        }

        /// <summary>
        /// Updates one stored face that still matches a reconciled region. API data replaces its
        /// external id and quality, and its box too unless the face is Manual. Metadata data
        /// undeletes it, fills the box when no API face exists, and relinks it to the named person.
        /// Finally the face is saved and recorded as modified whatever changed.
        /// </summary>
        private async Task ProcessFaceRegion(NordetiaImage nordetiaImage, DbFaceReconciliationItem reconciliationItem)
        {
            Logger.Debug("ProcessFaceRegion: Accepting results");

            if (reconciliationItem == null)
            {
                throw new ArgumentNullException(nameof(reconciliationItem));
            }

            // Let's see if we can get an existing face
            var dbFace = reconciliationItem.DbFace;
            var metadataFace = reconciliationItem.ReconciledMetadataFace?.MetadataFace;
            FaceDetectionResult apiFace = reconciliationItem.ReconciledMetadataFace?.ApiFace;

            if (dbFace == null)
            {
                Logger.Info($"No matching FaceRegion found for metadata face {metadataFace?.PersonName}. Skipping reconciliation.");
                return;
            }

            Logger.Debug($"WriteToDatabase: FaceND Id for {dbFace.Id}");

            // The tolerance object holds the box as it was before any change below. The final box
            // is checked against it to decide on thumbnail regeneration.
            var tolerance = new FourValueTolerance();
            tolerance.SetValueA(dbFace.X);
            tolerance.SetValueB(dbFace.Y);
            tolerance.SetValueC(dbFace.Width);
            tolerance.SetValueD(dbFace.Height);

            float minimumSubmitFaceQualityScore = _settingsService.GetSettings().MinimumSubmitFaceQualityScore;
            float minimumSuggestedFaceQualityScore = _settingsService.GetSettings().MinimumSuggestionFaceQualityScore;

            if (apiFace != null)
            {
                Logger.Debug("WriteToDatabase: Applying Api Results for Face Region");

                // A changed id means the old recognition entry and its suggestions belong to a
                // different face result. They are cleared only when an old id exists, so a first
                // id assignment deletes nothing.
                bool faceIdChanged = apiFace.FaceId != dbFace.ExternalId;
                if (faceIdChanged)
                {
                    Logger.Debug("WriteToDatabase: Face ND ID Changed. Live->" + dbFace.ExternalId + " Server->" + apiFace.FaceId);
                    // If this is an updated rather than new face, remove the existing one.
                    if (!string.IsNullOrEmpty(dbFace.ExternalId))
                    {
                        var existingSuggestions = await _suggestionService.GetQueryable().Include(s => s.Person).Where(s => s.FaceId == dbFace.Id).ToListAsync();
                        foreach (var suggestion in existingSuggestions)
                        {
                            await _suggestionService.DeleteAsync(suggestion);
                            _entityChangeTracker.DeleteSuggestion(suggestion);
                        }
                        await _faceRecognitionService.DeleteFaces(new[] { dbFace.ExternalId });
                    }
                }

                // Id and quality are copied even when unchanged; the Manual guard below applies
                // only to the box.
                dbFace.ExternalId = apiFace.FaceId;
                dbFace.Quality = apiFace.Quality;

                // Manual faces keep their box; every other source takes the API's centre x, centre
                // y, width and height.
                if (dbFace.Source != FaceSource.Manual)
                {
                    // Anything that comes from the API can override the bounding box.
                    dbFace.X = apiFace.Box.Cx;
                    dbFace.Y = apiFace.Box.Cy;
                    dbFace.Width = apiFace.Box.Width;
                    dbFace.Height = apiFace.Box.Height;
                }

                // If we are to submit SDK faces, check if the face is worthy for submission
                if (_submitSdkFaces && (metadataFace == null || faceIdChanged))
                {
                    // Submission happens only when submitting is enabled and there is no metadata
                    // face or the id changed. Faces without a person or with a NotIdentified
                    // person are added to recognition. Faces of an identified person only re-set
                    // their subject, and only if previously marked as a suggestion candidate and
                    // PersonId is set.
                    if (EntityExtensions.IsSuitableForRecognition(dbFace, minimumSubmitFaceQualityScore))
                    {
                        if (dbFace.Person == null || dbFace.Person.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                        {
                            await _faceRecognitionService.AddFaces(new[] { dbFace.ExternalId });
                        }
                        else
                        {
                            if (dbFace.SuggestionCandidate)
                            {
                                if (dbFace.PersonId != null)
                                {
                                    await _faceTemplateService.SetSubjectForFaces(new TrackedFace[] { TrackedFace.FromFace(dbFace) }, dbFace.PersonId.Value, false);
                                }
                            }
                        }
                    }
                }
            }

            if (metadataFace != null)
            {
                // The face is undeleted whenever a metadata region matches it. With no API face,
                // the metadata region overrides the box even for Manual faces.
                Logger.Debug($"Completing FaceReconciliation for Metadata Person {metadataFace.PersonName}");
                
                // Restore if deleted.
                dbFace.Deleted = false;

                // Location
                if (apiFace == null)
                {
                    // There's no API detected face and thus no SDK derived confidence bounding box,
                    // so it's time to make one from the metadata face region.

                    dbFace.X = metadataFace.X;
                    dbFace.Y = metadataFace.Y;
                    dbFace.Width = metadataFace.Width;
                    dbFace.Height = metadataFace.Height;
                }

                // Person Creation
                if (!string.IsNullOrEmpty(metadataFace.PersonName))
                {
                    // Determine if we have changed our link to the person.
                    if (!string.Equals(dbFace.Person?.Name, metadataFace.PersonName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The comparison ignores case, so a region named "anna" on a face linked
                        // to "Anna" changes nothing. A null current person counts as a change
                        // whenever the region has a name.
                        Logger.Debug("WriteToDatabase: Person change. Let's remove our link to old person -> face -> thumbnail  Old Person Name: " + dbFace.Person?.Name + " New Metadata Name: " + metadataFace.PersonName);

                        // In this case a user has renamed a face returned by the API, thus meaning we need
                        // to un-suggest the SDK face returned by the API. There's no point in setting the subject
                        // here because we have no faces to negate -- we remove the face for EXIF ourselves rather
                        // than waiting for this to be done by the API, since we've already told it there are no faces.
                        var personId = dbFace.PersonId;
                        // The previous person is marked modified and orphan-checked so it can be
                        // handled if it is left with no faces.
                        if (personId != null)
                        {
                            var person = await _peopleService.FindAsync(personId.Value);
                            _entityChangeTracker.AddModifiedPerson(person);
                            _entityChangeTracker.AddOrphanedPersonId(personId.Value);
                        }

                        // The trimmed name is used for lookup and creation, while the change test
                        // above used the untrimmed name.
                        string personName = metadataFace.PersonName.Trim();
                        var person1 = await _peopleService.GetPersonWithNameAsync(personName);
                        if (person1 == null)
                        {
                            // Counted as in CreateMetadataOnlyFace: PeopleInCache rises by one for
                            // each person created.
                            if (_licenseManagerService.HasPeopleCountConstraint()) _licenseManagerService.PeopleInCache++;

                            // Create a new person
                            person1 = new Person();
                            person1.Name = personName;
                            person1.CreateDate = DateTime.Now;
                            person1.ThumbnailId = dbFace.ThumbnailId;
                            person1.IdentificationStatus = PersonIdentificationStatus.Identified;

                            await _peopleService.AddAsync(person1, true);
                            _entityChangeTracker.AddNewPerson(person1);
                        }
                        else
                        {
                            // Person changes
                            _entityChangeTracker.AddModifiedPerson(person1);
                            // For an existing person the face's navigation property and foreign
                            // key are both set. For a new person the link is made only through
                            // person1.Faces below.
                            dbFace.Person = person1;
                            dbFace.PersonId = person1.Id;
                        }

                        person1.Faces.Add(dbFace);

                        Face faceCandidateToSetAsSubject = dbFace;
                        // The face is set as subject for its new person, and the returned flag
                        // becomes SuggestionCandidate, which gates the subject re-set in later
                        // runs.
                        dbFace.SuggestionCandidate = await _faceTemplateService.SetSubjectForFaces(faceCandidateToSetAsSubject, person1);
                    }
                }

                // Licensing limits
                if (_licenseManagerService.HasPeopleCountConstraint())
                {
                    // Re-evaluated whenever a metadata face was applied, whether or not a person
                    // was created.
                    _licenseManagerService.UpdatePeopleCountConstraint();
                }
            }

            // Do we need to regenerate the thumbnail?
            if (tolerance.IsWithinTolerance(dbFace.X, dbFace.Y, dbFace.Width, dbFace.Height))
            {
                // Regeneration runs when IsWithinTolerance returns true for the final box against
                // the box captured before the changes. A failure is logged and swallowed so the
                // face update below still happens.
                try
                {
                    await _thumbnailService.RegenerateFaceThumbnail(dbFace, nordetiaImage);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Face thumbnail regeneration failed for id {dbFace.Id}");
                }
            }

            // Finalize face by saving.
            _faceService.Update(dbFace);

            // Every processed region is recorded as modified, even if nothing about it changed.
            _entityChangeTracker.AddModifiedFace(dbFace);

            Logger.Debug($"Completed processing ReconciliationItem");
        }

        /// <summary>
        /// Entry point that reloads the image with its related data, proceeds only if it still
        /// exists and is in Removed status, and wraps the cleanup in its own scope. The tracker is
        /// published only after that scope has saved.
        /// </summary>
        public async Task CleanupNordetiaImageOnRemoval(NordetiaImage nordetiaImage)
        {
            Logger.Debug($"CleanupNordetiaImageOnRemoval: Called for NordetiaImage Id " + nordetiaImage.Id);

            // The passed entity is only used for its Id. All later work uses the deep-loaded copy,
            // whose Faces collection the cleanup walks.
            nordetiaImage = await _nordetiaImageService.GetNordetiaImageDeepLoad(nordetiaImage.Id);

            if (nordetiaImage == null)
            {
                Logger.Info("Cannot load nordetiaImage");
                return;
            }

            // Any status other than Removed aborts without changes, so an image restored in the
            // meantime is left intact.
            if (nordetiaImage.Status != NordetiaImageStatus.Removed)
            {
                Logger.Info("Image status is {0}. Aborting removal.", nordetiaImage.Status);
                return;
            }

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var scope = DbContextScopeFactory.Create())
            {
                await CleanupNordetiaImageOnRemoval(nordetiaImage, entityChangeTracker);

                await scope.SaveChangesAsync();
            }

            await entityChangeTracker.PublishChangesToDataProvider();

            Logger.Debug("RemoveSingleImage: operations complete for {0}", nordetiaImage.Id);
        }

        /// <summary>
        /// Deletes the image with its faces, the suggestions on those faces, and face thumbnails no
        /// person still uses. It then removes the suitable faces from the recognition service. It
        /// queues deletions but does not save; the single-argument overload creates the scope and
        /// saves. nordetiaImage.Faces must already be loaded.
        /// </summary>
        public async Task CleanupNordetiaImageOnRemoval(NordetiaImage nordetiaImage, IEntityChangeTracker entityChangeTracker)
        {
            Logger.Debug("ImageFileProcessor: RemoveSingleImage:  Step A). Remove all the people records that have no images other than this one", nordetiaImage.Id);

            var faceIdsToDelete = new List<string>();
            var thumbnailsToDelete = new List<Thumbnail>();
            float minimumFaceQualityScore = _settingsService.GetSettings().MinimumSubmitFaceQualityScore;

            // People touched through suggestions or face links are recorded as modified and
            // orphan-checked, so people left without faces can be dealt with after publishing.
            foreach (var face in nordetiaImage.Faces)
            {
                var suggestions = await _suggestionService.GetSuggestionsForFace(face.Id);
                foreach (var suggestion in suggestions)
                {
                    entityChangeTracker.AddModifiedPerson(suggestion.Person);
                    entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);
                    entityChangeTracker.DeleteSuggestion(suggestion);
                    _suggestionService.Delete(suggestion);
                }

                if (face.PersonId.HasValue)
                {
                    var person = _peopleService.Find(face.PersonId.Value);
                    entityChangeTracker.AddModifiedPerson(person);
                    entityChangeTracker.AddOrphanedPersonId(person.Id);
                }

                // Only faces that pass the submit quality threshold were ever submitted, so only
                // their external ids are collected for deletion from recognition.
                if (EntityExtensions.IsSuitableForRecognition(face, minimumFaceQualityScore))
                {
                    faceIdsToDelete.Add(face.ExternalId);
                }

                // Thumbnails are collected rather than deleted here because some may still serve
                // as a person's thumbnail.
                if (face.ThumbnailId.HasValue)
                {
                    var thumbnail = await _thumbnailService.GetThumbnailAsync(face.ThumbnailId.Value);
                    if (thumbnail != null)
                    {
                        thumbnailsToDelete.Add(thumbnail);
                    }
                }

                // Recorded before the awaited delete, so the tracker knows the face even though
                // its data is about to go.
                entityChangeTracker.DeleteFace(face);
                await _faceService.DeleteAsync(face);
            }

            if (thumbnailsToDelete.Any())
            {
                // Thumbnails still used by people must be kept
                var thumbnailIds = thumbnailsToDelete.Select(t => t.Id).ToList();
                // A person's null ThumbnailId becomes 0 through GetValueOrDefault, so only real
                // thumbnail ids can match.
                var peopleThumbnailIds = _peopleService.GetQueryable()
                    .Where(p => thumbnailIds.Contains(p.ThumbnailId.GetValueOrDefault()))
                    .Select(p => p.ThumbnailId.GetValueOrDefault());

                // Delete any unused thumbnails
                var unusedThumbnails = thumbnailsToDelete.Where(t => !peopleThumbnailIds.Contains(t.Id));
                // A thumbnail is kept when any person uses it as its own thumbnail, for example
                // one copied to a new person in CreateMetadataOnlyFace. All others are deleted.
                foreach (var unusedThumbnail in unusedThumbnails)
                {
                    await _thumbnailService.DeleteAsync(unusedThumbnail);
                }
            }

            // The image is deleted after its faces, suggestions and thumbnails have been handled.
            await _nordetiaImageService.DeleteAsync(nordetiaImage);

            // Recognition entries are removed in a single batch after all database deletions are
            // queued.
            if (faceIdsToDelete.Any())
            {
                await _faceRecognitionService.DeleteFaces(faceIdsToDelete.ToArray());
            }
        }

        /// <summary>
        /// Links named metadata tags to the image as keywords. A missing Keyword is created first,
        /// and a link is added only when none exists for that text. Tags with an empty name are
        /// ignored, and tags equal, ignoring case, to the name of a person on one of the image's
        /// faces are skipped. Links are only added here; existing links are left as they are.
        /// </summary>
        private async Task StoreNewKeywordsFromImportedImage(NordetiaImage nordetiaImage, ImageFileModificationType imageFileModificationType, TagList metaDataKeywords, IEntityChangeTracker entityChangeTracker)
        {
            if (Logger.IsDebugEnabled)
            {
                if (metaDataKeywords != null)
                {
                    Logger.Debug("StoreNewKeywordsInExif. Called for nordetiaImage Id {0}: {1}", nordetiaImage.Id, string.Join(",", metaDataKeywords.ToStringArray()));
                }
                else
                {
                    Logger.Debug("StoreNewKeywordsInExif. Called for nordetiaImage Id {0} without keywords", nordetiaImage.Id);
                }
            }

            // Create the Master Keyword List
            List<NordetiaImageKeyword> existingNordetiaImageKeywords = await _nordetiaImageKeywordService.GetByNordetiaImage(nordetiaImage.Id);
            var orphanedNordetiaImageKeywords = new List<NordetiaImageKeyword>(existingNordetiaImageKeywords);

            if (metaDataKeywords != null)
            {
                // We only need to continue if there are non-empty keywords to save off
                var namedTags = metaDataKeywords.Where(t => !string.IsNullOrEmpty(t.FullName));
                // With no named tags nothing is looked up or added.
                if (namedTags.Any())
                {
                    // Person names from the image's faces are skipped as keywords, so a tag such
                    // as "Anna" is dropped when a face belongs to a person named "anna".
                    var faceNames = nordetiaImage.Faces.Where((f) => { return f.Person != null && !string.IsNullOrEmpty(f.Person.Name); }).Select(f => f.Person.Name).ToList();
                    var candidateKeywords = new List<string>();

                    foreach (var tag in namedTags)
                    {
                        if (!faceNames.Any(n => n.Equals(tag.FullName, StringComparison.OrdinalIgnoreCase)))
                        {
                            candidateKeywords.Add(tag.FullName);
                        }
                    }

                    foreach (string candidateKeyword in candidateKeywords)
                    {
                        // Keywords are found by name or created and recorded as new before the
                        // link is made.
                        var exitingKeyword = await _keywordService.FindByName(candidateKeyword);
                        if (exitingKeyword == null)
                        {
                            exitingKeyword = new Keyword
                            {
                                Text = candidateKeyword,
                                CreateDate = DateTime.Now
                            };
                            await _keywordService.AddAsync(exitingKeyword);
                            entityChangeTracker.AddNewKeyword(exitingKeyword);
                        }

                        // If this relationship doesn't exist, create it
                        NordetiaImageKeyword existingLink = existingNordetiaImageKeywords.FirstOrDefault(m => m.Keyword.Text == candidateKeyword);
                        // Existing links are matched on exact, case-sensitive Keyword.Text, and
                        // each existing link needs its Keyword loaded. A tag "beach" would not
                        // match a stored link to "Beach" and gets a new link.
                        if (existingLink == null)
                        {
                            var newNordetiaImageKeyword = new NordetiaImageKeyword
                            {
                                Keyword = exitingKeyword,
                                NordetiaImage = nordetiaImage
                            };
                            nordetiaImage.NordetiaImageKeywords.Add(newNordetiaImageKeyword);
                            _nordetiaImageService.Update(nordetiaImage);
                            entityChangeTracker.AddNewImageKeyword(newNordetiaImageKeyword);
                        }
                        else
                        {
                            // A matched link is taken out of the copy of the existing links.
                            orphanedNordetiaImageKeywords.Remove(existingLink);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes GPS coordinates and address onto the image from metadata or import data. For
        /// MetadataDate or Other modifications, missing GPS or address data clears the stored
        /// values. For any other type they are kept, and a missing address is filled by reverse
        /// geocoding when GPS is valid.
        /// </summary>
        private async Task StoreLocation(NordetiaImage nordetiaImage, ImageFileModificationType imageFileModificationType, GpsPosition gpsPosition, Address address)
        {
            // Valid GPS needs a non-null position with a valid coordinate and a Dimension value of
            // at least 2 once cast to int.
            bool validGps = gpsPosition is { IsValidCoordinate: true } && !((int)gpsPosition.Dimension < 2);

            if (!validGps)
            {
                // Other modification types keep the previously stored coordinates when the new
                // data lacks valid GPS.
                if (imageFileModificationType == ImageFileModificationType.MetadataDate || imageFileModificationType == ImageFileModificationType.Other)
                {
                    nordetiaImage.GpsLatLocation = null;
                    nordetiaImage.GpsLonLocation = null;
                }
            }
            else
            {
                nordetiaImage.GpsLatLocation = gpsPosition.LatitudeAsDouble;
                nordetiaImage.GpsLonLocation = gpsPosition.LongitudeAsDouble;
            }

            // A null address and one reporting Empty are handled the same way.
            if (address == null || address.Empty)
            {
                if (imageFileModificationType == ImageFileModificationType.MetadataDate || imageFileModificationType == ImageFileModificationType.Other)
                {
                    nordetiaImage.AddressCity = null;
                    nordetiaImage.AddressCountry = null;
                    nordetiaImage.AddressRegion = null;
                    nordetiaImage.AddressLine = null;
                }
                else
                {
                    // There's no saved address information, but there's a good chance we can derive it through reverse-lookup
                    if (validGps)
                    {
                        // The lookup uses the coordinates just stored above, which validGps
                        // guarantees are set. A null result leaves the address fields unchanged.
                        var reverseLookupResult = await _locationService.ReverseLookup(nordetiaImage.GpsLatLocation.Value, nordetiaImage.GpsLonLocation.Value);
                        if (reverseLookupResult != null)
                        {
                            var friendlyAddress = Models.MapDisplayComponents.FromNominatimReverseLookupResponse(reverseLookupResult).Address;
                            nordetiaImage.AddressCity = friendlyAddress.City;
                            nordetiaImage.AddressCountry = friendlyAddress.Country;
                            nordetiaImage.AddressRegion = friendlyAddress.Region;
                            nordetiaImage.AddressLine = friendlyAddress.AddressLine;
                        }
                    }
                }
            }
            else
            {
                // A provided address always wins over reverse geocoding, whatever the modification
                // type.
                nordetiaImage.AddressCity = address.City;
                nordetiaImage.AddressCountry = address.Country;
                nordetiaImage.AddressRegion = address.Region;
                nordetiaImage.AddressLine = address.AddressLine;
            }
        }

        #endregion
    }
}
