/*
 * Keeps the image catalogue in step with file-system events inside a library: file creations,
 * modifications, removals, moves and renames, and folder creations, moves, renames and removals.
 * The file handlers take a shared lock and open a fresh database context scope. They work through
 * the image and image-file services, then save through a busy-retry wrapper. FileCreated,
 * FileModified and FileRemoved run inside a reported task only when their options ask for it; file
 * moves and folder moves and removals always report. Creation and modification compute a pixel
 * hash and orientation to find a matching image, then append an ImageFile to it, update it in
 * place or split off a new image. Path-uniqueness helpers delete conflicting or 8.3-alias
 * ImageFile rows and report any image left with no files through RemovedNordetiaImage. A merge
 * routine moves files, faces and keywords from a duplicate image onto a canonical one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using NLog;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Logger and DbContextScopeFactory are used throughout but not declared here, so they are
    /// inherited from DataAwareServiceBase.
    /// </summary>
    public class ImageFileManagerService : DataAwareServiceBase, IImageFileManagerService
    {
        #region Fields

        private INordetiaImageService nordetiaImageService;
        private IImageMetadataReader imageMetadataReader;
        private ITaskReportingService taskReportingService;
        private IImageFileService imageFileService;
        private ILibraryService libraryService;
        private ILibraryFolderService libraryFolderService;
        private IImageFileUtilities imageFileUtilities;
        /// <summary>
        /// The file handlers and the folder move and removal handlers lock on this object, so
        /// within one instance only one event at a time reads and edits image rows in its own
        /// database scope. Handlers that call each other stay inside the same lock, because C#
        /// locks are re-entrant on the same thread.
        /// </summary>
        private object locker = new object();

        #endregion Fields

        #region Constructor

        public ImageFileManagerService(IDbContextScopeFactory dbContextScopeFactory,
            IImageMetadataReader imageMetadataReader,
            ILibraryFolderService libraryFolderService,
            INordetiaImageService nordetiaImageService,
            ITaskReportingService taskReportingService,
            IImageFileService imageFileService,
            ILibraryService libraryService,
            IImageFileUtilities imageFileUtilities)
            : base(dbContextScopeFactory, "ImageFileManagerService")
        {
            this.nordetiaImageService = nordetiaImageService;
            this.imageMetadataReader = imageMetadataReader;
            this.taskReportingService = taskReportingService;
            this.imageFileService = imageFileService;
            this.libraryService = libraryService;
            this.libraryFolderService = libraryFolderService;
            this.imageFileUtilities = imageFileUtilities;
        }

        /// <summary>
        /// Every SaveChanges in this class goes through this helper, which hands the save, the
        /// logger and a label to SqliteBusyRetry.Run.
        /// </summary>
        private void SaveChangesWithBusyRetry(IDbContextScope dbContextScope)
        {
            SqliteBusyRetry.Run(
                () => dbContextScope.SaveChanges(),
                Logger,
                "ImageFileManagerService SaveChanges");
        }

        #endregion Constructor

        #region IImageFileManagerService Implementation

        /// <summary>
        /// Convenience overload that always reports the removal as a task.
        /// </summary>
        public ImageFileOperationResult FileRemoved(Library library, string filePath)
        {
            return FileRemoved(library, filePath, new ImageFileManagerServiceOptions{ReportTask = true});
        }

        public ImageFileOperationResult FileRemoved(Library library, string filePath, ImageFileManagerServiceOptions options)
        {
            Logger.Debug("FileRemoved('{0}'", filePath);
            // The closure locks first and then opens a scope with ForceCreateNew, so its changes
            // are saved independently of any ambient scope the caller may hold.
            Func<ImageFileOperationResult> f = () =>
            {
                lock (locker)
                {
                    using (var dcs = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                    {
                        var result = new ImageFileOperationResult();
                        // The image is found by this path. When none is found, nothing is changed
                        // or saved, but a result is still returned.
                        var nordetiaImage = nordetiaImageService.GetNordetiaImage(library, filePath);
                        ImageFile imageFile = null;
                        if (nordetiaImage != null)
                        {
                            imageFile = nordetiaImage.FindImageFileWithPath(library, filePath);
                            // The private overload only edits tracked entities and may delete a
                            // proxy file. The SaveChanges that follows must run before the scope
                            // is disposed, or the edits are lost.
                            FileRemoved(library, nordetiaImage, imageFile);
                            SaveChangesWithBusyRetry(dcs);
                            Logger.Debug("Handled removal of file {0}", filePath);
                        }
                        else
                        {
                            Logger.Debug("No file record found for the Remove action!? Nothing further to do..");
                        }
                        // OperationType is Removed even when no record matched, so callers must
                        // check NordetiaImage and ImageFile for null to tell the two cases apart.
                        result.NordetiaImage = nordetiaImage;
                        result.ImageFile = imageFile;
                        result.OperationType = ImageFileOperationType.Removed;
                        result.ModificationType = ImageFileModificationType.None;

                        return result;
                    }
                }
            };

            // ReportTask only decides whether the same closure is wrapped in a task report. The
            // lock and the scope are the same either way.
            if (options.ReportTask)
            {
                return ExecuteInReportableTask(string.Format(Strings.Task_Report_FileRemoved, Path.GetFileName(filePath)), () =>
                {
                    return f();
                }, Strings.Task_Category_Scan_For_Changes);
            }
            else
            {
                return f();
            }
        }

        /// <summary>
        /// Detaches the file from its image and marks the image Removed once it has no files left.
        /// It then deletes the generated proxy JPEG for types that are not natively supported. The
        /// status check runs before the null return, so an image that already has no files is
        /// marked Removed even when no file was passed. FolderRemoved also calls this method for
        /// each affected file.
        /// </summary>
        private void FileRemoved(Library library, NordetiaImage nordetiaImage, ImageFile imageFileToRemove)
        {
            if (imageFileToRemove != null)
            {
                nordetiaImage.ImageFiles.Remove(imageFileToRemove);
            }
            if (!nordetiaImage.ImageFiles.Any()) nordetiaImage.Status = NordetiaImageStatus.Removed;
            if (imageFileToRemove == null) return;

            //Now clean up generated proxy jpeg
            var path = imageFileToRemove.GetAbsoluteFilePath(library);
            // A proxy JPEG is only looked for when the removed file's own path is not a natively
            // supported type. Its location comes from GetProxyJpegFilePath on the removed file's
            // absolute path.
            if (!imageFileUtilities.IsNativelySupportedFileType(path))
            {
                string jpegFilePath = imageFileUtilities.GetProxyJpegFilePath(path);
                if (File.Exists(jpegFilePath))
                {
                    Logger.Debug("Cleaning up '{0}'", jpegFilePath);
                    IOUtilities.DeleteFile(jpegFilePath);
                }
            }
        }

        /// <summary>
        /// Three guards return null before any lock is taken: a blank path, a Recycle Bin or Office
        /// temp name, and a file that no longer exists at its adjusted path. Callers must therefore
        /// accept a null result.
        /// </summary>
        public ImageFileOperationResult FileCreated(Library library, string filePath, ImageFileManagerServiceOptions options)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                Logger.Debug("Ignoring FileCreated() with empty file path.");
                return null;
            }

            if (IOUtilities.IsRecycleBinOrOfficeTempFileName(filePath))
            {
                Logger.Debug("Ignoring FileCreated('{0}') because it is a Recycle Bin or Office temp name.", filePath);
                return null;
            }

            var adjustedPath = PathAdapter.GetAdjustedPath(filePath);
            if (!File.Exists(adjustedPath))
            {
                Logger.Debug("Ignoring FileCreated('{0}') because the file no longer exists (likely transient file watcher event).", filePath);
                return null;
            }

            Func<ImageFileOperationResult> f = () =>
            {
                lock (locker)
                {
                    Logger.Debug("FileCreated('{0}')", filePath);
                    using (var dcs = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                    {
                        // Waits synchronously on the async method, so the save below runs only
                        // after it has finished and still inside the lock and scope. A null result
                        // from the internal guards still leads to a save of whatever was tracked.
                        var result = FileCreatedInternal(library, filePath).Result;
                        SaveChangesWithBusyRetry(dcs);
                        return result;
                    }

                }
            };

            if (options.ReportTask)
            {
                return ExecuteInReportableTask(string.Format(Strings.Task_Report_FileCreated, Path.GetFileName(filePath)), () =>
                {
                    return f();
                }, Strings.Task_Category_Scan_For_Changes);
            }
            else
            {
                return f();
            }
        }

        /// <summary>
        /// Convenience overload that always reports the creation as a task.
        /// </summary>
        public ImageFileOperationResult FileCreated(Library library, string filePath)
        {
            return FileCreated(library, filePath, new ImageFileManagerServiceOptions { ReportTask = true });
        }

        /// <summary>
        /// Decides what a new file means for the catalogue. An image with the same pixel hash and
        /// orientation gets this file appended as a duplicate. Otherwise an image already bound to
        /// this path is treated as modified, and failing that a new image is created. The guards
        /// repeat the public ones because FileModified and FileMoved call this method directly
        /// without them. The method returns null when a guard fails or the image has a zero
        /// dimension.
        /// </summary>
        private async Task<ImageFileOperationResult> FileCreatedInternal(Library library, string filePath)
        {
            var result = new ImageFileOperationResult();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                Logger.Debug("Ignoring FileCreatedInternal() with empty file path.");
                return null;
            }
            if (IOUtilities.IsRecycleBinOrOfficeTempFileName(filePath))
            {
                Logger.Debug("Ignoring FileCreatedInternal('{0}') because it is a Recycle Bin or Office temp name.", filePath);
                return null;
            }

            Logger.Debug("FileCreated('{0}', [hash])", filePath);
            // The long path is resolved before the existence check and before all later lookups,
            // so a short 8.3 name and its long form are handled as the same path from here on.
            filePath = IOUtilities.GetLongPathIfAvailable(filePath);
            var ioFilePath = PathAdapter.GetAdjustedPath(filePath);
            if (!File.Exists(ioFilePath))
            {
                Logger.Debug("Ignoring FileCreatedInternal('{0}') because the file no longer exists.", filePath);
                return null;
            }

            // ReadImageAttributes throws InvalidOperationException for unsupported files. That
            // exception is not caught here and leaves the handler, and the scope is disposed
            // without saving.
            ImageAttributes imageAttributes = ReadImageAttributes(ioFilePath);
            if (IsZeroDimensionImage(imageAttributes))
            {
                Logger.Warn("Skipping bad import with zero dimensions: '{0}' (Width={1}, Height={2})", filePath, imageAttributes.Width, imageAttributes.Height);
                return null;
            }

            // Files that are not natively supported are hashed through the file returned by
            // ResolveNativelySupportedFile, decoded as Jpeg. Natively supported files are hashed
            // with their own detected type.
            ImageFileType hashAlgorithmType = imageAttributes.FileType;
            if (!imageFileUtilities.IsNativelySupportedFileType(ioFilePath))
            {
                //jpeg
                hashAlgorithmType = ImageFileType.Jpeg;
            }

            string pixelHash = ImageUtils.CalculatePixelDataMD5Hash(imageFileUtilities.ResolveNativelySupportedFile(ioFilePath), hashAlgorithmType).FormatAsHexString();

            Logger.Debug($"DUP-CHECK: file='{filePath}' hash='{pixelHash}' orientation={(int)imageAttributes.Orientation}");
            // The duplicate key is the pair of pixel hash and orientation. For example, two files
            // with identical pixels but orientations 1 and 6 do not match each other, and the
            // second one falls through to the path lookup.
            var existingImage = nordetiaImageService.GetNordetiaImageWithHashAndOrientation(pixelHash, (int)imageAttributes.Orientation);
            if (existingImage == null)
            {
                // DIAGNOSTIC: log whether other records exist with the same pixel hash but different orientations.
                try
                {
                    // This lookup is diagnostic only. Its result is just logged, and any exception
                    // from it is logged at Debug and swallowed, so it never changes the outcome.
                    var hashMatches = nordetiaImageService.GetNordetiaImagesWithHash(pixelHash);
                    if (hashMatches != null && hashMatches.Any())
                    {
                        var existingOrientations = string.Join(",", hashMatches.Select(i => $"Id={i.Id},Ori={i.ExifOrientation}"));
                        Logger.Warn($"DUP-CHECK-MISS: no match for hash='{pixelHash}' orientation={(int)imageAttributes.Orientation} but {hashMatches.Count} image(s) share this hash: [{existingOrientations}]. A new NordetiaImage will be created unless a path-match is found.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "DUP-CHECK: failed to enumerate hash matches (non-fatal)");
                }

                // Try and find existing file based on path
                existingImage = nordetiaImageService.GetNordetiaImage(library, filePath);
                // No content match but a record for this path exists: the file's content or
                // orientation changed, so the already computed hash and attributes are handed to
                // FileModified instead of being recomputed.
                if (existingImage == null)
                {
                    Logger.Trace("No existing record found for file '{0}'", filePath);
                    // Reading the new ImageFile with First() requires that the created image
                    // carries at least one ImageFile. First() throws on an empty collection.
                    var nordetiaImage = await nordetiaImageService.CreateNewNordetiaImage(library, filePath, pixelHash);
                    Logger.Debug($"DUP-CHECK: created new NordetiaImage Id={nordetiaImage.Id} for file='{filePath}'");
                    result.NordetiaImage = nordetiaImage;
                    result.ImageFile = nordetiaImage.ImageFiles.First();
                    result.OperationType = ImageFileOperationType.CreatedNewImage;
                    result.ModificationType = ImageFileModificationType.None;
                }
                else
                {
                    Logger.Debug("Found an image with the same path");
                    return await FileModified(library, filePath, pixelHash, imageAttributes, existingImage);
                }
            }
            else
            {
                Logger.Trace("Found existing pixel hash match for file '{0}'", filePath);
                Logger.Trace("No changes or updated from an outside software w/o updating the MetadataDate...");

                // A duplicate has been found - i.e. the file is a copy of an existing file. A new entry is created in the ImageFile table, refering to the existing one.
                // NB: To keep things simple, duplicates are allowed in the same collection (in contrast to Windows Photo Gallery, for example).
                NordetiaImage removedNordetiaImage;
                // AppendImageFileForImage may reuse this image's record, take over another image's
                // record for the path, or create a new one. Along the way it can empty another
                // image, which is then reported through removedNordetiaImage.
                var appendedImageFile = AppendImageFileForImage(library, existingImage, filePath, out removedNordetiaImage);

                // The status is set back to Normal because a file of this image was found
                // again.
                existingImage.Status = NordetiaImageStatus.Normal; // Reset status to accessible because we found the original file

                // Only the result reports a metadata-date change here. The stored
                // ImageMetadataDate of the existing image is not updated in this branch.
                var metadataChanged = !imageAttributes.MetadataDatesAreEqual(existingImage.ImageMetadataDate);

                result.NordetiaImage = existingImage;
                result.ImageFile = appendedImageFile;
                result.OperationType = ImageFileOperationType.CreatedNewFile;
                result.ModificationType = metadataChanged
                    ? ImageFileModificationType.MetadataDate
                    : ImageFileModificationType.None;
                // Surface the alias-delete collapse so the host's queueing step
                // can purge any still-referenced queued row for the gone image.
                result.RemovedNordetiaImage = removedNordetiaImage;
            }
            
            return result;
        }

        /// <summary>
        /// Convenience overload that always reports the modification as a task.
        /// </summary>
        public ImageFileOperationResult FileModified(Library library, string filePath)
        {
            return FileModified(library, filePath, new ImageFileManagerServiceOptions { ReportTask = true });
        }

        /// <summary>
        /// Validates and normalises the path like FileCreated, then, under the lock, finds the
        /// image by path. A hit runs the change classification in the private overload, while a
        /// miss on a non-sidecar file is handled as a creation. The ForceUpdate option is passed on
        /// so that an otherwise unchanged file is still treated as a metadata change.
        /// </summary>
        public ImageFileOperationResult FileModified(Library library, string filePath, ImageFileManagerServiceOptions options)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                Logger.Debug("Ignoring FileModified() with empty file path.");
                return null;
            }

            if (IOUtilities.IsRecycleBinOrOfficeTempFileName(filePath))
            {
                Logger.Debug("Ignoring FileModified('{0}') because it is a Recycle Bin or Office temp name.", filePath);
                return null;
            }

            Logger.Debug("FileModified('{0}')", filePath);
            filePath = IOUtilities.GetLongPathIfAvailable(filePath);
            var adjustedPath = PathAdapter.GetAdjustedPath(filePath);
            if (!File.Exists(adjustedPath))
            {
                Logger.Debug("Ignoring FileModified('{0}') because the file no longer exists (likely transient file watcher event).", filePath);
                return null;
            }

            Func<ImageFileOperationResult> f =  () =>
            {
                lock (locker)
                {
                    ImageFileOperationResult result = null;
                    using (var dcs = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                    {
                        // Sidecar detection compares the extension exactly with ".xmp", so an
                        // uppercase ".XMP" extension goes down the image-file path.
                        var extension = Path.GetExtension(filePath);

                        var affectedImage = nordetiaImageService.GetNordetiaImage(library, filePath);

                        // Reword the change in the modification type if it is the xmp file that was modified
                        var modificationTypeOverride = ImageFileModificationType.None;

                        // When no image is found, a non-sidecar file goes through the creation
                        // logic. A sidecar is ignored and result stays null. The SaveChanges below
                        // still runs in both cases.
                        if (affectedImage == null)
                        {
                            // If it was an XMP file, this probably means we get a modification before we detect the creation of the initial file
                            // In this case, we just want to ignore it
                            if (extension != ".xmp")
                            {
                                // Possible case: modification results in an updated hash code so there is no longer a match (e.g. edited image in Photoshop); in this case, we fallback onto a create event
                                Logger.Debug("No matching file? Treat like a Create()");
                                result = FileCreatedInternal(library, filePath).Result;
                            }
                            else Logger.Trace("Sidecar file with no related image. Ignoring..");
                        }
                        else
                        {
                            // Image already exists in library
                            var imageFilePath = PathAdapter.GetAdjustedPath(filePath);
                            // Two forms of the path are kept: the adjusted one for reading the
                            // file from disk, and the one without the long-path prefix for
                            // matching and storing records.
                            var imageFileLongPath = PathAdapter.StripLongPathPrefix(filePath);

                            ImageAttributes imageAttributes;

                            // For a sidecar, both paths are switched to the related image file and
                            // the modification type is forced to MetadataDate, so the private
                            // overload skips its own hash, orientation and date comparison. If no
                            // related file is found, attributes are read from the sidecar's own
                            // path.
                            if (extension == ".xmp")
                            {
                                // An XMP (sidecar file) should have "one" ImageFile record - get the the full path here for the related image file and use that instead..
                                var relatedImageFile = affectedImage.FindImageFileWithSidecarFile(library, filePath);
                                if (relatedImageFile != null)
                                {
                                    modificationTypeOverride = ImageFileModificationType.MetadataDate;

                                    imageFilePath = relatedImageFile.GetAbsoluteFilePath(library);
                                    imageFileLongPath = PathAdapter.StripLongPathPrefix(imageFilePath);
                                }
                            }

                            Logger.Debug("Found a match");

                            imageAttributes = ReadImageAttributes(imageFilePath);
                            // Returning here leaves the using block and the lock without
                            // SaveChanges, so any earlier edits in this scope are discarded.
                            if (IsZeroDimensionImage(imageAttributes))
                            {
                                Logger.Warn("Skipping bad import with zero dimensions: '{0}' (Width={1}, Height={2})", filePath, imageAttributes.Width, imageAttributes.Height);
                                return null;
                            }

                            var fileType = imageAttributes.FileType;

                            if (!imageFileUtilities.IsNativelySupportedFileType(imageFilePath))
                            {
                                //jpeg
                                fileType = ImageFileType.Jpeg;
                            }

                            // Uses the same hash rule as FileCreatedInternal (non-native types
                            // hashed through the resolved file as Jpeg), so the hashes of the two
                            // code paths can be compared with each other.
                            string pixelHash = ImageUtils.CalculatePixelDataMD5Hash(imageFileUtilities.ResolveNativelySupportedFile(imageFilePath), fileType).FormatAsHexString();

                            // imageFilePath is passed as ioFilePath, so the private overload reads
                            // the write time from this already adjusted path instead of adjusting
                            // the stripped path again.
                            result = FileModified(library, imageFileLongPath, pixelHash, imageAttributes, affectedImage, modificationTypeOverride, options.ForceUpdate, imageFilePath).Result;
                        }

                        // One save covers the create fallback, the sidecar no-op and the update
                        // path alike.
                        SaveChangesWithBusyRetry(dcs);
                    }

                    return result;
                }
            };


            if (options.ReportTask)
            {
                return ExecuteInReportableTask(string.Format(Strings.Task_Report_FileModified, Path.GetFileName(filePath)), () =>
                {
                    return f();
                }, Strings.Task_Category_Scan_For_Changes);
            }
            else
            {
                return f();
            }
        }

        /// <summary>
        /// Classifies the change and then takes one of four outcomes. With nothing changed it only
        /// refreshes the write time. With content that now matches a different image it moves the
        /// file record to that image. With a changed image that still has other files it splits
        /// this path off into a new image. Otherwise it updates the image in place. A modification
        /// type other than None passed by the caller skips the classification entirely.
        /// </summary>
        private async Task<ImageFileOperationResult> FileModified(Library library, string filePath, string pixelHash, ImageAttributes imageAttributes, NordetiaImage originalImage, ImageFileModificationType imageModificationType = ImageFileModificationType.None, bool forceUpdate = false, string ioFilePath = null)
        {
            var result = new ImageFileOperationResult();

            filePath = PathAdapter.StripLongPathPrefix(filePath);
            // A caller-supplied IO path takes priority, so the adjusted path is only computed when
            // none was given.
            string adjustedFilePath = string.IsNullOrWhiteSpace(ioFilePath)
                ? PathAdapter.GetAdjustedPath(filePath)
                : ioFilePath;

            Logger.Debug("FileModified('{0}', [hash], ImageId=>{1})", filePath, originalImage.Id);

            // May be null when the image was found for this path but none of its ImageFile records
            // matches it. The branches below handle that case explicitly.
            var imageFile = originalImage.FindImageFileWithPath(library, filePath);

            //it's not one of these -
            // A) The image has changed (this would also result in a modified hash value). This means that the pixel hash has changed. (NB: The orientation may have also changed).
            // B) The Orientation has changed (but Hash remains the same). In this case, we need to update the Ori. value, but the image files and everything else remains the same.
            // C) The timestamp (ImageMetadataDate) has changed for the image file. In which case, we need to update the metadata date, but everything else remains the same.
            // D) NEITHER Hash, Orientation or Metadata date changed... i.e. just a freaky filesystem issue. Ignore it then altogether!
            if (imageModificationType == ImageFileModificationType.None)
            {
                // The checks have a fixed order and the first match wins: Hash, then Orientation,
                // then MetadataDate, then a missing ImageFile, then a newer write time. For
                // example, an equal hash with stored orientation 1 and read orientation 6 gives
                // Orientation, even if the metadata date also differs.
                if (originalImage.PixelHash != pixelHash) imageModificationType = ImageFileModificationType.Hash;
                else if (originalImage.ExifOrientation != (int) imageAttributes.Orientation) imageModificationType = ImageFileModificationType.Orientation;
                else if (!imageAttributes.MetadataDatesAreEqual(originalImage.ImageMetadataDate)) imageModificationType = ImageFileModificationType.MetadataDate;
                else if (imageFile == null)
                {
                    // The image was resolved from this path, but no ImageFile record binds
                    // this path to this image. Force the metadata-update path so the
                    // missing ImageFile gets created via AppendImageFileForImage.
                    Logger.Warn("FileModified('{0}') could not find matching ImageFile on image Id={1}. Forcing metadata update path.", filePath, originalImage.Id);
                    // Other is not None, so it sends the image down the update path, where
                    // AppendImageFileForImage creates the missing record.
                    imageModificationType = ImageFileModificationType.Other;
                }
                else
                {
                    // Only a write time strictly later than the stored one counts. An equal or
                    // earlier time leaves the type as None.
                    var lastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(adjustedFilePath);
                    if (lastWriteTimeUtc > imageFile.FileLastWriteTimeUtc)
                    {
                        Logger.Debug("The only change to the file is that the write time was updated. Maybe metadata changed?");
                        imageModificationType = ImageFileModificationType.Other;
                    }
                }

                // If force update is requested (e.g., from upgrade), always apply metadata extraction
                if (forceUpdate && imageModificationType == ImageFileModificationType.None)
                {
                    // This sits inside the None-classification block, so it only upgrades a result
                    // that is still None. A type passed in by the caller, such as the sidecar
                    // MetadataDate, is not touched.
                    Logger.Debug("Force update requested - treating as metadata change");
                    imageModificationType = ImageFileModificationType.MetadataDate;
                }
            }

            Logger.Debug($"Determined Modification type: {imageModificationType}");

            // Was one of cases D) above..
            if (imageModificationType == ImageFileModificationType.None)
            {
                Logger.Debug("No changes..");
                // Finding the file again makes the image accessible, so a Removed or other status
                // is reset to Normal even though nothing else changed.
                originalImage.Status = NordetiaImageStatus.Normal; // Reset status to accessible because we found the original file

                // for the benefit of other changes
                if (imageFile != null)
                {
                    // Storing the current write time means the next event with the same timestamp
                    // is classified as None again instead of Other.
                    imageFile.FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(adjustedFilePath);
                    imageFileService.Update(imageFile);
                }
                else
                {
                    Logger.Warn("No image-file record was found while processing an unchanged file '{0}'.", filePath);
                }

                result.NordetiaImage = originalImage;
                result.ImageFile = imageFile;
                result.OperationType = ImageFileOperationType.Changed;
                result.ModificationType = imageModificationType;
                return result;
            }

            // Check existing for other images with similar hash and orientation
            var existingImage = nordetiaImageService.GetNordetiaImageWithHashAndOrientation(pixelHash, (int)imageAttributes.Orientation);
            // The new content matches a different image. The record is detached from the original
            // and appended to the matching image, and the result names the matching image. This
            // branch does not itself change the original image's status or attributes.
            if (existingImage != null && existingImage.Id != originalImage.Id)
            {
                // Existing pair is different to current modified one

                // find image file record
                var fileToRemove = originalImage.FindImageFileWithPath(library, filePath);
                if (fileToRemove != null) originalImage.ImageFiles.Remove(fileToRemove);

                NordetiaImage removedNordetiaImage = null;
                imageFile = AppendImageFileForImage(library, existingImage, filePath, out removedNordetiaImage);

                result.ImageFile = imageFile;
                result.NordetiaImage = existingImage;
                result.OperationType = ImageFileOperationType.Changed;
                result.ModificationType = imageModificationType;
                result.RemovedNordetiaImage = removedNordetiaImage;
                return result;
            }

            // Aliases are collapsed before the file count is checked. For example, an image
            // holding both "PHOTO~1.JPG" and "Photograph.jpg" for one physical file drops to a
            // single row, so it is updated in place instead of being split off.
            CollapseEightDotThreeAliasFiles(library, originalImage);

            // With more than one file, the other files still hold the old content. So only this
            // path moves to a new image, and the original keeps its hash and attributes.
            if (originalImage.ImageFiles.Count > 1)
            {
                // The image is being replaced with a new unique image
                Logger.Debug("Removing file reference from existing image");

                // find image file record
                var fileToRemove = originalImage.FindImageFileWithPath(library, filePath);
                if (fileToRemove != null)
                {
                    //now clean up generated proxy jpeg
                    if (!imageFileUtilities.IsNativelySupportedFileType(originalImage.Type))
                    {
                        var proxyJpegImageFilePath = imageFileUtilities.GetProxyJpegFilePath(fileToRemove.GetAbsoluteFilePath(library));
                        if (File.Exists(proxyJpegImageFilePath)) IOUtilities.DeleteFile(proxyJpegImageFilePath);
                    }

                    originalImage.ImageFiles.Remove(fileToRemove);
                }

                // And add a new image
                Logger.Trace("Creating a new image");
                // The new image is created for the same path and hash, and its first ImageFile is
                // reported. The result type is CreatedNewImage with ModificationType None, not
                // Changed.
                var newNordetiaImage = await nordetiaImageService.CreateNewNordetiaImage(library, filePath, pixelHash);

                result.NordetiaImage = newNordetiaImage;
                result.ImageFile = newNordetiaImage.ImageFiles.First();
                result.OperationType = ImageFileOperationType.CreatedNewImage;
                result.ModificationType = ImageFileModificationType.None;
                return result;
            }

            //otherwise update all record details for this image...
            Logger.Trace("Resetting image IsProcessed bit");
            // Single-file case: the stored hash and attributes of the existing image are
            // overwritten with the new values.
            await nordetiaImageService.UpdateNordetiaImageAttributes(originalImage, pixelHash, imageAttributes);

            {
                NordetiaImage removedNordetiaImage;
                // Re-binds this path to the image. It refreshes the existing record's write time
                // and path, takes over another image's record, or creates the record that was
                // missing in the Other case.
                imageFile = AppendImageFileForImage(library, originalImage, filePath, out removedNordetiaImage);

                //now clean up generated proxy jpeg
                if (!imageFileUtilities.IsNativelySupportedFileType(originalImage.Type))
                {
                    // After an in-place update the old proxy JPEG no longer matches the content,
                    // so it is deleted when the image's type is not natively supported.
                    var proxyJpegImageFilePath = imageFileUtilities.GetProxyJpegFilePath(imageFile.GetAbsoluteFilePath(library));
                    if (File.Exists(proxyJpegImageFilePath)) IOUtilities.DeleteFile(proxyJpegImageFilePath);
                }

                result.NordetiaImage = originalImage;
                result.ImageFile = imageFile;
                result.OperationType = ImageFileOperationType.Changed;
                result.ModificationType = imageModificationType;
                // Surface the alias-delete collapse so the host's queueing step
                // can purge any still-referenced queued row for the gone image.
                result.RemovedNordetiaImage = removedNordetiaImage;
                return result;
            }
        }

        /// <summary>
        /// Moves every file of the duplicate onto the canonical image. If the duplicate ends up
        /// Removed, its faces and keywords are then reconciled. Null arguments throw
        /// ArgumentNullException. Equal Ids return the duplicate unchanged. The return value is
        /// always the duplicate, never the canonical image.
        /// </summary>
        public NordetiaImage MergeDuplicateNordetiaImage(NordetiaImage canonical, NordetiaImage duplicate)
        {
            if (canonical == null) throw new ArgumentNullException(nameof(canonical));
            if (duplicate == null) throw new ArgumentNullException(nameof(duplicate));

            if (canonical.Id == duplicate.Id) return duplicate;

            Logger.Debug($"MergeDuplicateNordetiaImage: canonical Id={canonical.Id}, duplicate Id={duplicate.Id}");

            // Move every ImageFile from the duplicate onto the canonical image. Each file's
            // library is looked up through libraryService.
            foreach (var imageFile in duplicate.ImageFiles.ToList())
            {
                // The loop runs over a snapshot, but Append, Collapse and Vacate in earlier
                // iterations can already remove later files from the duplicate. Those files are
                // skipped.
                if (!duplicate.ImageFiles.Contains(imageFile)) continue; // already reassigned

                // Each file can belong to a different library, so the library is looked up per
                // file. A missing library leaves the file on the duplicate, which then keeps the
                // duplicate from being marked Removed below.
                var library = libraryService.GetLibrary(imageFile.LibraryId);
                if (library == null)
                {
                    Logger.Warn($"MergeDuplicateNordetiaImage: library {imageFile.LibraryId} not found for ImageFile {imageFile.Id}; skipping");
                    continue;
                }

                var absolutePath = imageFile.GetAbsoluteFilePath(library);
                // Passes the file's absolute path, so AppendImageFileForImage resolves it like a
                // freshly seen file. The image it reports as removed is discarded here.
                AppendImageFileForImage(library, canonical, absolutePath, out _);

                // Collapses aliases after every move, so a moved file that is an 8.3 alias of a
                // file the canonical already has leaves only one row.
                CollapseEightDotThreeAliasFiles(library, canonical);
            }

            // Faces and keywords are reconciled only when the duplicate is Removed at this point.
            // That includes a duplicate that was already Removed before the merge and still had
            // skipped files.
            if (!duplicate.ImageFiles.Any() && duplicate.Status != NordetiaImageStatus.Removed)
            {
                duplicate.Status = NordetiaImageStatus.Removed;
                nordetiaImageService.Update(duplicate);
                Logger.Debug($"MergeDuplicateNordetiaImage: duplicate Id={duplicate.Id} marked as Removed");
            }

            // Once the duplicate is removed, its faces and keywords are reconciled onto the canonical.
            if (duplicate.Status == NordetiaImageStatus.Removed)
            {
                // Faces are matched by person so the canonical does not carry the same person twice.
                ReconcileFacesFromDuplicate(canonical, duplicate);
                // Keywords are copied onto the canonical; keywords it already has are dropped.
                ReconcileKeywordsFromDuplicate(canonical, duplicate);
            }

            return duplicate;
        }

        /// <summary>
        /// Moves detected faces from a merged-away duplicate onto the canonical image. Faces without
        /// a person, or whose person already appears on the canonical, are deleted instead.
        /// </summary>
        private void ReconcileFacesFromDuplicate(NordetiaImage canonical, NordetiaImage duplicate)
        {
            if (duplicate.Faces == null || duplicate.Faces.Count == 0) return;

            // Services are resolved from the MvvmCross container at call time. A null faceService
            // falls back to setting the Deleted flag, but changeTracker is used without a null
            // check and must resolve.
            var faceService = MvvmCross.Mvx.IoCProvider.Resolve<IFaceService>();
            var suggestionService = MvvmCross.Mvx.IoCProvider.Resolve<ISuggestionService>();
            var changeTracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            // Holds the person Ids of the canonical image's non-deleted faces and grows as faces
            // are moved. For example, two faces of person 7 on the duplicate and none on the
            // canonical: the first is moved and the second is deleted.
            var canonicalNamedPeople = new HashSet<long>((canonical.Faces ?? new List<Face>())
                .Where(f => !f.Deleted && f.PersonId.HasValue)
                .Select(f => f.PersonId.Value));
            int movedCount = 0;
            int deletedDupCount = 0;

            foreach (var face in duplicate.Faces.ToList())
            {
                // Faces with no person are deleted, together with their suggestions, instead of
                // being carried over.
                if (!face.PersonId.HasValue)
                {
                    // Unassigned faces on the duplicate are dropped.
                    DeleteSuggestionsForFace(face, suggestionService, changeTracker);
                    duplicate.Faces.Remove(face);
                    // Without a face service the face is only flagged Deleted. The change tracker
                    // records the deletion in both cases.
                    if (faceService != null) faceService.Delete(face); else face.Deleted = true;
                    changeTracker.DeleteFace(face);
                    deletedDupCount++;
                    continue;
                }

                if (canonicalNamedPeople.Contains(face.PersonId.Value))
                {
                    // Canonical already carries this person — do not flip the row's
                    // NordetiaImageId, or the survivor accumulates a duplicate face on top.
                    DeleteSuggestionsForFace(face, suggestionService, changeTracker);
                    duplicate.Faces.Remove(face);
                    if (faceService != null) faceService.Delete(face); else face.Deleted = true;
                    changeTracker.DeleteFace(face);
                    deletedDupCount++;
                    continue;
                }

                // Person not on canonical — move this face over.
                duplicate.Faces.Remove(face);
                // Moving a face means setting its foreign key and adding it to the canonical
                // collection. canonical.Faces must be non-null here, even though the set above
                // tolerates a null collection.
                face.NordetiaImageId = canonical.Id;
                canonical.Faces.Add(face);
                canonicalNamedPeople.Add(face.PersonId.Value);
                changeTracker.AddModifiedFace(face);
                movedCount++;
            }

            // Logs only when at least one face was moved or deleted.
            if (movedCount > 0 || deletedDupCount > 0)
            {
                Logger.Debug($"MergeDuplicateNordetiaImage: reconciled faces on duplicate Id={duplicate.Id}: moved={movedCount}, deleted={deletedDupCount}");
            }
        }

        /// <summary>
        /// Removes every suggestion targeting <paramref name="face"/> and records the
        /// suggestion's person as modified and orphaned with the change tracker.
        /// </summary>
        private static void DeleteSuggestionsForFace(Face face, ISuggestionService suggestionService, IEntityChangeTracker changeTracker)
        {
            // If any argument is null, nothing is deleted.
            if (face == null || suggestionService == null || changeTracker == null) return;

            // Person is eagerly included so each suggestion's person can be recorded as modified
            // and orphaned without a further query.
            var suggestions = suggestionService.GetQueryable()
                .Include(s => s.Person)
                .Where(s => s.FaceId == face.Id)
                .ToList();

            foreach (var suggestion in suggestions)
            {
                if (suggestion.Person != null)
                {
                    changeTracker.AddModifiedPerson(suggestion.Person);
                    changeTracker.AddOrphanedPersonId(suggestion.Person.Id);
                }
                suggestionService.Delete(suggestion);
                changeTracker.DeleteSuggestion(suggestion);
            }
        }

        /// <summary>
        /// Copies keywords that exist only on the duplicate onto the canonical image and removes
        /// the duplicate's rows. Canonical metadata wins on conflicting keyword ids.
        /// </summary>
        private void ReconcileKeywordsFromDuplicate(NordetiaImage canonical, NordetiaImage duplicate)
        {
            // Example: the canonical has keyword 5 and the duplicate has keywords 5 and 9. Keyword
            // 5 is dropped from the duplicate and keyword 9 is moved, so copied=1 and dropped=1.
            if (duplicate.NordetiaImageKeywords == null || duplicate.NordetiaImageKeywords.Count == 0) return;

            var canonicalKeywordIds = new HashSet<long>((canonical.NordetiaImageKeywords ?? new List<NordetiaImageKeyword>())
                .Select(k => k.KeywordId));
            int copiedCount = 0;
            int droppedCount = 0;

            foreach (var imageKeyword in duplicate.NordetiaImageKeywords.ToList())
            {
                // A conflicting row is only taken out of the duplicate's navigation collection. No
                // service delete is called for it.
                if (canonicalKeywordIds.Contains(imageKeyword.KeywordId))
                {
                    duplicate.NordetiaImageKeywords.Remove(imageKeyword);
                    droppedCount++;
                    continue;
                }

                duplicate.NordetiaImageKeywords.Remove(imageKeyword);
                imageKeyword.NordetiaImageId = canonical.Id;
                // canonical.NordetiaImageKeywords must be non-null here, although the Id set above
                // tolerates a null collection.
                canonical.NordetiaImageKeywords.Add(imageKeyword);
                canonicalKeywordIds.Add(imageKeyword.KeywordId);
                copiedCount++;
            }

            if (copiedCount > 0 || droppedCount > 0)
            {
                Logger.Debug($"MergeDuplicateNordetiaImage: reconciled keywords on duplicate Id={duplicate.Id}: copied={copiedCount}, dropped={droppedCount}");
            }
        }

        /// <summary>
        /// Collapses ImageFile rows of one image that resolve to the same long path (8.3 aliases)
        /// into a single row that carries the long path.
        /// </summary>
        private void CollapseEightDotThreeAliasFiles(Library library, NordetiaImage image)
        {
            // Fewer than two files cannot contain an alias pair, and a null image or collection is
            // a no-op.
            if (image?.ImageFiles == null || image.ImageFiles.Count < 2) return;

            // Only files of this library are grouped, keyed by their absolute long path ignoring
            // case. For example, "Trips\PHOTO~1.JPG" and "Trips\Photograph.jpg" land in one group
            // when the short name resolves to the long one.
            var aliasGroups = image.ImageFiles
                .Where(f => f.LibraryId == library.Id)
                .GroupBy(f => IOUtilities.GetLongPathIfAvailable(Path.Combine(library.Path, f.Path)), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1);

            foreach (var group in aliasGroups.ToList())
            {
                // Prefers a row whose stored path does not look like an 8.3 name. If every row
                // does, the first row of the group is kept.
                var keep = group.FirstOrDefault(f => !IOUtilities.LooksLikeDos8Dot3Path(f.Path)) ?? group.First();
                var longPath = IOUtilities.GetLongPathIfAvailable(Path.Combine(library.Path, keep.Path));
                // The kept row's relative path is rebuilt from the resolved long path, so it ends
                // up storing the long form even if it was the 8.3 fallback.
                var relativePath = IOUtilities.MakeRelativePath(longPath, library.Path);

                foreach (var alias in group.Where(f => !ReferenceEquals(f, keep)).ToList())
                {
                    Logger.Info("Removing 8.3 alias ImageFile '{0}' (keeping '{1}') on image Id={2}", alias.Path, relativePath, image.Id);
                    // The image returned by DeleteAliasImageFile is ignored here. The kept row
                    // stays on the image, so the image is not emptied by this call.
                    DeleteAliasImageFile(alias);
                }

                // Clears any other row in the library holding the target path or the same physical
                // file before the kept row takes that path. The removed-image report is discarded.
                VacateConflictingImageFiles(library, keep.Id, relativePath, longPath, out _);
                keep.Path = relativePath;
                keep.Name = Path.GetFileName(longPath);
                imageFileService.Update(keep);
            }
        }

        /// <summary>
        /// Deletes other ImageFile rows in the library that hold the desired path or point at the
        /// same physical file, so the path stays unique.
        /// </summary>
        private void VacateConflictingImageFiles(Library library, long keepImageFileId, string desiredRelativePath, string absolutePath, out NordetiaImage removedNordetiaImage)
        {
            // The out value is reset first, so a blank path or null library reports no removed
            // image.
            removedNordetiaImage = null;
            if (library == null || string.IsNullOrWhiteSpace(desiredRelativePath)) return;

            // The query is a coarse pre-filter: the same path or file name ignoring case, or any
            // path containing "~". The exact test runs in the loop below. An Id of 0 excludes no
            // row, which is what Append passes before a new record exists.
            var desiredLower = desiredRelativePath.ToLowerInvariant();
            var nameLower = Path.GetFileName(desiredRelativePath).ToLowerInvariant();
            var candidates = imageFileService.GetQueryable()
                .Include(f => f.NordetiaImage)
                .ThenInclude(t => t.ImageFiles)
                .Where(f => f.LibraryId == library.Id
                    && f.Id != keepImageFileId
                    && (f.Path.ToLower() == desiredLower || f.Name.ToLower() == nameLower || f.Path.Contains("~")))
                .ToList();

            foreach (var candidate in candidates)
            {
                // A candidate is deleted only if its path equals the desired one ignoring case, or
                // both paths resolve to the same physical file. Other name matches and "~" paths
                // are left alone.
                var samePath = string.Equals(candidate.Path, desiredRelativePath, StringComparison.OrdinalIgnoreCase);
                var sameFile = !string.IsNullOrWhiteSpace(absolutePath)
                    && IOUtilities.PathsReferToSamePhysicalFile(Path.Combine(library.Path, candidate.Path), absolutePath);
                if (!samePath && !sameFile) continue;

                Logger.Info("Vacating ImageFile '{0}' (Id={1}) so path '{2}' stays unique", candidate.Path, candidate.Id, desiredRelativePath);
                var removed = DeleteAliasImageFile(candidate);
                // When several candidates empty their images, only the last such image is
                // reported.
                if (removed != null) removedNordetiaImage = removed;
            }
        }

        /// <summary>
        /// Deletes an alias ImageFile row. If its image is left with no ImageFiles,
        /// the image is marked as removed and returned.
        /// </summary>
        private NordetiaImage DeleteAliasImageFile(ImageFile extra)
        {
            // Detaches the row from its image before deleting it, then checks whether the image is
            // empty. The image is returned only when this call moved it to Removed; an image that
            // was already Removed, or that still has files, yields null.
            var image = extra.NordetiaImage;
            // Give the deleted row a unique placeholder path before it is removed.
            extra.Path = "__alias_removed_" + extra.Id;
            image?.ImageFiles.Remove(extra);
            imageFileService.Delete(extra);
            if (image != null && !image.ImageFiles.Any() && image.Status != NordetiaImageStatus.Removed)
            {
                image.Status = NordetiaImageStatus.Removed;
                nordetiaImageService.Update(image);
                return image;
            }
            return null;
        }

        // removedNordetiaImage is reported back via result.RemovedNordetiaImage; the host queue-step
        // checks it to purge any queued row that still references the image we just deleted
        // – otherwise the queue processor later trips the Id=0 guard.
        private ImageFile AppendImageFileForImage(Library library, NordetiaImage nordetiaImage, string filePath, out NordetiaImage removedNordetiaImage)
        {
            // Returns the ImageFile that binds this path to the given image, using one of three
            // routes. It reuses and refreshes the image's own record, takes over a record owned by
            // another image, or creates a new record. Each route first vacates rows that would
            // duplicate the path.
            removedNordetiaImage = null;
            // Strips the long-path prefix and then expands to the long path, so the relative path
            // stored below is the long form and not an 8.3 alias.
            filePath = IOUtilities.GetLongPathIfAvailable(PathAdapter.StripLongPathPrefix(filePath));
            var ioPath = PathAdapter.GetAdjustedPath(filePath);
            var relativePath = IOUtilities.MakeRelativePath(filePath, library.Path);
            // When the image already has the record, its write time is refreshed and conflicts are
            // cleared. The stored path is rewritten only if it differs ignoring case, for example
            // when it still holds the short alias.
            var existing = nordetiaImage.FindImageFileWithPath(library, filePath);
            if (existing != null)
            {
                Logger.Debug("Image file record existed for file {0}", Path.GetFileName(filePath));

                existing.FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(ioPath);
                imageFileService.Update(existing);
                VacateConflictingImageFiles(library, existing.Id, relativePath, filePath, out removedNordetiaImage);
                if (!string.Equals(existing.Path, relativePath, StringComparison.OrdinalIgnoreCase))
                {
                    existing.Path = relativePath;
                    existing.Name = Path.GetFileName(filePath);
                    imageFileService.Update(existing);
                }
                return existing;
            }

            // Another image may already own a record for this path; move that record
            // onto this image instead of creating a second one.
            var existingNordetiaImage = nordetiaImageService.GetNordetiaImage(filePath);
            // This lookup takes no library argument. If a different image owns the path, its
            // record is moved over instead of creating a second row for the same file.
            if (existingNordetiaImage != null && existingNordetiaImage.Id != nordetiaImage.Id)
            {
                var matchingFile = existingNordetiaImage.FindImageFileWithPath(library, filePath);
                if (matchingFile != null)
                {
                    existingNordetiaImage.ImageFiles.Remove(matchingFile);

                    // Taking the last record leaves the previous owner empty, so it is marked
                    // Removed and reported. A vacated image found below replaces that report.
                    if (!existingNordetiaImage.ImageFiles.Any()
                        && existingNordetiaImage.Status != NordetiaImageStatus.Removed)
                    {
                        Logger.Debug("No more files associated with image. Deleting it!");
                        existingNordetiaImage.Status = NordetiaImageStatus.Removed;
                        nordetiaImageService.Update(existingNordetiaImage);
                        removedNordetiaImage = existingNordetiaImage;
                    }

                    VacateConflictingImageFiles(library, matchingFile.Id, relativePath, filePath, out var vacated);
                    if (vacated != null) removedNordetiaImage = vacated;
                    if (!string.Equals(matchingFile.Path, relativePath, StringComparison.OrdinalIgnoreCase))
                    {
                        matchingFile.Path = relativePath;
                        matchingFile.Name = Path.GetFileName(filePath);
                    }
                    // The moved record keeps its Id and history. Only its path, name and owning
                    // image change.
                    nordetiaImage.ImageFiles.Add(matchingFile);
                    imageFileService.Update(matchingFile);
                    return matchingFile;
                }
            }

            // Id 0 excludes no row, so every conflicting row in the library is vacated before the
            // new record takes the path.
            VacateConflictingImageFiles(library, 0, relativePath, filePath, out var vacatedBeforeNew);
            if (vacatedBeforeNew != null) removedNordetiaImage = vacatedBeforeNew;

            // The new record is only added to the image's collection. It has no Id until the
            // caller's scope saves it.
            var newImageFile = new ImageFile
            {
                LibraryId = library.Id,
                Path = relativePath,
                Name = Path.GetFileName(filePath),
                FileCreationTimeUtc = IOUtilities.GetFileCreationTimeUtc(ioPath),
                FileLastWriteTimeUtc = IOUtilities.GetFileLastWriteTimeUtc(ioPath)
            };
            nordetiaImage.ImageFiles.Add(newImageFile);
            return newImageFile;
        }

        /// <summary>
        /// An identical old and new path is handled as a modification, which reports its own task.
        /// Any other move is always reported as a task, locked and run in a new scope.
        /// </summary>
        public ImageFileOperationResult FileMoved(Library library, string oldFilePath, string newFilePath)
        {
            Logger.Debug("FileMoved(old='{0}'; new='{1}'", oldFilePath, newFilePath);

            if (newFilePath == oldFilePath)
            {
                Logger.Debug("FileMoved() called with same path. Treating as a modified event");
                return FileModified(library, newFilePath);
            }

            return ExecuteInReportableTask(string.Format(Strings.Task_Report_FileMove, oldFilePath, newFilePath), () =>
            {
                lock (locker)
                {
                    using (var dcs = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                    {
                        // A destination that is already catalogued is left as it is. The record
                        // for the old path is not touched, nothing is saved, and the result names
                        // the destination's image.
                        var destinationImage = nordetiaImageService.GetNordetiaImage(library, newFilePath);
                        if (destinationImage != null)
                        {
                            Logger.Debug("Ignoring FileMoved from '{0}' to '{1}' because the destination is already catalogued.", oldFilePath, newFilePath);
                            return new ImageFileOperationResult
                            {
                                NordetiaImage = destinationImage,
                                ImageFile = destinationImage.FindImageFileWithPath(library, newFilePath),
                                OperationType = ImageFileOperationType.Moved
                            };
                        }

                        // A source path with no record is treated as a creation at the new path,
                        // and the creation result is returned instead of a Moved result.
                        var nordetiaImage = nordetiaImageService.GetNordetiaImage(library, oldFilePath);
                        if (nordetiaImage == null)
                        {
                            // Create event simulated by a move
                            var results = FileCreatedInternal(library, newFilePath).Result;
                            SaveChangesWithBusyRetry(dcs);
                            return results;
                        }

                        var imageFile = nordetiaImage.FindImageFileWithPath(library, oldFilePath);
                        // If the image has no record for the old path, the save still runs and the
                        // result carries a null ImageFile.
                        if (imageFile != null)
                        {
                            var newRelativePath = IOUtilities.MakeRelativePath(newFilePath, library.Path);
                            // Conflicting rows at the destination are vacated before the record
                            // takes the new relative path and name.
                            VacateConflictingImageFiles(library, imageFile.Id, newRelativePath, newFilePath, out _);
                            imageFile.Path = newRelativePath;
                            imageFile.Name = Path.GetFileName(newFilePath);
                            
                            //the proxy jpeg name is unchanged..
                            if (!imageFileUtilities.IsNativelySupportedFileType(nordetiaImage.Type))
                            {
                                // The old proxy is located beside the old file using the proxy
                                // name derived from the old path, and then moved to the proxy path
                                // for the new file. File.Move throws if the destination proxy
                                // already exists.
                                var jpegFileName = imageFileUtilities.GetProxyJpegFileName(oldFilePath);
                                var oldProxyJpegImageFilePath = Path.Combine(Path.GetDirectoryName(oldFilePath), jpegFileName);
                                if (File.Exists(oldProxyJpegImageFilePath))
                                {
                                    var newProxyJpegImageFilePath = imageFileUtilities.GetProxyJpegFilePath(newFilePath);
                                    File.Move(oldProxyJpegImageFilePath, newProxyJpegImageFilePath);
                                }
                            }
                        }

                        SaveChangesWithBusyRetry(dcs);
                        return new ImageFileOperationResult
                        {
                            NordetiaImage = nordetiaImage,
                            ImageFile = imageFile,
                            OperationType = ImageFileOperationType.Moved
                        };
                    }
                }
            }, Strings.Task_Category_Scan_For_Changes);
        }

        /// <summary>
        /// A rename is handled exactly as a move.
        /// </summary>
        public ImageFileOperationResult FileRenamed(Library library, string oldFilePath, string newFilePath)
        {
            Logger.Debug("FileRenamed()");
            return FileMoved(library, oldFilePath, newFilePath);
        }

        /// <summary>
        /// Only records the folder. It takes no lock, reports no task and changes no image records.
        /// </summary>
        public void FolderCreated(Library library, string folderPath)
        {
            Logger.Debug("FolderCreated('{0}')", folderPath);
            libraryFolderService.AddFolderByPath(library, folderPath);
        }

        /// <summary>
        /// Folder records are updated before, and outside, the locked task. Afterwards every
        /// ImageFile under the old folder, including subfolders, has its relative path rewritten.
        /// </summary>
        public void FolderMoved(Library library, string oldFolderPath, string newFolderPath)
        {
            libraryFolderService.RemoveFolderByPath(library, oldFolderPath);
            libraryFolderService.AddFolderByPath(library, newFolderPath);

            Logger.Debug("FolderMoved('{0}' => '{1})", oldFolderPath, newFolderPath);
            ExecuteInReportableTask(string.Format(Strings.Task_Report_FolderMove, oldFolderPath, newFolderPath), () =>
            {
                lock (locker)
                {
                    using (var dcs = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                    {
                        var oldRelativePath = IOUtilities.MakeRelativePath(oldFolderPath, library.Path);
                        var affectedImageFiles = nordetiaImageService.GetNordetiaImageFilesInFolder(library.Id, oldRelativePath, includeSubFolders: true);
                        if (affectedImageFiles.Any())
                        {
                            Logger.Debug("Folder Move affected at least one file");
                            //Simple replace operation will suffice
                            var newRelativePath = IOUtilities.MakeRelativePath(newFolderPath, library.Path);
                            // Example: old folder "Trips\Summer", new folder "Archive\Summer" and
                            // file "Trips\Summer\a.jpg" give "Archive\Summer\a.jpg". A path that
                            // does not start with the old folder falls back to Replace, which
                            // rewrites every occurrence.
                            foreach (var af in affectedImageFiles)
                            {
                                // The leading old relative folder text in the path is replaced.
                                af.Path = af.Path.StartsWith(oldRelativePath, StringComparison.OrdinalIgnoreCase)
                                    ? newRelativePath + af.Path.Substring(oldRelativePath.Length)
                                    : af.Path.Replace(oldRelativePath, newRelativePath);
                            }

                            // Saves only when at least one file was affected, so an empty folder
                            // causes no save.
                            SaveChangesWithBusyRetry(dcs);
                        }
                    }
                }
            }, Strings.Task_Category_Scan_For_Changes);
        }

        /// <summary>
        /// Updates the folder records and then hands over to FolderMoved, which rewrites the image
        /// file paths.
        /// </summary>
        public void FolderRenamed(Library library, string oldFolderPath, string newFolderPath)
        {
            libraryFolderService.RemoveFolderByPath(library, oldFolderPath);
            libraryFolderService.AddFolderByPath(library, newFolderPath);

            Logger.Debug("FolderRenamed('{0}' => '{1})", oldFolderPath, newFolderPath);
            FolderMoved(library, oldFolderPath, newFolderPath);
        }

        /// <summary>
        /// Removes the folder record at once, then inside a reported, locked task detaches every
        /// ImageFile under the folder and its subfolders.
        /// </summary>
        public void FolderRemoved(Library library, string folderPath)
        {
            libraryFolderService.RemoveFolderByPath(library, folderPath);

            Logger.Debug("FolderRemoved('{0}')", folderPath);
            ExecuteInReportableTask(Strings.Task_Report_FolderDelete, () =>
            {
                // The job queue is resolved before the lock is taken, from the MvvmCross
                // container.
                var jobQueue = MvvmCross.Mvx.IoCProvider.Resolve<IJobQueue>();

                lock (locker)
                {
                    using (var dcs = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                    {
                        var folderRelativePath = IOUtilities.MakeRelativePath(folderPath, library.Path);
                        var affectedImageFiles = nordetiaImageService.GetNordetiaImageFilesInFolder(library.Id, folderRelativePath, includeSubFolders: true);
                        if (affectedImageFiles.Any())
                        {
                            Logger.Debug("Removing files due to folder removal");
                            foreach (var af in affectedImageFiles)
                            {
                                // Each file goes through the same removal as a single deleted
                                // file, and then a cleanup job for its image is queued. The jobs
                                // are queued before SaveChanges runs.
                                FileRemoved(library, af.NordetiaImage, af);
                                //queue clean up file job
                                jobQueue.EnqueueJob(new FileCleanupJob(af.NordetiaImage));
                            }

                            SaveChangesWithBusyRetry(dcs);
                        }
                    }
                }
            }, Strings.Task_Category_Scan_For_Changes);
        }

        #endregion IImageFileManagerService Implementation

        #region Private Methods

        /// <summary>
        /// TaskCompleted runs in finally, so the reported task is closed even when the action
        /// throws. The exception itself still propagates to the caller.
        /// </summary>
        private void ExecuteInReportableTask(string taskMessage, Action action, string taskCategoryText)
        {
            int taskId = taskReportingService.GetTaskId();
            try
            {
                taskReportingService.ReportTextEvent(taskId, taskMessage, taskCategoryText);
                action();
            }
            finally
            {
                taskReportingService.TaskCompleted(taskId);
            }
        }

        /// <summary>
        /// Same as the void overload, but returns the function's result. This is how the file
        /// handlers pass their ImageFileOperationResult through the task wrapper.
        /// </summary>
        private T ExecuteInReportableTask<T>(string taskMessage, Func<T> func, string taskCategoryText)
        {
            int taskId = taskReportingService.GetTaskId();
            try
            {
                taskReportingService.ReportTextEvent(taskId, taskMessage, taskCategoryText);
                return func();
            }
            finally
            {
                taskReportingService.TaskCompleted(taskId);
            }
        }

        /// <summary>
        /// The metadata reader holds state: Initialize must run before ReadImageAttributes, and the
        /// handlers share a single reader instance. An Unsupported file type throws
        /// InvalidOperationException instead of returning attributes.
        /// </summary>
        private ImageAttributes ReadImageAttributes(string filePath)
        {
            var fileType = imageMetadataReader.Initialize(PathAdapter.GetAdjustedPath(filePath));
            if (fileType == ImageFileType.Unsupported) throw new InvalidOperationException($"The file could not be loaded or the file type was not supported: {fileType}");

            return imageMetadataReader.ReadImageAttributes();
        }

        /// <summary>
        /// A zero width or height marks a bad read. Callers then skip the file and return null.
        /// </summary>
        private static bool IsZeroDimensionImage(ImageAttributes imageAttributes)
        {
            return imageAttributes.Width == 0 || imageAttributes.Height == 0;
        }

        #endregion Private Methods

    }
}
