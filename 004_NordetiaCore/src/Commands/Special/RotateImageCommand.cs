/*
 * Rotates one or more images by a quarter turn in the given direction. It changes each image's
 * stored EXIF orientation, writes that orientation into each of the image's files and rebuilds the
 * image's face thumbnails. Execute hands the work to a thread-pool task, which handles images one
 * at a time, each in its own database scope. The IsTransient helpers tell locked files apart from
 * other failures by looking at failure categories, messages, HResult codes and inner exceptions; a
 * lock only marks the image for a later metadata write. GetAdjustedOrientation maps the current
 * orientation to the next one for the chosen direction.
 */
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Jobs;
using Zejji.Entity;
using MvvmCross;
using Nordetia.Repository.Enums;

namespace Nordetia.Core.Commands.Special
{
    public partial class RotateImageCommand : UndoableCommand
    {
        #region Attributes

        private static NLog.ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Public and mutable: GetAdjustedOrientation and the metadata writer read it while each
        /// image is processed, not when the command is built.
        /// </summary>
        public RotationDirection rotationDirection;
        private long[] nordetiaImageIds;
        private INordetiaImageService nordetiaImageService
            = Mvx.IoCProvider.Resolve<INordetiaImageService>();
        /// <summary>
        /// One shared writer: orientation and direction are set on it per image, and CommitExif
        /// then applies them to each file.
        /// </summary>
        private IImageMetadataWriter imageMetadataWriter
            = Mvx.IoCProvider.Resolve<IImageMetadataWriter>();
        private IThumbnailService thumbnailService
            = Mvx.IoCProvider.Resolve<IThumbnailService>();
        private IImageFileUtilities imageFileUtilities
            = Mvx.IoCProvider.Resolve<IImageFileUtilities>();
        #endregion Attributes


        public RotateImageCommand(long[] nordetiaImageIds, RotationDirection rotationDirection)
        {
            this.rotationDirection = rotationDirection;
            this.nordetiaImageIds = nordetiaImageIds;
        }

        #region Overrides of UndoableCommand

        /// <summary>
        /// Rotation is not undoable here, so Undo and Redo do nothing.
        /// </summary>
        public override Task<bool> CanUndo() => Task.FromResult(false);

        public override Task Execute()
        {
            logger.Trace($"Execute() Begin");

            // Null or empty ids finish at once without starting a background task.
            if (nordetiaImageIds == null || nordetiaImageIds.Length == 0)
            {
                logger.Info($"No image Ids to rotate..");

                return Task.CompletedTask;
            }

            // The returned task completes when all images are done, or faults with the first
            // non-lock error that RotateImagesCore rethrows.
            return Task.Run(RotateImagesCore);
        }

        /// <summary>
        /// Rotates each image one step. The new orientation is saved to the database first and
        /// then written to each of the image's files. A write that fails because a file is locked
        /// leaves the image marked for a later metadata write (MarkOrientationDirtyForRetry)
        /// instead of failing the command; any other error is logged, stops the loop and is
        /// rethrown. Face thumbnails are regenerated after each image, and their failures are only
        /// logged.
        /// </summary>
        private async Task RotateImagesCore()
        {
            foreach (var imageId in nordetiaImageIds)
            {
                // Set inside the scope and used after it; every path that leaves the try without
                // setting it skips the thumbnail step through continue or throw.
                long[] faceIds;
                try
                {
                    using (var scope = DbContextScopeFactory.Create())
                    {
                        var nordetiaImage = await nordetiaImageService.GetNordetiaImageDeepLoad(imageId);
                        // A missing image is skipped, thumbnail step included.
                        if (nordetiaImage == null)
                        {
                            logger.Info("Image {0} no longer exists, not rotated", imageId);
                            continue;
                        }

                        // The new orientation is saved before any file is touched, so a later file
                        // error leaves the database already rotated.
                        var previousOrientation = (MetadataEnums.Orientations)nordetiaImage.ExifOrientation;
                        var newOrientation = GetAdjustedOrientation(previousOrientation);
                        nordetiaImage.ExifOrientation = (int)newOrientation;
                        await nordetiaImageService.UpdateAsync(nordetiaImage, false);
                        await scope.SaveChangesAsync();

                        // Face ids are captured while the image is loaded, so thumbnails can be
                        // regenerated after the scope is disposed.
                        faceIds = nordetiaImage.Faces.Select(f => f.Id).ToArray();

                        // Both values must be set before CommitExif, which applies them to each
                        // path in turn.
                        imageMetadataWriter.UpdateOrientation(newOrientation);
                        imageMetadataWriter.UpdateRotationDirection(rotationDirection);
                        foreach (var imageFile in nordetiaImage.ImageFiles)
                        {
                            var imagePath = imageFile.GetAbsoluteFilePath();
                            // The out value is discarded; a false result is classified through the
                            // writer's failure info instead.
                            if (imageMetadataWriter.CommitExif(imagePath, out _))
                            {
                                logger.Debug("Orientation {0} => {1} for \"{2}\"", previousOrientation, newOrientation, imagePath);
                            }
                            else if (IsTransientFailure(imageMetadataWriter as IImageMetadataWriteFailureInfoProvider))
                            {
                                // Each locked file calls this again, so an image with several
                                // locked files gets several markers, and each one raises
                                // MetadataVersion by one.
                                await MarkOrientationDirtyForRetry(imageId);
                            }
                            else
                            {
                                // Other write failures are only logged: the loop moves on to the
                                // next file and the database keeps the new orientation.
                                logger.Warn("Orientation could not be written to \"{0}\"", imagePath);
                            }
                        }
                    }
                }
                catch (Exception ex) when (IsTransientFileLock(ex))
                {
                    // A lock raised as an exception also skips this image's thumbnail step;
                    // processing then goes on with the next image.
                    logger.Warn(ex, "Image {0} is locked; its orientation will be written later", imageId);
                    await MarkOrientationDirtyForRetry(imageId);
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other error stops the whole run, but earlier images stay rotated because
                    // each was saved in its own scope.
                    logger.Error(ex, "Rotate operation failed for image {0}", imageId);
                    throw;
                }

                try
                {
                    // Runs outside the database scope; a failure here is logged and does not stop
                    // the later images.
                    await thumbnailService.RegenerateFaceThumbnails(faceIds);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Regenerating face thumbnails after rotating image {0} failed", imageId);
                }
            }
        }

        /// <summary>
        /// Uses its own scope, created with ForceCreateNew, so this retry marker is saved even when
        /// the caller's scope fails. It raises MetadataVersion, flags the Orientation metadata
        /// section as dirty, and clears any earlier write-failure state so a later write can try
        /// again. Its own errors are logged and swallowed.
        /// </summary>
        private async Task MarkOrientationDirtyForRetry(long nordetiaImageId)
        {
            try
            {
                using (var scope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                {
                    // An image deleted in the meantime is silently ignored.
                    var nordetiaImage = await nordetiaImageService.FindAsync(nordetiaImageId);
                    if (nordetiaImage == null)
                    {
                        return;
                    }

                    nordetiaImage.MetadataVersion++;
                    nordetiaImage.DirtyMetadataSections |= MetadataSections.Orientation;
                    nordetiaImage.MetadataWriteFailed = false;
                    nordetiaImage.MetadataWriteFailureCategory = null;
                    nordetiaImage.MetadataWriteFailureMessage = null;
                    nordetiaImage.MetadataWriteFailedOn = null;
                    nordetiaImage.MetadataWriteFailedSections = MetadataSections.None;
                    nordetiaImage.MetadataWriteFailureSourceLastWriteTimeUtc = null;
                    await nordetiaImageService.UpdateAsync(nordetiaImage, false);
                    await scope.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Unable to mark image {0} dirty after rotate lock contention", new object[] { nordetiaImageId });
            }
        }

        /// <summary>
        /// Classifies a failed CommitExif. The provider is null when the writer doesn't implement
        /// IImageMetadataWriteFailureInfoProvider, and that counts as not transient. A "FileLocked"
        /// category in any letter case wins; otherwise the failure message is tested the same way
        /// as an exception message.
        /// </summary>
        private static bool IsTransientFailure(IImageMetadataWriteFailureInfoProvider failureInfo)
        {
            if (failureInfo == null)
            {
                return false;
            }

            if (string.Equals(failureInfo.LastWriteFailureCategory, "FileLocked", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsTransientFileLockMessage(failureInfo.LastWriteFailureMessage);
        }

        /// <summary>
        /// The message test applies to any exception type. An IOException or
        /// UnauthorizedAccessException also counts as a lock when its HResult is one of two
        /// specific codes. If nothing matches, the inner exception is checked the same way, so a
        /// lock wrapped in another exception is still found; null ends the recursion with false.
        /// </summary>
        private static bool IsTransientFileLock(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            if (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                if (IsTransientFileLockMessage(ex.Message))
                {
                    return true;
                }

                if (ex.HResult == -2147024864 || ex.HResult == -2147024863)
                {
                    return true;
                }
            }

            return IsTransientFileLockMessage(ex.Message) || (ex.InnerException != null && IsTransientFileLock(ex.InnerException));
        }

        /// <summary>
        /// Case-insensitive substring test: "The file is locked" matches because it holds both
        /// "locked" and "file", while "Record locked" does not. Null or whitespace is never a lock.
        /// </summary>
        private static bool IsTransientFileLockMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return message.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("sharing violation", StringComparison.OrdinalIgnoreCase) >= 0
                || (message.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0 && message.IndexOf("file", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Maps an orientation to its neighbour a quarter turn away. CW90 steps TopLeft →
        /// LeftBottom → BottomLeft → RightTop → TopLeft, and any other direction walks that cycle
        /// backwards. The mirrored orientations form their own cycle: TopRight → RightBottom →
        /// BottomRight → LeftTop → TopRight. Unknown is treated as TopLeft, and a value with no
        /// case returns Unknown.
        /// </summary>
        private MetadataEnums.Orientations GetAdjustedOrientation(MetadataEnums.Orientations currentOrientation)
        {
            MetadataEnums.Orientations adjustedOrientation = MetadataEnums.Orientations.Unknown;

            switch (currentOrientation)
            {
                case MetadataEnums.Orientations.Unknown:
                case MetadataEnums.Orientations.TopLeft:
                    if (rotationDirection == RotationDirection.CW90)
                        adjustedOrientation = MetadataEnums.Orientations.LeftBottom;
                    else
                        adjustedOrientation = MetadataEnums.Orientations.RightTop;
                    break;
                case MetadataEnums.Orientations.LeftBottom:
                    if (rotationDirection == RotationDirection.CW90)
                        adjustedOrientation = MetadataEnums.Orientations.BottomLeft;
                    else
                        adjustedOrientation = MetadataEnums.Orientations.TopLeft;
                    break;
                case MetadataEnums.Orientations.BottomLeft:
                    if (rotationDirection == RotationDirection.CW90)
                        adjustedOrientation = MetadataEnums.Orientations.RightTop;
                    else
                        adjustedOrientation = MetadataEnums.Orientations.LeftBottom;
                    break;
                case MetadataEnums.Orientations.RightTop:
                    if (rotationDirection == RotationDirection.CW90)
                        adjustedOrientation = MetadataEnums.Orientations.TopLeft;
                    else
                        adjustedOrientation = MetadataEnums.Orientations.BottomLeft;
                    break;
                case MetadataEnums.Orientations.TopRight:
                    if (rotationDirection == RotationDirection.CW90)
                        adjustedOrientation = MetadataEnums.Orientations.RightBottom;
                    else
                        adjustedOrientation = MetadataEnums.Orientations.LeftTop;
                    break;
                case MetadataEnums.Orientations.RightBottom:
                    if (rotationDirection == RotationDirection.CW90)
                        adjustedOrientation = MetadataEnums.Orientations.BottomRight;
                    else
                        adjustedOrientation = MetadataEnums.Orientations.TopRight;
                    break;
                case MetadataEnums.Orientations.BottomRight:
                    if (rotationDirection == RotationDirection.CW90)
                        adjustedOrientation = MetadataEnums.Orientations.LeftTop;
                    else
                        adjustedOrientation = MetadataEnums.Orientations.RightBottom;
                    break;
                case MetadataEnums.Orientations.LeftTop:
                    if (rotationDirection == RotationDirection.CW90)
                        adjustedOrientation = MetadataEnums.Orientations.TopRight;
                    else
                        adjustedOrientation = MetadataEnums.Orientations.BottomRight;
                    break;
            }

            logger.Trace("Current Orientation: {0}; Adjusted Orientation: {1}", currentOrientation, adjustedOrientation);

            return adjustedOrientation;
        }

        public override Task Redo()
        {
            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            return Task.CompletedTask;
        }

        #endregion Overrides of UndoableCommand
    }
}
