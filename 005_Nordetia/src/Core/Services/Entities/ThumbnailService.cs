using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using Nordetia.Core.Constants;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using App.Resources2;
using MvvmCross;
using ExifOrientation = Nordetia.Core.Imaging.ExifOrientation;

namespace Nordetia.Core.Services.Entities
{
    public class ThumbnailService : GenericEntityService<Thumbnail, ThumbsDataContext>, IThumbnailService, IEntityService<Thumbnail>
    {
        private readonly IImageFileUtilities _imageFileUtilities;
        private IPeopleService _peopleService;
        private IFaceService _faceService;
        private readonly IPlatformServices _platformServices;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Resolved lazily on first use instead of in the constructor.
        /// </summary>
        private IPeopleService PeopleService => _peopleService ?? (_peopleService = Mvx.IoCProvider.Resolve<IPeopleService>());
        private IFaceService FaceService => _faceService ?? (_faceService = Mvx.IoCProvider.Resolve<IFaceService>());

        /// <summary>
        /// Extract a specific face region from a specific image and return a copy of that
        /// region as a thumbnail.
        /// </summary>
        /// <param name="filePath"> Path to an image file. </param>
        /// <param name="exifOrientation"></param>
        /// <param name="rectangle"> Identifies region in image. </param>
        /// <returns> Thumbnail. </returns>
        public Thumbnail GenerateThumbnail(
            string               filePath, 
            ExifOrientation      exifOrientation, 
            Rectangle            rectangle)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(StringResources.Error_Parameter_Ntc1_0Null_Template.Fmt("filePath"));
            }

            if (!File.Exists(filePath))
            {
                throw new IOException(StringResources.Error_File_NotFound_Template0_Ntc1_0.Fmt(filePath));
            }

            // The path is passed through ResolveNativelySupportedFile before decoding, so formats
            // System.Drawing cannot read may be swapped for another file. The existence check
            // above only covers the original path.
            using ( var bitmap = ImageUtils.ExtractImageRegion(
                _imageFileUtilities.ResolveNativelySupportedFile(filePath),
                exifOrientation, 
                rectangle) )
            {
                // Quality 90 is for the full-size crop. The scaled variant uses 70.
                var thumb = new Thumbnail{Data = bitmap.GetJpegBytes(90)};
                return thumb;
            }
        }

        /// <summary>
        /// Generate a JPEG thumbnail for a specific face in an image.
        /// You may want to resize the returned thumbnail using ScaleBitmap().
        /// </summary>
        /// <param name="nordetiaImage"> Image that contains the face. </param>
        /// <param name="imageFile"> One of the image files. </param>
        /// <param name="face"> A face. </param>
        /// <returns> Thumbnail for the face. </returns>
        public Thumbnail GenerateFaceThumbnail(NordetiaImage nordetiaImage, ImageFile imageFile, Face face)
        {
            var thumb = 
                GenerateThumbnail(
                    imageFile.Path, 
                    (ExifOrientation) nordetiaImage.ExifOrientation, 
                    face.GetRegionRectangle());

            return thumb;
        }

        public Thumbnail GenerateFaceThumbnail(NordetiaImage                 nordetiaImage, 
                                               ImageFile                imageFile, 
                                               MetadataFaceRegion       metadataFaceRegion)
        {
            var thumb = 
                GenerateThumbnail(
                    imageFile.Path,
                    (ExifOrientation) nordetiaImage.ExifOrientation,
                    metadataFaceRegion.ToRectangle());

            return thumb;
        }

        public Thumbnail GenerateScaledFaceThumbnail(
            string          filePath,
            ExifOrientation exifOrientation,
            Rectangle       rectangle)
        {
            var thumb = GenerateScaledThumbnail(
                filePath, 
                exifOrientation, 
                rectangle, 
                AppSettings.DEFAULT_FACE_THUMBNAIL_SIZE);
            return thumb;
        }

        /// <summary>
        /// Generate a scaled JPEG thumbnail for the specific face in an image.
        /// </summary>
        /// <param name="nordetiaImage"> Image that contains the face. </param>
        /// <param name="imageFile"> One of the image files. </param>
        /// <param name="face"> A face. </param>
        /// <returns> Thumbnail for the face. </returns>
        public Thumbnail GenerateScaledFaceThumbnail(NordetiaImage                  nordetiaImage, 
                                                     ImageFile                 imageFile, 
                                                     Face                      face)
        {
            var filePath = imageFile.GetAbsoluteFilePath();
            var thumb = 
                GenerateScaledThumbnail(
                    filePath,
                    (ExifOrientation) nordetiaImage.ExifOrientation, 
                    face.GetRegionRectangle(),
                    AppSettings.DEFAULT_FACE_THUMBNAIL_SIZE);

            return thumb;
        }

        public Thumbnail GenerateScaledFaceThumbnail(NordetiaImage                   nordetiaImage,
                                                     ImageFile                  imageFile,
                                                     MetadataFaceRegion         metadataFaceRegion)
        {
            var filePath = imageFile.GetAbsoluteFilePath();
            var thumb = 
                GenerateScaledThumbnail(
                    filePath, 
                    (ExifOrientation) nordetiaImage.ExifOrientation, 
                    metadataFaceRegion.ToRectangle(),
                    AppSettings.DEFAULT_FACE_THUMBNAIL_SIZE);

            return thumb;
        }

        /// <summary>
        /// Extract a face region from an image and scale it down to specified size.
        /// </summary>
        /// <param name="filePath"> Image to extract face from. </param>
        /// <param name="exifOrientation"></param>
        /// <param name="rectangle"> Mwg rectangle to extract. </param>
        /// <param name="targetSize"> Target size. </param>
        /// <returns> Scaled thumbnail. </returns>
        public Thumbnail GenerateScaledThumbnail(
            string               filePath,  
            ExifOrientation      exifOrientation,
            Rectangle            rectangle,
            Size                 targetSize)
        {

            // Both the crop and the resized bitmap are disposed once the JPEG bytes are taken. The
            // Thumbnail keeps only the byte array.
            using (var bitmap = ImageUtils.ExtractImageRegion(
                _imageFileUtilities.ResolveNativelySupportedFile(filePath),
                exifOrientation,
                rectangle) )
            using (var resizedBitmap = bitmap.ScaleBitmap(
                targetSize,
                InterpolationMode.Default,
                CompositingQuality.Default,
                SmoothingMode.Default) )
            {
                var thumb = new Thumbnail { Data = resizedBitmap.GetJpegBytes(70) };
                return thumb;
            }
        }

        public Task<Thumbnail> GetThumbnailAsync(long thumbnailId)
        {
            // Read-only scope, so the lookup never saves any changes.
            var result = ExecuteInReadOnlyDbContextScopeAsync(context => FindAsync(thumbnailId));
            return result;
        }

        public Thumbnail GetThumbnail(long thumbnailId)
        {
            // ForceCreateNew gives this read its own context, so it ignores entities tracked by
            // any ambient scope.
            using (DbContextScopeFactory.CreateReadOnly(DbContextScopeOption.ForceCreateNew))
            {
                return Find(thumbnailId);
            }
        }

        public async Task SaveThumbnail(Thumbnail thumbnail)
        {
            // ForceCreateNew makes the save happen now, apart from any enclosing scope. A caller's
            // later failure does not roll this thumbnail back.
            using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                GetAmbientDbContext().Thumbnails.Add(thumbnail);
                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Regenerate the thumbnails for the specified faces.
        /// The thumbnails for all people associated with the faces
        /// will also change, potentially.
        /// </summary>
        /// <param name="faceIds"> Faces to regenerate. </param>
        public async Task RegenerateFaceThumbnails(long[] faceIds)
        {
            // One change tracker gathers faces and people from every face in the batch. It
            // publishes once, only after the outer scope has saved.
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                // A face id that is not found is logged and skipped, so one bad id does not stop
                // the batch. A thrown exception still aborts the whole batch before the save.
                foreach (var id in faceIds)
                {
                    var face = await FaceService.GetFaceDetails(id);
                    if (face == null)
                    {
                        Logger.Warn(StringResources.Error_Entity_NotFoundByID_Ntc1_0.Fmt(id));
                    }
                    else
                    {
                        await RegenerateFaceThumbnail(face, face.NordetiaImage, entityChangeTracker);
                    }
                }
                // Faces and people queued with persist: false are written here, all in one save.
                await dbContextScope.SaveChangesAsync();
            }
            // Publishing comes after the scope is disposed, so the data provider only sees changes
            // that were saved.
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        public async Task ExportFaceIdentifyingThumbnails(long[] peopleIds, string destFolder)
        {
            try
            {
                // Create/get person thumbnail directory...
                using (DbContextScopeFactory.Create())
                {
                    var tmbnFolder = CreateExportFolder(destFolder, string.Empty, true);
                    int thumbnailsExported = 0;
                    if (string.IsNullOrEmpty(tmbnFolder))
                    {
                        return;
                    }

                    foreach (long personId in peopleIds)
                    {
                        var person = await PeopleService.FindAsync(personId);

                        if (person != null && person.ThumbnailId != null)
                        {
                            // A person with no thumbnail is logged and skipped. A
                            // false result from ExportThumbnailFile is not checked, so the count
                            // also includes failed writes.
                            await ExportThumbnailFile(person.ThumbnailId.Value, person.Name, tmbnFolder);
                            thumbnailsExported++;
                        }
                        else
                        {
                            Logger.Warn("No person or thumbnail found matching personId: " + personId);
                        }
                    }
                    // The count is of people attempted. A person who was not found or has no
                    // thumbnail is left out.
                    Logger.Debug("Thumbnails Exported: " + thumbnailsExported + " of " + peopleIds.Length);
                    _dialogService.InformationDialog(string.Format(StringResources.Task_Export_Thumbnails, thumbnailsExported), StringResources.Export_Thumbnails_Title);
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Exception caught while exporting person thumbnails to " + destFolder);
            }
        }

        public async Task ExportFaceThumbnails(long[] faceIds, String personName, string destFolder)
        {
            try
            {
                // Create/get person thumbnail directory...
                using (DbContextScopeFactory.Create())
                {
                    var tmbnFolder = CreateExportFolder(destFolder, personName, false);
                    if (string.IsNullOrEmpty(tmbnFolder))
                    {
                        return;
                    }

                    await ExportPersonFaceThumbnails(faceIds, personName, tmbnFolder);
                    Logger.Debug(string.Format("faces exported: {0} personName: {1}", faceIds.Length, personName));
                    // The reported count is faceIds.Length. Faces skipped for being missing or
                    // having no thumbnail are still counted.
                    _dialogService.InformationDialog(string.Format(StringResources.Task_Export_Thumbnails, faceIds.Length), StringResources.Export_Thumbnails_Title);
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Exception caught while exporting person thumbnails to " + destFolder);
            }
        }

        public async Task ExportFaceThumbnails(long[] peopleIds, String destFolder)
        {
            try
            {
                using (DbContextScopeFactory.Create())
                {
                    var thumbnailsExported = 0;
                    foreach (long personId in peopleIds)
                    {
                        Person person = await PeopleService.FindAsync(personId);
                        if (person == null)
                        {
                            Logger.Warn("No person found matching personId: " + personId);
                            continue;
                        }

                        // Create/get person thumbnail directory...
                        var tmbnFolder = CreateExportFolder(destFolder, person.Name, false);
                        if (string.IsNullOrEmpty(tmbnFolder))
                        {
                            return;
                        }

                        // Face ids come from the in-memory data provider, not from the database
                        // scope opened above.
                        var faceIds =
                            (from trackedFace in NordetiaDataProvider.Faces.Values
                             where trackedFace.PersonId == personId
                             select trackedFace.Id).ToArray();

                        await ExportPersonFaceThumbnails(faceIds, person.Name, tmbnFolder);
                        // Counts all faces of the person, including those skipped inside
                        // ExportPersonFaceThumbnails.
                        thumbnailsExported += faceIds.Length;
                    }
                    Logger.Debug("Thumbnails Exported: " + thumbnailsExported + " of " + peopleIds.Length);
                    _dialogService.InformationDialog(string.Format(StringResources.Task_Export_Thumbnails, thumbnailsExported), StringResources.Export_Thumbnails_Title);
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Error caught while exporting person thumbnails to " + destFolder);
            }
        }
        
        public async Task RegenerateFaceThumbnail(Face face, NordetiaImage nordetiaImage)
        {
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                await RegenerateFaceThumbnail(face, nordetiaImage, entityChangeTracker);
                await dbContextScope.SaveChangesAsync();
            }

            await entityChangeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Shared worker for both public regenerate paths. The caller owns the outer scope, its
        /// save, and publishing the tracked changes. Returns without changes when no image file
        /// exists on disk.
        /// </summary>
        private async Task RegenerateFaceThumbnail(Face face, NordetiaImage nordetiaImage, IEntityChangeTracker entityChangeTracker)
        {
            if (face == null)
            {
                throw new ArgumentNullException(StringResources.Error_Parameter_Ntc1_0Null_Template.Fmt("face"));
            }

            // Get a valid image for the face...
            ImageFile firstValidImageFile = null;
            // Takes the first listed file that exists. Each missing file is logged, and when none
            // exist the face is skipped rather than failing.
            foreach (var imageFile in nordetiaImage.ImageFiles)
            {
                var filePath = imageFile.GetAbsoluteFilePath();
                if (File.Exists(filePath))
                {
                    firstValidImageFile = imageFile;
                    break;
                }
                else
                {
                    Logger.Warn(StringResources.Error_File_NotFoundAtPath_Ntc1_0, filePath);
                }
            }

            if (firstValidImageFile == null)
            {
                Logger.Warn(string.Format(StringResources.Error_Face_NoValidUnderlyingImageFiles_Ntc1_0, face.Id));
                return;
            }

            Person person = null;
            if (face.PersonId != null)
            {
                person = await PeopleService.FindAsync(face.PersonId.Value);
            }

            // Compared before the old thumbnail is deleted, because the face's ThumbnailId is
            // overwritten below. When the face has no person, person?. gives null, null never
            // equals a long, and the result is false. If both ThumbnailIds are null, both sides
            // become 0 and the face still counts as the person's head, so a person with no
            // thumbnail takes over this face's new one.
            var facePersonIsHead = person?.ThumbnailId.GetValueOrDefault() == face.ThumbnailId.GetValueOrDefault();
            if (face.ThumbnailId != null)
            {
                // The delete runs in its own new scope and is saved at once. It does not wait for
                // the outer scope, so the old thumbnail is already gone even if the outer save
                // later fails.
                using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                {
                    var reloadedFace = await GetThumbnailAsync(face.ThumbnailId.Value);
                    if (reloadedFace != null)
                    {
                        Delete(reloadedFace);
                        await dbContextScope.SaveChangesAsync();
                    }
                }
            }

            // The replacement thumbnail is built from the first image file that exists on disk,
            // not always the first one listed.
            var thumb = GenerateScaledFaceThumbnail(nordetiaImage, firstValidImageFile, face);

            // Saving in SaveThumbnail's own scope gives the thumbnail its database Id, which
            // face.ThumbnailId needs on the next line.
            await SaveThumbnail(thumb);

            face.ThumbnailId = thumb.Id;
            // persist: false leaves the face change to be written when the caller's scope calls
            // SaveChangesAsync.
            await FaceService.UpdateAsync(face, persist: false);

            entityChangeTracker.AddModifiedFace(face);

            // If this face was representative of the person...
            if (facePersonIsHead)
            {
                person.ThumbnailId = thumb.Id;
                PeopleService.Update(person);

                entityChangeTracker.AddModifiedPerson(person);
            }
        }

        #region Convenience Methods

        /// <summary>
        /// Export specified faces...
        /// </summary>
        /// <param name="faceIds"> Array of face Ids. </param>
        private async Task ExportPersonFaceThumbnails(long[] faceIds, String personName, string tmbnFolder)
        {
            foreach (var id in faceIds)
            {
                var face = await FaceService.FindAsync(id);

                if (face == null)
                {
                    Logger.Warn(StringResources.Error_Entity_NotFoundByID_Ntc1_0.Fmt(id));
                    continue;
                }
                else if (face.ThumbnailId == null)
                {
                    Logger.Warn(string.Format(StringResources.Error_Face_NullThumbnail_Ntc2, id, personName));
                    continue;
                }

                var success = await ExportThumbnailFile(face.ThumbnailId.Value, personName, tmbnFolder);
                // Any failed write or missing thumbnail stops the rest of the export through this
                // exception, which the public callers catch and log.
                if (!success)
                {
                    throw new UnauthorizedAccessException();
                }
            }
        }

        /// <summary>
        /// Export a database thumbnail as a JPEG file...
        /// </summary>
        /// <param name="thumbnailId"> ID of thumbnail to export. </param>
        /// <param name="personName"> Name of person linked to thumbnail. </param>
        /// <param name="tmbnFolder"> Path to folder where JPEG file will live. </param>
        /// <returns> True if export succeeds. </returns>
        private async Task<bool> ExportThumbnailFile(long thumbnailId, string personName, string tmbnFolder)
        {
            var thumbnail = await this.GetThumbnailAsync(thumbnailId);
            if (thumbnail == null)
            {
                Logger.Warn(
                    string.Format("Thumbnail {0} for person {1} could not be found in the database.",
                        thumbnailId,
                        personName));

                return false;
            }

            // The file name is the sanitized person name plus the thumbnail id, e.g. "Ann_42.jpg".
            // Thumbnails of the same person never collide, and re-exporting overwrites the earlier
            // file.
            var personThumbPath = Path.Combine(tmbnFolder,
                String.Format("{0}_{1}.jpg",
                IOUtilities.SanitizeFileName(personName), thumbnailId));

            try
            {
                File.WriteAllBytes(personThumbPath, thumbnail.Data);
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Error occurred while writing thumbnail: " + personThumbPath);
                // The error dialog comes from here, so callers only log and do not show it again.
                _dialogService.ErrorDialog(exc.Message, StringResources.Export_Thumbnails_Title_Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Create the export directory within the specified destination directory.
        /// </summary>
        /// <param name="destFolder"> Path of directory to store thumbnails. </param>
        /// <param name="personName"> Name of the person, used for the directory name when <paramref name="createDir"/> is false. </param>
        /// <param name="createDir"> If true, a shared directory is used instead of a person-named one.
        /// This is to support exporting/merging multiple people. </param>
        /// <returns> Path of the export directory, or an empty string on failure. </returns>
        private string CreateExportFolder(string destFolder, string personName, bool createDir = false)
        {
            try
            {
                // true gives one shared "IdentityPhotoTagger" folder for several people. false
                // gives "<name>_IdentityPhotoTagger".
                if (createDir == true)
                {
                    destFolder = Path.Combine(destFolder, "IdentityPhotoTagger");
                }
                else
                {
                    destFolder = Path.Combine(destFolder, string.Concat(IOUtilities.SanitizeFileName(personName), "_IdentityPhotoTagger"));
                }

                if (!Directory.Exists(destFolder))
                {
                    Logger.Debug("Creating Export Directory: " + destFolder);
                    Directory.CreateDirectory(destFolder);
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Exception caught while creating directory to export person thumbnails to: " + destFolder);
                // An empty string tells callers that creation failed. The user has already seen
                // the error dialog, so callers just return.
                destFolder = string.Empty;
                _dialogService.ErrorDialog(exc.Message, StringResources.Export_Thumbnails_Title_Error);
            }
            return destFolder;
        }

        #endregion
    }
}
