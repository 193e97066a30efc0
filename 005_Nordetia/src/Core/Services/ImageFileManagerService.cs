using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

using App.Resources2;

using Nordetia.Core.Imaging;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Models;
using Nordetia.Core.Properties;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Utilities;
using Nordetia.Repository.Models;

using MvvmCross;

using EntityFrameworkCore.DbContextScope;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Logger and DbContextScopeFactory are not declared in this class, so they come from the base
    /// class. Each public file handler has a short overload that passes options with ReportTask set
    /// to true.
    /// </summary>
    public class ImageFileManagerService : DataAwareServiceBase, IImageFileManagerService
    {
        /// <summary>
        /// Per-instance lock held by the database work of the file handlers and by the folder move
        /// and remove actions. It keeps one event's reads and SaveChanges from interleaving with
        /// another's on this instance. The folder-record calls that the folder handlers make before
        /// their task starts are not under it.
        /// </summary>
        private readonly object dbLock = new object();

        private readonly INordetiaImageService          imageService;
        /// <summary>
        /// Stateful reader: Initialize picks the file and returns its type, then
        /// ReadImageAttributes reads that same file, so the two calls must stay paired.
        /// </summary>
        private readonly IImageMetadataReader      imageReader;
        /// <summary>
        /// Used only by the two ExecuteTaskAndReportProgress overloads to open, describe and
        /// complete tasks.
        /// </summary>
        private readonly ITaskReportingService     taskReportingService;
        /// <summary>
        /// Persists write-time refreshes on existing ImageFile entries.
        /// </summary>
        private readonly IImageFileService         imageFileService;
        private readonly ILibraryService           libraryService;
        /// <summary>
        /// Adds and removes folder records for the folder events.
        /// </summary>
        private readonly ILibraryFolderService     libraryFolderService;
        /// <summary>
        /// Decides whether a file type needs a proxy JPEG, where that proxy lives, and which file
        /// its pixels are hashed from.
        /// </summary>
        private readonly IImageFileUtilities       imageFileUtilities;

        #region Basic real-time file change notification support

        /// <summary>
        /// Short form for callers without options; the removal is always run as a reported task.
        /// </summary>
        public ImageFileOperationResult FileRemoved(Library library, 
                                                    string  filePath)
        {
            return FileRemoved(library, filePath, new ImageFileManagerServiceOptions() { ReportTask = true });
        }

        /// <summary>
        /// Returns a Removed result whether or not the file was cataloged. When the path was never
        /// known, NordetiaImage and ImageFile are both null and nothing is saved, so callers must
        /// check for null before using the result.
        /// </summary>
        public ImageFileOperationResult FileRemoved(Library                     library, 
                                                    string                      filePath, 
                                                    ImageFileManagerServiceOptions options)
        {
            Logger.Debug(Resources.ImageFileManagerService_OnFileRemoved, filePath);

            // A local function, so that the same body can run inline or inside
            // ExecuteTaskAndReportProgress. Because the lock is taken inside it, the task report
            // is made before this call waits for the lock.
            ImageFileOperationResult func() 
            {
                lock (dbLock)
                {
                    using (var scope = DbContextScopeFactory.Create()) 
                    {
                        // The lookup uses the library and the file path. A null result means no
                        // image holds this path, and the else branch only logs.
                        var image     = imageService.GetNordetiaImage(library, filePath);
                        var imageFile = default(ImageFile);

                        if (image != null)
                        {
                            // FindImageFileWithPath can return null even though an image was
                            // found. RemoveImageFile still runs and marks the image Removed if it
                            // has no entries left.
                            imageFile = image.FindImageFileWithPath(library, filePath);
                            RemoveImageFile(library, image, imageFile);

                            // Saved only in this branch; the else branch changes nothing.
                            scope.SaveChanges();
                            Logger.Debug("Removed missing NordetiaImageFile: '{0}'", filePath);
                        }
                        else
                        {
                            Logger.Debug("Can't remove non-cataloged file because it wasn't cataloged.");
                        }

                        return new ImageFileOperationResult
                        {
                            NordetiaImage            = image,
                            ImageFile           = imageFile,
                            OperationType       = ImageFileOperationType.Removed,
                            ModificationType    = ImageFileModificationType.None
                        };
                    }
                }
            }

            // Only the file name goes into the task text, so a path such as C:\Lib\a.cr2 is
            // reported as a.cr2.
            return 
                options.ReportTask ? 
                    ExecuteTaskAndReportProgress(string.Format(StringResources.Task_Report_FileRemoved, Path.GetFileName(filePath)), func, StringResources.Task_Category_File_Scan)
                    : 
                    func();
        }

        /// <summary>
        /// Detaches one entry from its image and marks the image Removed once no entries remain;
        /// the caller's SaveChanges persists both changes. The proxy JPEG, however, is deleted from
        /// disk at once, before the caller saves.
        /// </summary>
        private void RemoveImageFile(Library library, NordetiaImage image, ImageFile imageFile)
        {
            if (imageFile != null) 
            {
                image.ImageFiles.Remove(imageFile);
            }

            // This check runs even when imageFile is null, so an image that already had no entries
            // is also marked Removed.
            if (!image.ImageFiles.Any()) 
            {
                image.Status = NordetiaImageStatus.Removed;
            }

            // Callers pass the result of FindImageFileWithPath, which can be null; then there is
            // no file path and so no proxy to remove.
            if (imageFile == null)
            {
                return;
            }

            // The absolute path is rebuilt from the library and the entry's relative path. The
            // native-type test below uses this file's own path, not image.Type.
            var imageFilePath = imageFile.GetAbsoluteFilePath(library);

            // If the image file needed a proxy JPEG then try removing it.

            if (!imageFileUtilities.IsNativelySupportedFileType(imageFilePath))
            {
                var proxyJpegFilePath = imageFileUtilities.GetProxyJpegFilePath(imageFilePath);

                if (File.Exists(proxyJpegFilePath))
                {
                    Logger.Debug("Removing proxy JPEG: '{0}'.", proxyJpegFilePath);
                    IOUtilities.DeleteFile(proxyJpegFilePath, 1);
                }
            }
        }

        /// <summary>
        /// Same flow as FileRemoved, but the work is delegated to FileCreatedInternal, which
        /// decides between joining an existing image, updating the image at this path, or creating
        /// a new image.
        /// </summary>
        public ImageFileOperationResult FileCreated(Library library, string filePath, ImageFileManagerServiceOptions options)
        {
            ImageFileOperationResult func()
            {
                lock (dbLock)
                {
                    Logger.Debug("Adding added NordetiaImageFile: '{0}'.", filePath);

                    // The scope is opened inside the lock. FileCreatedInternal is async, and
                    // .Result blocks on it so that all of its entity changes land in this scope
                    // before SaveChanges. An exception it throws reaches the caller wrapped in an
                    // AggregateException.
                    using (var scope = DbContextScopeFactory.Create())
                    {
                        var result = FileCreatedInternal(library, filePath).Result;
                        scope.SaveChanges();

                        return result;
                    }
                }
            }

            return
                options.ReportTask ?
                    ExecuteTaskAndReportProgress(string.Format(StringResources.Task_Report_FileCreated, Path.GetFileName(filePath)), func, StringResources.Task_Category_File_Scan)
                    :
                    func();
        }

        /// <summary>
        /// Short form that always reports a task.
        /// </summary>
        public ImageFileOperationResult FileCreated(Library library, string filePath)
        {
            return FileCreated(library, filePath, new ImageFileManagerServiceOptions() { ReportTask = true });
        }

        /// <summary>
        /// Does not save; the caller's scope does. For an unsupported file it throws
        /// InvalidOperationException through ReadImageFileAttributes before anything is looked up.
        /// </summary>
        private async Task<ImageFileOperationResult> FileCreatedInternal(Library library, string filePath)
        {
            Logger.Debug("Preparing to read metadata of added image file: '{0}'.", filePath);

            // Attributes such as orientation and metadata dates are read from the file itself,
            // even when its pixels will be hashed from the proxy JPEG.
            var imageAttributes = ReadImageFileAttributes(filePath);

            var fileType = imageAttributes.FileType;

            // If image is not natively supported than its actual raw data will always come from the JPEG
            // proxy file, so its data type is automatically JPEG
            if (!imageFileUtilities.IsNativelySupportedFileType(filePath))
            {
                fileType = ImageFileType.Jpeg;
            }

            // The hash is taken from the path that ResolveNativelySupportedFile returns, read as
            // fileType, so for a non-native file the JPEG type forced above matches the file that
            // is actually hashed.
            var nativePath  = imageFileUtilities.ResolveNativelySupportedFile(filePath);
            var pixelHash   = ImageUtils.CalculatePixelDataMD5Hash(nativePath, fileType).FormatAsHexString();

            // See if there is an existing image that matches the image we're adding, in which we'll re-use that one 
            // instead of creating a new one.  This'll keep things working well when image files are moved, renamed 
            // or perhaps dropped into another library folder.

            var existingImage = imageService.GetNordetiaImageWithHashAndOrientation(pixelHash, (int)imageAttributes.Orientation);

            // A match needs both identical pixel data and the same orientation. The same photo
            // saved with a different Exif orientation does not match and goes down the else
            // branch.
            if (existingImage != null)
            {
                Logger.Trace("An image with a matching hash and orientation was found, so will attach the file to it: ['{0}'].", filePath);
                Logger.Trace("Re-using the existing image for the created file.");

                var removedImage = default(NordetiaImage);
                // If another image still claims this path, that image loses the entry. When it is
                // left with no entries, it comes back as removedImage and is reported in the
                // result.
                var imageFile    = OrphanExistingImageFileAndCreateNew(library, existingImage, filePath, out removedImage);

                // Reset because a matched image may have been marked Removed after its last file
                // went away, for example by RemoveImageFile, and now has a file again.
                existingImage.Status = NordetiaImageStatus.Normal;

                // Hash and orientation already match, so only the metadata date can differ; a
                // difference is reported as MetadataDate.
                var metadataDateChanged = !imageAttributes.MetadataDatesAreEqual(existingImage.ImageMetadataDate);

                return new ImageFileOperationResult
                {
                    NordetiaImage            = existingImage,
                    ImageFile           = imageFile,
                    OperationType       = ImageFileOperationType.CreatedNewFile,
                    ModificationType    = metadataDateChanged ? ImageFileModificationType.MetadataDate : ImageFileModificationType.None,
                    RemovedNordetiaImage     = removedImage
                };
            }
            else
            {
                // No pixel match, but an image already recorded at this path means the file's
                // content changed in place, so the existing image is compared against the new
                // attributes.
                var newImage = imageService.GetNordetiaImage(library, filePath);

                if (newImage != null)
                {
                    Logger.Debug("No matching image found, but an image with this file path exists which will attempt to update using FileModified.");

                    // Passing None lets FileModifiedInternal classify the change itself, using the
                    // hash and attributes already computed here.
                    return await FileModifiedInternal(library, filePath, pixelHash, imageAttributes, newImage, ImageFileModificationType.None);
                }
                else
                {
                    Logger.Trace("No existing image found with a matching hash, so will create a new one for this image: ['{0}'].", filePath);

                    // Add a new image
                    var createdNewImage = await imageService.CreateNewNordetiaImage(
                                                   library, filePath,
                                                   pixelHash);

                    // First() requires CreateNewNordetiaImage to give the new image at least one
                    // entry; an empty collection would throw InvalidOperationException.
                    return new ImageFileOperationResult
                    {
                        NordetiaImage            = createdNewImage,
                        ImageFile           = createdNewImage.ImageFiles.First(),
                        OperationType       = ImageFileOperationType.CreatedNewImage,
                        ModificationType    = ImageFileModificationType.None
                    };
                }
            }
        }

        /// <summary>
        /// Short form that always reports a task; FileMoved also routes a move onto the same path
        /// through it.
        /// </summary>
        public ImageFileOperationResult FileModified(Library library, string filePath)
        {
            return FileModified(library, filePath, new ImageFileManagerServiceOptions() { ReportTask = true });
        }

        /// <summary>
        /// Covers three cases: an unknown image file, which is handled as created; an unknown
        /// sidecar, which is ignored and gives a null result; and a known file or sidecar, which is
        /// passed to FileModifiedInternal.
        /// </summary>
        public ImageFileOperationResult FileModified(
                                            Library                     library,
                                            string                      filePath,
                                            ImageFileManagerServiceOptions options)
        {
            Logger.Debug(Resources.ImageFileManagerService_OnFileModified, filePath);

            ImageFileOperationResult func()
            {
                lock (dbLock)
                {
                    var result = default(ImageFileOperationResult);

                    using (var scope = DbContextScopeFactory.Create())
                    {
                        // The extension is compared by exact, case-sensitive string equality with
                        // the first allowed sidecar extension.
                        var extension = Path.GetExtension(filePath);
                        // For a sidecar event, this lookup uses the sidecar's own path.
                        var image     = imageService.GetNordetiaImage(library, filePath);

                        var imageModificationType    = ImageFileModificationType.None;

                        // This doesn't appear to be a file we know about...
                        if (image == null)
                        {
                            // ...and it is a support image file type, so let's add it...
                            if (extension != ImageFileFilter.ALLOWED_XMP_EXTENSIONS[0])
                            {
                                Logger.Debug("Unknown image modified, so will attempt to add the file.");

                                result = FileCreatedInternal(library, filePath).Result;
                            }
                            // ...but it is not a supported type.
                            else
                            {
                                Logger.Trace("Unknown image (filtered) modified, so will ignore the file.");
                            }
                        }
                        // It's a file we know about
                        else
                        {
                            var modifiedFilePath = filePath;

                            var imageAttributes  = default(ImageAttributes);
                            var imageFileType    = default(ImageFileType);

                            // Handle the case when the *.xmp sidecar file is modified.
                            if (extension == ImageFileFilter.ALLOWED_XMP_EXTENSIONS[0])
                            {
                                // Maps the sidecar to the image file it belongs to. If none is
                                // found, the type stays None and processing continues with the
                                // sidecar path itself.
                                var imageFile        = image.FindImageFileWithSidecarFile(library, filePath);

                                if (imageFile != null) 
                                {
                                    // A sidecar edit only changes metadata, so MetadataDate is set
                                    // here and FileModifiedInternal skips its own detection.
                                    imageModificationType   = ImageFileModificationType.MetadataDate;
                                    modifiedFilePath        = imageFile.GetAbsoluteFilePath(library);
                                }
                            }

                            // From here on, modifiedFilePath points at the image file rather than
                            // its sidecar, so the attributes and the hash describe the image data.
                            Logger.Debug("Preparing to read metadata of modified image file.");

                            // Continue processing the image file
                            imageAttributes = ReadImageFileAttributes(modifiedFilePath);

                            imageFileType   = imageAttributes.FileType;

                            // If image is not natively supported than its actual raw data will always come from the JPEG
                            // proxy file, so its data type is automatically JPEG
                            if (!imageFileUtilities.IsNativelySupportedFileType(modifiedFilePath))
                            {
                                imageFileType = ImageFileType.Jpeg;
                            }

                            // Hashed the same way as in FileCreatedInternal, so hashes from both
                            // paths can be compared with PixelHash.
                            var pixelHash   = ImageUtils.CalculatePixelDataMD5Hash(imageFileUtilities.ResolveNativelySupportedFile(modifiedFilePath), imageFileType).FormatAsHexString();

                            // Blocks on the async call inside the lock and scope, as in
                            // FileCreated.
                            result = FileModifiedInternal(library, modifiedFilePath, pixelHash, imageAttributes, image, imageModificationType).Result;
                        }

                        // One save covers every branch; after an ignored sidecar there is nothing
                        // to save.
                        scope.SaveChanges();
                    }

                    return result;
                }
            }

            return
                options.ReportTask ?
                    ExecuteTaskAndReportProgress(string.Format(StringResources.Task_Report_FileModified, Path.GetFileName(filePath)), func, StringResources.Task_Category_File_Scan)
                    :
                    func();
        }

        /// <summary>
        /// We either update an existing file we know about, we re-assign a moved file, or we create a new image.
        /// </summary>
        private async Task<ImageFileOperationResult> FileModifiedInternal(
                                                        Library                 library, 
                                                        string                  filePath, 
                                                        string                  pixelHash,
                                                        ImageAttributes         imageAttributes,
                                                        NordetiaImage                originalImage,
                                                        ImageFileModificationType imageModificationType = ImageFileModificationType.None)
        {
            // Detection runs in a fixed order: hash, then orientation, then metadata date, then a
            // newer last-write time, and the first difference decides the type. Example: the
            // stored hash equals the new one, the stored ExifOrientation is 1 and the file now
            // reads 6, so the type is Orientation even if the metadata date changed too.
            Logger.Debug("Preparing to modify image: path=['{0}'], id=[{1}].", filePath, originalImage.Id);

            // The entry for this path on the original image, used for the write-time check and the
            // no-change update.
            var imageFile        = originalImage.FindImageFileWithPath(library, filePath);
            var removedImage     = default(NordetiaImage);

            // If we don't know about this image type then, first figure out what types we are modified attributes.
            if (imageModificationType == ImageFileModificationType.None)
            {
                // Has the hash value changed, meaning the actual raw image data has changed?
                if (originalImage.PixelHash != pixelHash)
                {
                    imageModificationType = ImageFileModificationType.Hash;
                }
                // Has the image's orientation changed based on its Exif data?
                else if (originalImage.ExifOrientation != (int)imageAttributes.Orientation)
                {
                    imageModificationType = ImageFileModificationType.Orientation;
                }
                else if (!imageAttributes.MetadataDatesAreEqual(originalImage.ImageMetadataDate))
                {
                    imageModificationType = ImageFileModificationType.MetadataDate;
                }
                else 
                {
                    // Last resort: a last-write time later than the stored one gives Other, while
                    // an equal or earlier time leaves None.
                    var currentWriteTimeUtc     = IOUtilities.GetFileLastWriteTimeUtc(filePath);

                    if (currentWriteTimeUtc > imageFile.FileLastWriteTimeUtc) 
                    {
                        Logger.Debug("Image seems to be different as per file modification date.");

                        imageModificationType = ImageFileModificationType.Other;
                    }
                }
            }

            Logger.Debug(string.Format("Image modification type=[{0}].", imageModificationType));

            // With no change found, the stored write time is refreshed so that later checks
            // compare against the current time. The image is set back to Normal in case it had
            // been marked Removed.
            if (imageModificationType == ImageFileModificationType.None) 
            {
                Logger.Debug("No changes detected.");

                originalImage.Status        = NordetiaImageStatus.Normal;
                imageFile.FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(filePath);

                imageFileService.Update(imageFile);

                return new ImageFileOperationResult
                {
                    NordetiaImage            = originalImage, 
                    ImageFile           = imageFile, 
                    OperationType       = ImageFileOperationType.Changed, 
                    ModificationType    = imageModificationType
                };
            }
            else
            {
                // Has the pixel hash of the image changed?  If so we need to see if there's an existing image with this new 
                // signature, because if so we'll move this file's previous reference to that one and remove this NordetiaImage:
                var newHashImage = imageService.GetNordetiaImageWithHashAndOrientation(pixelHash, (int)imageAttributes.Orientation);

                // Another image already holds the new hash and orientation, so this file's entry
                // moves from originalImage to that image. When the match is originalImage itself,
                // or there is no match, the else branch handles the change.
                if (newHashImage != null && newHashImage.Id != originalImage.Id)
                {
                    var originalImageToRemove = originalImage.FindImageFileWithPath(library, filePath);

                    // Let's remove the original image file since this will actually be a new one
                    if (originalImageToRemove != null)
                    {
                        originalImage.ImageFiles.Remove(originalImageToRemove);
                    }

                    var removedNordetiaImage = default(NordetiaImage);

                    // Attaches an entry for this path to newHashImage, creating a fresh ImageFile
                    // unless that image already has one. Any image emptied along the way is
                    // returned for the result.
                    imageFile = OrphanExistingImageFileAndCreateNew(library, 
                                                                    newHashImage, 
                                                                    filePath, 
                                                                    out removedNordetiaImage);

                    return new ImageFileOperationResult
                    {
                        NordetiaImage            = newHashImage, 
                        ImageFile           = imageFile, 
                        OperationType       = ImageFileOperationType.Changed, 
                        ModificationType    = imageModificationType, 
                        RemovedNordetiaImage     = removedNordetiaImage
                    };
                }
                else 
                {
                    // There are multiple files with the same image hash but this one doesn't appear to be moved.  It 
                    // might just be an image with a duplicate hash value which we want to treat as a completely unique image...
                    if (originalImage.ImageFiles.Count > 1) 
                    {
                        // The image is shared with other files, so rewriting its hash would change
                        // them too. This file is split off into a new image instead, and the other
                        // entries stay on originalImage.
                        Logger.Debug("Multiple file attached to this image hash detected, so will split this one out to a new file entry.");

                        imageFile = originalImage.FindImageFileWithPath(library, filePath);

                        if (imageFile != null) 
                        {
                            // Delete the proxy JPEG if there was one for this image.
                            if (!imageFileUtilities.IsNativelySupportedFileType(originalImage.Type))
                            {
                                // Unlike RemoveImageFile, this proxy test uses originalImage.Type
                                // rather than the file's own path.
                                var proxyJpegFilePath = imageFileUtilities.GetProxyJpegFilePath(imageFile.GetAbsoluteFilePath(library));

                                if (File.Exists(proxyJpegFilePath))
                                {
                                    IOUtilities.DeleteFile(proxyJpegFilePath, 1);
                                }
                            }

                            originalImage.ImageFiles.Remove(imageFile);
                        }

                        Logger.Trace("Creating a new NordetiaImage entry because the image hash of the one we have differs from the modifled image.");

                        // The new image gets the new hash. The result reports CreatedNewImage with
                        // ModificationType None, not Changed.
                        var createdNordetiaImage = await imageService.CreateNewNordetiaImage(
                                                       library, 
                                                       filePath,
                                                       pixelHash);

                        return new ImageFileOperationResult
                        {
                            NordetiaImage            = createdNordetiaImage, 
                            ImageFile           = createdNordetiaImage.ImageFiles.First(), 
                            OperationType       = ImageFileOperationType.CreatedNewImage, 
                            ModificationType    = ImageFileModificationType.None
                        };
                    }
                    else
                    {
                        // This is the image's only file, so the image keeps its Id and simply
                        // takes on the new hash and attributes.
                        Logger.Trace("Image hash hasn't changed so will alter the currect image entity to reflect the changes.");

                        await imageService.UpdateNordetiaImageAttributes(
                                                       originalImage, 
                                                       pixelHash, 
                                                       imageAttributes);

                        removedImage = null;

                        // When originalImage already holds an entry for filePath, this only
                        // refreshes its write time and removedImage stays null.
                        imageFile    = OrphanExistingImageFileAndCreateNew(library, originalImage, filePath, out removedImage);

                        // If the source image file was not natively supported
                        if (!imageFileUtilities.IsNativelySupportedFileType(originalImage.Type))
                        {
                            // For a non-native image, the proxy JPEG next to the file is deleted
                            // after the image is updated.
                            var proxyJpegFilePath = imageFileUtilities.GetProxyJpegFilePath(imageFile.GetAbsoluteFilePath(library));

                            if (File.Exists(proxyJpegFilePath))
                            {
                                IOUtilities.DeleteFile(proxyJpegFilePath, 1);
                            }
                        }
                    }
                }

                // Reached only from the single-file branch; the other two branches return early.
                return new ImageFileOperationResult
                {
                    NordetiaImage            = originalImage, 
                    ImageFile           = imageFile, 
                    OperationType       = ImageFileOperationType.Changed, 
                    ModificationType    = imageModificationType,
                    RemovedNordetiaImage     = removedImage
                };
            }
        }

        /// <summary>
        /// Makes sure image owns an ImageFile for filePath and returns it. When another image held
        /// the path and is left with no entries, that image is marked Removed and returned in
        /// removedImage. Nothing is saved here.
        /// </summary>
        private ImageFile OrphanExistingImageFileAndCreateNew(
                                                    Library   library, 
                                                    NordetiaImage  image, 
                                                    string    filePath, 
                                                    out NordetiaImage      removedImage)
        {
            removedImage = null;

            // Fast path: the image already has an entry for this path, so only the write time is
            // refreshed and persisted through imageFileService, and removedImage stays null.
            var existingImageFileForFilePath = image.FindImageFileWithPath(library, filePath);

            if (existingImageFileForFilePath != null)
            {
                Logger.Debug("An image file already exists with this file path, so will update its last write time: '{0}'.", Path.GetFileName(filePath));

                existingImageFileForFilePath.FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(filePath);

                imageFileService.Update(existingImageFileForFilePath);

                return existingImageFileForFilePath;
            }

            // Looked up by path only, without the library, to find a different image that still
            // claims this path.
            var existingFile = imageService.GetNordetiaImage(filePath);

            // Check to see if there's already a library image entry for this file's new location
            if (existingFile != null && existingFile.Id != image.Id)
            {
                // The entry is taken away from that other image, so it no longer claims this path.
                var existingImageFile = existingFile.FindImageFileWithPath(library, filePath);

                if (existingImageFile != null)
                {
                    existingFile.ImageFiles.Remove(existingImageFile);
                }

                // It may have been the last image file so we should remove it
                if (!existingFile.ImageFiles.Any())
                {
                    Logger.Debug("No references remain; removing possibly leftover image entry.");

                    // An image left with no entries is marked Removed, updated, and handed back so
                    // that the caller can report it.
                    existingFile.Status = NordetiaImageStatus.Removed;

                    imageService.Update(existingFile);
                    removedImage = existingFile;
                }
            }

            // A new entry stores its path relative to the library root, and takes its creation and
            // last-write times from the file on disk at this moment.
            var imageFile   = new ImageFile
            {
                LibraryId               = library.Id,
                Path                    = IOUtilities.MakeRelativePath(filePath, library.Path),
                Name                    = Path.GetFileName(filePath),
                FileCreationTimeUtc     = IOUtilities.GetFileCreationTimeUtc(filePath),
                FileLastWriteTimeUtc    = IOUtilities.GetFileLastWriteTimeUtc(filePath),
            };

            // Only added to the tracked collection; the caller's SaveChanges persists it.
            image.ImageFiles.Add(imageFile);

            return imageFile;
        }

        #endregion

        #region File Moved / Renamed

        /// <summary>
        /// Unlike the other file handlers, this always runs as a reported task, because there is no
        /// options overload.
        /// </summary>
        public ImageFileOperationResult FileMoved(Library library, string oldFilePath, string newFilePath)
        {
            Logger.Debug("Handling external file move: ['{0}'] ==> ['{1}'].", oldFilePath, newFilePath);

            // Ordinary string equality, so paths that differ only in letter case count as a real
            // move.
            if (newFilePath == oldFilePath)
            {
                Logger.Debug("Moved file to itself; handling as FileModified.");

                // Moving a file into itself is a form of FileModify.  Just pass it on.
                return FileModified(library, newFilePath);
            }
            else
            {
                ImageFileOperationResult func()
                {
                    lock (dbLock)
                    {
                        var result = default(ImageFileOperationResult);

                        using (var scope = DbContextScopeFactory.Create())
                        {
                            // The image is found by its old path, because the catalog still
                            // records the file under the old path.
                            var image     = imageService.GetNordetiaImage(library, oldFilePath);

                            // We don't know about this image, so let's add it
                            if (image == null)
                            {
                                // An unknown source is cataloged at its new path as if it had just
                                // been created.
                                result = FileCreatedInternal(library, newFilePath).Result;
                                scope.SaveChanges();
                            }
                            else
                            {
                                // If the image has no entry for the old path, nothing changes, but
                                // the result still says Moved, with a null ImageFile.
                                var oldImageFile  = image.FindImageFileWithPath(library, oldFilePath);
                                if (oldImageFile != null)
                                {
                                    // Only Path and Name change. The entry keeps its Id and its
                                    // link to the image, so the catalog data stays with the file.
                                    oldImageFile.Path = IOUtilities.MakeRelativePath(newFilePath, library.Path);
                                    oldImageFile.Name = Path.GetFileName(newFilePath);

                                    if (!imageFileUtilities.IsNativelySupportedFileType(image.Type))
                                    {
                                        // The old proxy location is rebuilt from the old file's
                                        // folder and the proxy file name, while the new one comes
                                        // from GetProxyJpegFilePath. File.Move throws if a file
                                        // already exists at the new proxy path, and it runs before
                                        // SaveChanges.
                                        var oldProxyJpegFileName = imageFileUtilities.GetProxyJpegFileName(oldFilePath);
                                        var oldFileProxyJpegPath = Path.Combine(Path.GetDirectoryName(oldFilePath), oldProxyJpegFileName);

                                        if (File.Exists(oldFileProxyJpegPath))
                                        {
                                            var newProxyJpegFilePath = imageFileUtilities.GetProxyJpegFilePath(newFilePath);

                                            File.Move(oldFileProxyJpegPath, newProxyJpegFilePath);
                                        }
                                    }
                                }

                                scope.SaveChanges();

                                result = new ImageFileOperationResult
                                {
                                    NordetiaImage      = image,
                                    ImageFile     = oldImageFile,
                                    OperationType = ImageFileOperationType.Moved
                                };
                            }
                        }

                        return result;
                    }
                }

                // The task text carries both full paths, old and new.
                return ExecuteTaskAndReportProgress(
                                string.Format(StringResources.Task_Report_FileMove, oldFilePath, newFilePath),
                                func,
                                StringResources.Task_Category_File_Scan);
            }
        }

        /// <summary>
        /// Handled exactly as a move, so it is always reported as a task and returns a Moved
        /// result.
        /// </summary>
        public ImageFileOperationResult FileRenamed(Library library, string oldFilePath, string newFilePath)
        {
            Logger.Debug("Handling external file rename.");

            // On all supported file systems at least, a rename is the same as a move
            return FileMoved(library, oldFilePath, newFilePath);
        }

        /// <summary>
        /// Only the folder record is added, without the lock or task reporting; files inside the
        /// folder are not cataloged here.
        /// </summary>
        public void FolderCreated(Library library, string folderPath)
        {
            Logger.Debug("External folder was created: ['{0}'].", folderPath);

            libraryFolderService.AddFolderByPath(library, folderPath);
        }


        /// <summary>
        /// Folder records are swapped before the task starts and outside dbLock. The ImageFile path
        /// rewrite then runs as a reported task under the lock.
        /// </summary>
        public void FolderMoved(Library library, string oldFolderPath, string newFolderPath)
        {
            libraryFolderService.RemoveFolderByPath(library, oldFolderPath);
            libraryFolderService.AddFolderByPath(library, newFolderPath);

            Logger.Debug("External folder move test: ['{0}'] ==> ['{1}'].", oldFolderPath, newFolderPath);

            void fileManagerAction()
            {
                lock (dbLock)
                {
                    using (var scope = DbContextScopeFactory.Create())
                    {
                        // Update ImageFile entries for this folder, if any.
                        var oldRelativeFolderPath = IOUtilities.MakeRelativePath(oldFolderPath, library.Path);
                        // Entries are found by the old relative folder path, because the records
                        // still hold the old paths.
                        var imageFiles            = imageService.GetNordetiaImageFilesInFolder(library.Id,
                                                                                           oldRelativeFolderPath,
                                                                                           true);
                        if (imageFiles.Any())
                        {
                            Logger.Debug("Changing relative path entries for existing images from the moved folder.");

                            var newRelativeFolderPath = IOUtilities.MakeRelativePath(newFolderPath, library.Path);

                            foreach (var imageFile in imageFiles)
                            {
                                // Only the leading folder part is swapped, so a path segment that
                                // repeats the old folder text elsewhere is left as it is.
                                if (imageFile.Path.StartsWith(oldRelativeFolderPath, StringComparison.Ordinal))
                                {
                                    // Only the leading part is replaced. Example: old Old, new
                                    // New, path Old\x.jpg; Substring(3) gives \x.jpg, so the
                                    // result is New\x.jpg.
                                    imageFile.Path = newRelativeFolderPath + imageFile.Path.Substring(oldRelativeFolderPath.Length);
                                }
                            }
                            // Saved only when at least one entry was found.
                            scope.SaveChanges();
                        }
                    }
                }
            }

            ExecuteTaskAndReportProgress(string.Format(StringResources.Task_Report_FolderMove, oldFolderPath, newFolderPath), fileManagerAction, StringResources.Task_Category_Folder_Scan);
        }

        /// <summary>
        /// A rename is treated as a move. FolderMoved also removes and re-adds the folder records
        /// and rewrites the entry paths.
        /// </summary>
        public void FolderRenamed(Library library, string oldFolderPath, string newFolderPath)
        {
            libraryFolderService.RemoveFolderByPath(library, oldFolderPath);
            libraryFolderService.AddFolderByPath(library, newFolderPath);

            Logger.Debug("External folder move test: ['{0}'] ==> ['{1}'].", oldFolderPath, newFolderPath);

            FolderMoved(library, oldFolderPath, newFolderPath);
        }

        /// <summary>
        /// Removes the folder record at once. Then, as a reported task under the lock, it detaches
        /// every catalog entry under the folder and queues cleanup jobs.
        /// </summary>
        public void FolderRemoved(Library library, string folderPath)
        {
            libraryFolderService.RemoveFolderByPath(library, folderPath);

            Logger.Debug("External folder delete test: = ['{0}'].", folderPath);

            void fileManagerFunc()
            {
                // Resolved from the MvvmCross container each time the action runs, before the lock
                // is taken.
                var jobQueue = Mvx.IoCProvider.Resolve<IJobQueue>();

                lock (dbLock)
                {
                    using (var scope = DbContextScopeFactory.Create())
                    {
                        // Delete ImageFile entries for this folder, if any.
                        var relativeFolderPath = IOUtilities.MakeRelativePath(folderPath, library.Path);
                        var imageFiles         = imageService.GetNordetiaImageFilesInFolder(library.Id, relativeFolderPath, true);

                        if (imageFiles.Any())
                        {
                            Logger.Debug("Removing files associated with removed external folder.");

                            foreach (var imageFile in imageFiles)
                            {
                                // imageFile.NordetiaImage leads back to the owning image.
                                // RemoveImageFile detaches the entry, marks the image Removed once
                                // it has no entries, and deletes any proxy JPEG.
                                RemoveImageFile(library, imageFile.NordetiaImage, imageFile);
                                // One job is queued for each removed entry, so an image with
                                // several files in the folder gets several jobs. The jobs are
                                // queued before SaveChanges runs.
                                jobQueue.EnqueueJob(new FileCleanupJob(imageFile.NordetiaImage));
                            }

                            scope.SaveChanges();
                        }
                    }
                }
            }

            // The task text carries no folder path, only the fixed resource string.
            ExecuteTaskAndReportProgress(
                StringResources.Task_Report_FolderDelete,
                fileManagerFunc, StringResources.Task_Category_Folder_Scan);
        }
        #endregion

        #region Private implementation items

        /// <summary>
        /// Gets a task id, reports the description under the category, and runs the action. The
        /// finally block completes the task even if the action or the report throws, and the
        /// exception still propagates.
        /// </summary>
        private void ExecuteTaskAndReportProgress(string operationDescription, Action action, string taskCategory)
        {
            var taskId = taskReportingService.GetTaskId();

            try
            {
                taskReportingService.ReportTextEvent(taskId, operationDescription, taskCategory);

                action();
            }
            finally
            {
                taskReportingService.TaskCompleted(taskId);
            }
        }

        /// <summary>
        /// Same as the Action form, but it returns the function's value.
        /// </summary>
        private TResult ExecuteTaskAndReportProgress<TResult>(string operationDescription, Func<TResult> func, string taskCategory)
        {
            var taskId = taskReportingService.GetTaskId();

            try
            {
                taskReportingService.ReportTextEvent(taskId, operationDescription, taskCategory);

                return func();
            }
            finally
            {
                taskReportingService.TaskCompleted(taskId);
            }
        }

        /// <summary>
        /// Initialize must run before ReadImageAttributes on the shared reader. Every caller shown
        /// here runs under dbLock, so two files cannot interleave on the reader. An Unsupported
        /// result throws InvalidOperationException before anything is read.
        /// </summary>
        private ImageAttributes ReadImageFileAttributes(string filePath)
        {
            var fileType = imageReader.Initialize(filePath);

            if (fileType == ImageFileType.Unsupported)
            {
                throw new InvalidOperationException($"Failed to read unsupported image file type [{fileType}].");
            }

            var imageAttributes          = imageReader.ReadImageAttributes();

            return imageAttributes;
        }
        #endregion
    }
}
