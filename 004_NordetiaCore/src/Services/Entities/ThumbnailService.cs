/*
 * Turns regions of image files into JPEG thumbnail entities, stores and loads them through the
 * thumbnail data context, and exports stored thumbnails to folders on disk. Generation resolves a
 * readable source file, crops the face rectangle with EXIF orientation applied, optionally scales
 * it, and encodes JPEG bytes. The regenerate path saves the new thumbnail, points the face and
 * possibly its person at it, and then deletes the old row. Every thumbnail read or save first runs
 * EnsureThumbsSchema, which applies pending migrations under a lock shared by all instances.
 * Exports read face lists from the in-memory data provider, sort them by photo date, and write
 * numbered files named from the person's formatted name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Microsoft.EntityFrameworkCore;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// A generic service for performing common actions on Thumbnails
    /// </summary>
    public class ThumbnailService : GenericEntityService<Thumbnail, ThumbsDataContext>, IThumbnailService
    {
        /// <summary>
        /// Used by both generation paths to resolve the caller's path before the image region is
        /// extracted.
        /// </summary>
        private readonly IImageFileUtilities imageFileUtilities;
        private readonly IPlatformServices platformServices;
        /// <summary>
        /// Shows the export summary dialog and the error dialogs raised when a folder cannot be
        /// created or a file cannot be written.
        /// </summary>
        private readonly IDialogService dialogService;
        /// <summary>
        /// Not set by the constructor; it is filled on first use by GetPeopleService, so read it
        /// only through that method.
        /// </summary>
        private IPeopleService peopleService;
        /// <summary>
        /// Not set by the constructor; it is filled on first use by GetFaceService, so read it only
        /// through that method.
        /// </summary>
        private IFaceService faceService;

        /// <summary>
        /// Static, so one lock guards the migration check across all ThumbnailService instances and
        /// threads.
        /// </summary>
        private static readonly object thumbsSchemaLock = new object();

        /// <summary>
        /// Resolves the people service from the IoC container on the first call and returns the
        /// cached instance on later calls.
        /// </summary>
        private IPeopleService GetPeopleService()
        {
            if (peopleService == null)
                peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();

            return peopleService;
        }

        /// <summary>
        /// Resolves the face service from the IoC container on the first call and returns the
        /// cached instance on later calls.
        /// </summary>
        private IFaceService GetFaceService()
        {
            if (faceService == null)
                faceService = Mvx.IoCProvider.Resolve<IFaceService>();

            return faceService;
        }

        /// <summary>
        /// The base class receives the scope factory, the ambient context locator and a service
        /// name. The people and face services are not injected here and are resolved on first use
        /// instead.
        /// </summary>
        public ThumbnailService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator, IImageFileUtilities imageFileUtilities, IPlatformServices platformServices, IDialogService dialogService) 
            : base(dbContextScopeFactory, ambientDbContextLocator, "ThumbnailService")
        {
            this.imageFileUtilities = imageFileUtilities;
            this.platformServices = platformServices;
            this.dialogService = dialogService;
        }

        /// <summary>
        /// Crops the rectangle from the full-size image without scaling and encodes it as JPEG at
        /// quality 90. The existence check runs against the caller's path before it is resolved, so
        /// the resolved path given to ExtractImageRegion is not checked separately. The bitmap is
        /// disposed once its bytes are taken, and the returned Thumbnail has not been saved.
        /// </summary>
        public Thumbnail GenerateThumbnail(string filePath, ExifOrientation exifOrientation, Rectangle rectangle)
        {
            if (filePath == null) 
                throw new ArgumentNullException("filePath");
            if (!File.Exists(filePath)) 
                throw new IOException("file not found '" + filePath + "'");

            using (var bitmap = ImageUtils.ExtractImageRegion(imageFileUtilities.ResolveNativelySupportedFile(filePath), exifOrientation, rectangle))
            {
                var thumbnail = new Thumbnail {
                    Data = ImageUtils.GetJpegBytes(bitmap, 90)
                };
                return thumbnail;
            }
        }

        /// <summary>
        /// Generates a thumnbnail for a known face that belongs to the specified <see cref="NordetiaImage"/>
        /// </summary>
        /// <param name="nordetiaImage">The image to generate a thumbnail for</param>
        /// <param name="imageFile">One of the <see cref="ImageFile"/>'s that belongs to the <see cref="NordetiaImage"/></param>
        /// <param name="face">The matching face</param>
        public Thumbnail GenerateFaceThumbnail(NordetiaImage nordetiaImage, ImageFile imageFile, Face face)
        {
            // The face computes its own region rectangle for the image's EXIF orientation. The
            // image file's Path is passed unchanged, unlike the scaled image-based overloads,
            // which use GetAbsoluteFilePath.
            return GenerateThumbnail(imageFile.Path, (ExifOrientation)nordetiaImage.ExifOrientation, face.GetRegionRectangle(nordetiaImage.ExifOrientation));
        }

        public Thumbnail GenerateFaceThumbnail(NordetiaImage nordetiaImage, ImageFile imageFile, MetadataFaceRegion metadataFaceRegion)
        {
            // Metadata regions are converted with ToRectangle without consulting the orientation,
            // while the orientation still controls how the source image is read.
            return GenerateThumbnail(imageFile.Path, (ExifOrientation)nordetiaImage.ExifOrientation, metadataFaceRegion.ToRectangle());
        }

        /// <summary>
        /// Path-based entry point for face thumbnails that scales the region to the application's
        /// default face thumbnail size.
        /// </summary>
        public Thumbnail GenerateScaledFaceThumbnail(string filePath, ExifOrientation exifOrientation, Rectangle rectangle)
        {
            return GenerateScaledThumbnail(filePath, exifOrientation, rectangle, AppSettings.DEFAULT_FACE_THUMBNAIL_SIZE);
        }

        /// <summary>
        /// Tries the preferred image file first and then the image's other files, returning the
        /// first thumbnail that generates without an IOException. Any other exception type escapes
        /// immediately. If every candidate fails, the last IOException is thrown; if there were no
        /// candidates at all, a new generic IOException is thrown. Example: the preferred file is
        /// missing and the second file exists, so one warning is logged and the second file's
        /// thumbnail is returned.
        /// </summary>
        public Thumbnail GenerateScaledFaceThumbnail(NordetiaImage nordetiaImage, ImageFile imageFile, Face face)
        {
            // Computed once before the loop because the rectangle depends only on the face and the
            // orientation, not on which file is read.
            var rectangle = face.GetRegionRectangle(nordetiaImage.ExifOrientation);
            IOException lastFileNotFound = null;

            foreach (var candidate in EnumerateSourceImageFiles(nordetiaImage, imageFile))
            {
                var candidatePath = candidate.GetAbsoluteFilePath();

                try
                {
                    return GenerateScaledThumbnail(candidatePath, (ExifOrientation)nordetiaImage.ExifOrientation, rectangle, AppSettings.DEFAULT_FACE_THUMBNAIL_SIZE);
                }
                catch (IOException ioe)
                {
                    // Keeping the exception instead of throwing lets the loop move on to the next
                    // candidate file.
                    lastFileNotFound = ioe;
                    Logger.Warn("The File at path {0} did not exist or could not be opened", candidatePath);
                }
            }

            throw lastFileNotFound ?? new IOException("file not found");
        }

        /// <summary>
        /// Lazily yields the preferred file first, then each non-null file of the image whose Id
        /// differs from the preferred one, so the preferred file is never tried twice. A null image
        /// or null ImageFiles yields only the preferred file, and with both null nothing is
        /// yielded. Example: files with Ids 1, 2, 3 and a preferred Id of 2 give the order 2, 1, 3.
        /// </summary>
        private static IEnumerable<ImageFile> EnumerateSourceImageFiles(NordetiaImage nordetiaImage, ImageFile preferred)
        {
            if (preferred != null)
                yield return preferred;

            if (nordetiaImage?.ImageFiles == null)
                yield break;

            foreach (var candidate in nordetiaImage.ImageFiles)
            {
                if (candidate == null)
                    continue;

                if (preferred != null && candidate.Id == preferred.Id)
                    continue;

                yield return candidate;
            }
        }

        /// <summary>
        /// Uses only the given image file, with no fallback to the image's other files, so a
        /// missing file surfaces as an IOException from GenerateScaledThumbnail.
        /// </summary>
        public Thumbnail GenerateScaledFaceThumbnail(NordetiaImage nordetiaImage, ImageFile imageFile, MetadataFaceRegion metadataFaceRegion)
        {
            var filePath = imageFile.GetAbsoluteFilePath();
            return GenerateScaledThumbnail(filePath, (ExifOrientation)nordetiaImage.ExifOrientation, metadataFaceRegion.ToRectangle(), AppSettings.DEFAULT_FACE_THUMBNAIL_SIZE);
        }

        /// <summary>
        /// Resolves the path first and then checks the resolved result, so a null or empty
        /// resolution and a missing resolved file both raise an IOException naming the caller's
        /// original path. The region is cropped, scaled with ScaleBitmapFill to targetSize using
        /// default interpolation, compositing and smoothing, and encoded as JPEG at quality 70,
        /// lower than the unscaled path's 90. The nested using blocks dispose both bitmaps after
        /// encoding.
        /// </summary>
        public Thumbnail GenerateScaledThumbnail(string filePath, ExifOrientation exifOrientation, Rectangle rectangle, Size targetSize)
        {
            if (filePath == null) 
                throw new ArgumentNullException("filePath");

            var resolvedFilePath = imageFileUtilities.ResolveNativelySupportedFile(filePath);

            if (string.IsNullOrEmpty(resolvedFilePath) || !File.Exists(resolvedFilePath)) 
                throw new IOException("file not found '" + filePath + "'");

            using (var bitmap = ImageUtils.ExtractImageRegion(resolvedFilePath, exifOrientation, rectangle))
            using (var scaledBitmap = ImageUtils.ScaleBitmapFill(bitmap, targetSize, System.Drawing.Drawing2D.InterpolationMode.Default, System.Drawing.Drawing2D.CompositingQuality.Default, System.Drawing.Drawing2D.SmoothingMode.Default))
            {
                var thumbnail = new Thumbnail 
                {
                    Data =  ImageUtils.GetJpegBytes(scaledBitmap, 70L)
                };
                return thumbnail;
            }
        }

        /// <summary>
        /// The schema check runs synchronously on the calling thread before the query starts. The
        /// lookup itself runs through the base class inside a read-only scope, and callers such as
        /// WriteThumbnailToFile test the result for null.
        /// </summary>
        public Task<Thumbnail> GetThumbnailAsync(long thumbnailId)
        {
            EnsureThumbsSchema();
            //Operating on the assumption that the 'in use' scope is a Read Only scope that won't commit any db changes
            return this.ExecuteInReadOnlyDbContextScopeAsync(db => FindAsync(thumbnailId));
        }

        /// <summary>
        /// Forces a fresh read-only scope so the lookup neither joins nor changes any ambient scope
        /// the caller already has open.
        /// </summary>
        public Thumbnail GetThumbnail(long thumbnailId)
        {
            EnsureThumbsSchema();
            //Operating on the assumption that the 'in use' scope is a Read Only scope that won't commit any db changes
            using (DbContextScopeFactory.CreateReadOnly(DbContextScopeOption.ForceCreateNew))
            {
                return Find(thumbnailId);
            }
        }

        /// <summary>
        /// Adds the thumbnail in a new scope and commits it at once, independent of any ambient
        /// scope, so the row is stored even if the caller's own scope is never saved.
        /// RegenerateThumbnail reads thumbnail.Id right after this call, relying on the saved row's
        /// key being set on the entity.
        /// </summary>
        public async Task SaveThumbnail(Thumbnail thumbnail)
        {
            EnsureThumbsSchema();
            using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                GetAmbientDbContext().Thumbnails.Add(thumbnail);
                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Called at the start of every thumbnail read and save. The lock keeps the
        /// pending-migration check and its application together, so two threads cannot both see
        /// pending migrations and apply them at the same time. It opens its own scope to reach the
        /// ThumbsDataContext.
        /// </summary>
        private void EnsureThumbsSchema()
        {
            lock (thumbsSchemaLock)
            {
                using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                {
                    var context = dbContextScope.DbContexts.Get<ThumbsDataContext>();
                    if (context.Database.GetPendingMigrations().Any())
                    {
                        context.ApplyPendingMigrations();
                    }
                }
            }
        }

        /// <summary>
        /// Resolves one change tracker for the whole batch, regenerates each face inside a joined
        /// scope, and saves that scope once after the loop; faces that cannot be loaded are logged
        /// and skipped. Tracked face and person changes are published to the data provider only
        /// after the scope is disposed. The new thumbnail rows are committed earlier, each in its
        /// own scope inside SaveThumbnail.
        /// </summary>
        public async Task RegenerateFaceThumbnails(long[] faceIds)
        {
            var trackChanges = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                foreach (var faceId in faceIds)
                {
                    var face = await GetFaceService().GetFaceDetails(faceId);
                    if (face == null)
                    {
                        Logger.Warn($"Attempted to load Face with Id {faceId} but it couldn't be found in the database");
                        continue;
                    }

                    // The image loaded with the face supplies the ImageFiles that
                    // RegenerateThumbnail searches for an existing source file.
                    await RegenerateThumbnail(face, face.NordetiaImage, trackChanges);
                }

                await dbContextScope.SaveChangesAsync();
            }

            await trackChanges.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Exports one subfolder per person, each holding that person's face thumbnails ordered by
        /// photo date. If any folder cannot be created, the method returns at once, skipping the
        /// remaining people and the summary dialog; CreateThumbnailFolder has already shown the
        /// error. All other exceptions, including the UnauthorizedAccessException thrown by
        /// PrepareToExportThumbnails, are logged here and end the export without the summary
        /// dialog.
        /// </summary>
        public async Task ExportFaceThumbnails(long[] peopleIds, string destFolder, PersonNameFormat nameFormat = PersonNameFormat.AsIs)
        {
            using (DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                try
                {
                    // Sums the lengths of the sorted face lists passed to
                    // PrepareToExportThumbnails; this total is what the summary reports.
                    var faceIdsCount = 0;
                    foreach (var sourcePersonId in peopleIds)
                    {
                        var sourcePerson = await GetPeopleService().FindAsync(sourcePersonId);
                        if (sourcePerson == null)
                        {
                            Logger.Warn($"Unable to load record person for person with Id {sourcePersonId}");
                            continue;
                        }

                        //Create a folder to export the thumbnails to. This is a subfolder of the selected file path
                        var thumbnailFolder = CreateThumbnailFolder(destFolder, sourcePerson.Name, false, nameFormat);
                        if (string.IsNullOrEmpty(thumbnailFolder))
                            return;

                        // First, collect all faces that have both PersonId and NordetiaImageId set
                        var candidateFaceIds = NordetiaDataProvider.Faces.Values
                            .Where(f => f.PersonId == sourcePersonId && f.NordetiaImageId != null)
                            .Select(f => f.Id)
                            .ToArray();

                        // Load photo dates for sorting
                        var facesWithImages = new List<(long faceId, DateTime imageDate)>();
                        // Each candidate is loaded one at a time to reach its image's date, and
                        // faces whose image does not load are dropped from the export.
                        foreach (var faceId in candidateFaceIds)
                        {
                            var face = await GetFaceService().GetFaceDetails(faceId);
                            if (face?.NordetiaImage != null)
                            {
                                // An image without a date sorts as DateTime.MaxValue, so undated
                                // faces come after all dated ones. OrderBy is stable, so faces
                                // with equal dates keep the data provider's enumeration order.
                                facesWithImages.Add((faceId, face.NordetiaImage.ImageDate ?? DateTime.MaxValue));
                            }
                        }

                        // Sort by photo date (earliest first) and extract face IDs
                        var associatedFaces = facesWithImages
                            .OrderBy(f => f.imageDate)
                            .Select(f => f.faceId)
                            .ToArray();
                        
                        await PrepareToExportThumbnails(associatedFaces, sourcePerson.Name, thumbnailFolder, nameFormat);
                        faceIdsCount += associatedFaces.Length;
                    }

                    Logger.Debug($"Exported {faceIdsCount} thumbnail(s) from {peopleIds.Length} person(s)");
                    dialogService.InformationDialog(string.Format(Nordetia.Core.Resources.Strings.Task_Export_Thumbnails, faceIdsCount), Nordetia.Core.Resources.Strings.Export_Thumbnails_Title);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "An unexpected error occurred while attempting to export the selected people thumbnails to folder " + destFolder);
                }
            }
        }

        /// <summary>
        /// Exports a caller-chosen set of faces into a single person folder. Only ids present in
        /// the data provider's face cache with an image set are kept, sorted by photo date as in
        /// the per-person overload. A failed folder creation returns early, and other exceptions
        /// are logged without the summary dialog.
        /// </summary>
        public async Task ExportFaceThumbnails(long[] faceIds, string personName, string destFolder, PersonNameFormat nameFormat = PersonNameFormat.AsIs)
        {
            using (DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                try
                {
                    //Create a folder to export the thumbnails to. This is a subfolder of the selected file path
                    var thumbnailFolder = CreateThumbnailFolder(destFolder, personName, false, nameFormat);
                    if (string.IsNullOrEmpty(thumbnailFolder))
                        return;

                    // Load faces with NordetiaImages to get photo dates for chronological sorting
                    var candidateFaceIds = NordetiaDataProvider.Faces.Values
                        .Where(f => faceIds.Contains(f.Id) && f.NordetiaImageId != null)
                        .Select(f => f.Id)
                        .ToArray();
                    
                    var facesWithImages = new List<(long faceId, DateTime imageDate)>();
                    // Uses the same date lookup and MaxValue fallback as the per-person overload;
                    // ids whose face or image does not load are dropped.
                    foreach (var faceId in candidateFaceIds)
                    {
                        var face = await GetFaceService().GetFaceDetails(faceId);
                        if (face?.NordetiaImage != null)
                        {
                            facesWithImages.Add((faceId, face.NordetiaImage.ImageDate ?? DateTime.MaxValue));
                        }
                    }

                    // Sort by photo date (earliest first)
                    var sortedFaceIds = facesWithImages
                        .OrderBy(f => f.imageDate)
                        .Select(f => f.faceId)
                        .ToArray();

                    await PrepareToExportThumbnails(sortedFaceIds, personName, thumbnailFolder, nameFormat);

                    Logger.Debug($"Exported {faceIds.Length} thumbnail(s) from {personName}");
                    dialogService.InformationDialog(string.Format(Nordetia.Core.Resources.Strings.Task_Export_Thumbnails, faceIds.Length), Nordetia.Core.Resources.Strings.Export_Thumbnails_Title);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"An unexpected error occurred while attempting to export the selected people details thumbnails to folder " + destFolder);
                }
            }
        }

        /// <summary>
        /// Writes each person's own thumbnail, not their face thumbnails, into one shared folder,
        /// using the surname-first name format by default. Files get no sequence prefix because
        /// useSequencePrefix is false. People that cannot be loaded or have no ThumbnailId are
        /// logged and skipped.
        /// </summary>
        public async Task ExportFaceIdentifyingThumbnails(long[] peopleIds, string destFolder, PersonNameFormat nameFormat = PersonNameFormat.LastNameFirst)
        {
            using (DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                try
                {
                    var faceIdsCount = 0;
                    // The person name is ignored when isIdentifyingThumbnail is true, so an empty
                    // string is passed.
                    var identifyingThumbnailFolder = CreateThumbnailFolder(destFolder, string.Empty, true);
                    if (string.IsNullOrEmpty(identifyingThumbnailFolder))
                        return;

                    // The width is the digit count of the number of people, but never below 6.
                    int totalPeople = peopleIds.Length;
                    int paddingWidth = totalPeople.ToString().Length;
                    if (paddingWidth < 6) paddingWidth = 6;

                    int counter = 1;

                    foreach (var sourcePersonId in peopleIds)
                    {
                        var sourcePerson = await GetPeopleService().FindAsync(sourcePersonId);
                        // A person with no thumbnail is logged and skipped like a missing one.
                        if (sourcePerson != null && sourcePerson.ThumbnailId != null)
                        {
                            await WriteThumbnailToFile(sourcePerson.ThumbnailId.Value, sourcePerson.Name, identifyingThumbnailFolder, counter, paddingWidth, false, nameFormat);
                            faceIdsCount++;
                            counter++;
                        }
                        else
                        {
                            Logger.Warn($"Unable to load record person or thumbnail for person with Id {sourcePersonId}");
                        }
                    }

                    Logger.Debug($"Exported {faceIdsCount} thumbnail(s) from {peopleIds.Length} person(s)");
                    dialogService.InformationDialog(string.Format(Nordetia.Core.Resources.Strings.Task_Export_Thumbnails, faceIdsCount), Nordetia.Core.Resources.Strings.Export_Thumbnails_Title);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "An unexpected error occurred while attempting to export the selected identifying thumbnails to folder " + destFolder);
                }
            }
        }

        /// <summary>
        /// Regenerates the <see cref="Face"/>'s <see cref="Thumbnail"/>
        /// </summary>
        /// <param name="face">The face to regenerate the thumbnail for, must have its <see cref="Face.PersonId"/> property populated, and should normally also have its <see cref="Face.NordetiaImageId"/> set, although in some situations the associated image may be passed in directly</param>
        /// <param name="nordetiaImage">The <see cref="NordetiaImage"/> that is associated with the <see cref="Face"/></param>
        public async Task RegenerateFaceThumbnail(Face face, NordetiaImage nordetiaImage)
        {
            //Ensure the face is tracked
            var trackChanges = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            //Make sure to use the current db scope, otherwise changes will not marked on the correct instance of an EntityContext
            using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                await RegenerateThumbnail(face, nordetiaImage, trackChanges);
                await dbContextScope.SaveChangesAsync();
            }

            // A face with Id 0 has not been stored, so RegenerateThumbnail neither updated nor
            // tracked it and there is nothing to publish.
            if (face.Id != 0)
                await trackChanges.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Picks the first image file that exists on disk and logs each missing one; if none
        /// exists, it returns without generating anything and leaves the face unchanged. The
        /// person's thumbnail follows the face when it was this face's old thumbnail, when the
        /// person has none, or when it points at a row that no longer exists. After saving the new
        /// thumbnail and repointing the face, and the person if needed, it deletes the old
        /// thumbnail row when its Id differs from the new one.
        /// </summary>
        private async Task RegenerateThumbnail(Face face, NordetiaImage nordetiaImage, IEntityChangeTracker entityChangeTracker)
        {
            if (face == null) 
                throw new ArgumentNullException("face");

            var sourceFile = (ImageFile) null;
            foreach (var imagefile in nordetiaImage.ImageFiles)
            {
                var filePath = imagefile.GetAbsoluteFilePath();
                if (File.Exists(filePath))
                {
                    sourceFile = imagefile;
                    break;
                }
                Logger.Warn("The File at path {0} did not exist", filePath);
            }
            if (sourceFile == null)
            {
                Logger.Warn($"Tag That Photo was unable to locate the source file for faceId {face.Id}");
                return;
            }

            var person = face.Person;
            // face.Person may not be loaded even when PersonId is set, so the person is fetched by
            // Id as a fallback.
            if (person == null && face.PersonId.HasValue)
            {
                person = await GetPeopleService().FindAsync(face.PersonId.Value);
            }

            var oldThumbnailId = face.ThumbnailId;
            bool isPrimaryThumb = false;
            if (person != null)
            {
                // This is also true when both ids are null; in that case the repair flag below is
                // set as well.
                isPrimaryThumb = person.ThumbnailId == oldThumbnailId;
            }

            bool needsPersonThumbnailRepair = false;
            if (person != null)
            {
                if (!person.ThumbnailId.HasValue)
                {
                    needsPersonThumbnailRepair = true;
                }
                else
                {
                    // A stored id whose row no longer exists counts the same as having no
                    // thumbnail, so the person's thumbnail is repaired from this face.
                    var existingPersonThumb = await GetThumbnailAsync(person.ThumbnailId.Value);
                    if (existingPersonThumb == null)
                        needsPersonThumbnailRepair = true;
                }
            }

            // Passing sourceFile as the preferred candidate means it is tried first, with the
            // image's other files as fallback if it cannot be opened.
            var thumbnail = GenerateScaledFaceThumbnail(nordetiaImage, sourceFile, face);
            await SaveThumbnail(thumbnail);

            // thumbnail.Id is the key set by the save just above.
            face.ThumbnailId = thumbnail.Id;
            // Only a stored face is updated and tracked; an unsaved face just has the new
            // ThumbnailId set in memory.
            if (face.Id != 0)
            {
                await GetFaceService().UpdateAsync(face, false);
                entityChangeTracker.AddModifiedFace(face);
            }

            if (person != null && (isPrimaryThumb || needsPersonThumbnailRepair))
            {
                person.ThumbnailId = thumbnail.Id;
                // When the person was loaded by id separately from face.Person, both instances get
                // the new id so the face's navigation property does not keep the old value.
                if (face.Person != null && face.Person != person)
                    face.Person.ThumbnailId = thumbnail.Id;

                // An unsaved person changes only in memory, and the tracker records a person
                // change only when the face is stored as well.
                if (person.Id != 0)
                {
                    GetPeopleService().Update(person);
                    if (face.Id != 0)
                        entityChangeTracker.UpdateModifiedPerson(person);
                }
            }

            // Deletion happens after the face and person point at the new thumbnail. It runs in a
            // separate forced-new scope that is committed at once, so the old row is removed even
            // before the caller's scope is saved.
            if (oldThumbnailId.HasValue && oldThumbnailId.Value != thumbnail.Id)
            {

                using (var innerDbContext = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                {
                    var existingThumb = await GetThumbnailAsync(oldThumbnailId.Value);
                    if (existingThumb != null)
                    {
                        Delete(existingThumb);
                        await innerDbContext.SaveChangesAsync();
                    }
                }

            }
        }

        /// <summary>
        /// Writes each face's thumbnail with a zero-padded sequence prefix that follows the given
        /// order. Missing faces and faces without a ThumbnailId are logged and skipped without
        /// using a sequence number, so written files are numbered without gaps. A false result from
        /// WriteThumbnailToFile, for a missing thumbnail row or a failed write, throws
        /// UnauthorizedAccessException; this stops the export, and the calling export method
        /// catches and logs it.
        /// </summary>
        private async Task PrepareToExportThumbnails(long[] faceIds, string personName, string tmbnFolder, PersonNameFormat nameFormat = PersonNameFormat.AsIs)
        {
            // Processes the faceids to export their thumbnails
            int totalFaces = faceIds.Length;
            // The width is the digit count of the face total but never below 6: with 250 faces the
            // width is 6 and file 12 gets the prefix 000012, while 1,234,567 faces give a width of
            // 7.
            int paddingWidth = totalFaces.ToString().Length;
            if (paddingWidth < 6) paddingWidth = 6;

            int counter = 1;

            foreach (var faceId in faceIds)
            {
                var face = await GetFaceService().FindAsync(faceId);
                if (face == null)
                {
                    Logger.Warn($"Attempted to load Face with Id {faceId} but it couldn't be found in the database");
                    continue;
                }

                if (!face.ThumbnailId.HasValue)
                {
                    Logger.Warn($"FaceId {faceId} for person '{personName}' had no thumbnail value!");
                    continue;
                }

                if (!await WriteThumbnailToFile(face.ThumbnailId.Value, personName, tmbnFolder, counter, paddingWidth, true, nameFormat))
                    throw new UnauthorizedAccessException();

                counter++;
            }
        }

        /// <summary>
        /// Loads the thumbnail and writes its JPEG bytes to a file in tmbnFolder, replacing any
        /// file already at that path. With the prefix, sequence 7 at width 6 for 'Mary Ann Lee' in
        /// surname-first format gives 000007_, then the sanitized 'Lee_Mary Ann', then .jpg;
        /// without the prefix, the name is only the sanitized person name plus .jpg. Returns false
        /// when the row is missing or the write throws, and only the write failure shows an error
        /// dialog.
        /// </summary>
        private async Task<bool> WriteThumbnailToFile(long thumbnailId, string personName, string tmbnFolder, int sequenceNumber = 1, int paddingWidth = 6, bool useSequencePrefix = true, PersonNameFormat nameFormat = PersonNameFormat.AsIs)
        {
            var thumbnail = await GetThumbnailAsync(thumbnailId);
            if (thumbnail == null)
            {
                Logger.Warn($"Attempted to load Thumbnail with Id {thumbnailId} for person '{personName}' but it couldn't be found in the database");
                return false;    
            }

            // Build filename with optional sequence prefix
            string fileName;
            if (useSequencePrefix)
            {
                string sequenceStr = sequenceNumber.ToString().PadLeft(paddingWidth, '0');
                fileName = sequenceStr + "_" + IOUtilities.SanitizeFileName(FormatPersonNameForFile(personName, nameFormat)) + ".jpg";
            }
            else
            {
                fileName = IOUtilities.SanitizeFileName(FormatPersonNameForFile(personName, nameFormat)) + ".jpg";
            }
            
            var imageFilePath = Path.Combine(tmbnFolder, fileName);

            try
            {
                File.WriteAllBytes(imageFilePath, thumbnail.Data);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to write content to " + imageFilePath);
                dialogService.ErrorDialog(ex.Message, Nordetia.Core.Resources.Strings.Export_Thumbnails_Title_Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the export folder under tmbnFolder: a fixed name for identifying thumbnails,
        /// otherwise the formatted, sanitized person name between a fixed prefix and a _Thumbnails
        /// suffix. The folder is created only if it does not exist yet. On any failure it logs,
        /// shows an error dialog and returns an empty string, which each caller treats as the
        /// signal to stop.
        /// </summary>
        private string CreateThumbnailFolder(string tmbnFolder, string personName, bool isIdentifyingThumbnail = false, PersonNameFormat nameFormat = PersonNameFormat.AsIs)
        {
            try
            {
                if (isIdentifyingThumbnail)
                {
                    tmbnFolder = Path.Combine(tmbnFolder, "TagThatPhoto_Identifying_Thumbnails");
                }
                else
                {
                    string dataStr = FormatPersonNameForFile(personName, nameFormat);
                    tmbnFolder = Path.Combine(tmbnFolder, "TagThatPhoto_" + IOUtilities.SanitizeFileName(dataStr) + "_Thumbnails");
                }

                if (!Directory.Exists(tmbnFolder))
                {
                    Logger.Debug("Thumbnails folder " + tmbnFolder + " doesn't exist. Creating it...");
                    Directory.CreateDirectory(tmbnFolder);
                }                
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to create thumbnails folder: " + tmbnFolder);
                tmbnFolder = string.Empty;
                dialogService.ErrorDialog(ex.Message, Nordetia.Core.Resources.Strings.Export_Thumbnails_Title_Error);
            }

            return tmbnFolder;
        }

        /// <summary>
        /// A blank or null name becomes "Unknown". Only AsIs keeps the name order, and
        /// every other format is reordered surname first.
        /// </summary>
        private string FormatPersonNameForFile(string personName, PersonNameFormat nameFormat = PersonNameFormat.AsIs)
        {
            if (string.IsNullOrWhiteSpace(personName))
                return "Unknown";

            // Trim the name
            var trimmedName = personName.Trim();

            if (nameFormat == PersonNameFormat.AsIs)
            {
                // Regular format: just return the trimmed name as-is
                return trimmedName;
            }

            // Last_First format: parse and reorder
            return ParseAndFormatName(trimmedName);
        }

        /// <summary>
        /// Treats the last space- or tab-separated word as the surname, moves a recognised suffix
        /// along with it, and joins the remaining words with single spaces after an underscore.
        /// Examples: 'John Smith Jr.' gives 'Smith Jr._John', and 'Mary  Ann Lee' gives 'Lee_Mary
        /// Ann'. A single word, or two words where the second is a suffix such as 'Tom V', is
        /// returned unchanged.
        /// </summary>
        private string ParseAndFormatName(string fullName)
        {
            // Common suffixes to detect at the end of names
            string[] suffixes = { "jr", "jr.", "sr", "sr.", "ii", "iii", "iv", "v", "2nd", "3rd" };
            
            string[] nameParts = fullName.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            
            if (nameParts.Length == 1)
            {
                // Single word name - return as-is
                return fullName;
            }

            string suffix = null;
            int lastPartIndex = nameParts.Length - 1;

            // Check if the last part is a suffix
            if (suffixes.Contains(nameParts[lastPartIndex].ToLower().TrimEnd('.')))
            {
                suffix = nameParts[lastPartIndex];
                lastPartIndex--;
            }

            // Reached when the only words are one name and a suffix, which leaves no first names
            // to move.
            if (lastPartIndex < 1)
            {
                // Only suffix remains - shouldn't happen but handle gracefully
                return fullName;
            }

            // Last name (with suffix if present)
            string lastName = nameParts[lastPartIndex];
            if (suffix != null)
            {
                lastName = lastName + " " + suffix;
            }

            // First + Middle name (everything else)
            string firstNames = string.Join(" ", nameParts.Take(lastPartIndex));

            // Format: Last_First
            return lastName + "_" + firstNames;
        }
    }
}
