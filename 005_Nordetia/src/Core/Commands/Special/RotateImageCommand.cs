/*
 * Rotates a set of stored images by a quarter turn. Background jobs are stopped once, then each id
 * is handled in turn: the image is loaded, a new EXIF orientation is computed from the current one
 * and the chosen direction, saved to the database, written into each of the image's files, and
 * then its face thumbnails are regenerated. Jobs are restarted in a finally block, so they resume
 * even when an image fails. A failure on one image is logged and rethrown, which ends the loop,
 * while a thumbnail failure is only logged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using Nordetia.Core.Imaging.Metadata;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Models;
using Orientations = Nordetia.Core.Imaging.Metadata.MetadataEnums.Orientations;

namespace Nordetia.Core.Commands.Special
{
	public class RotateImageCommand : UndoableCommand
	{
		private readonly long[] _nordetiaImageIds;
		private readonly IBackgroundJobManagerService _backgroundJobsService;
		private readonly INordetiaImageService _imageService;
		private readonly IImageMetadataWriter _imageMetadataWriter;
		private readonly ICommandManagerService _commandManagerService;
		private readonly IThumbnailService _thumbnailService;
		/// <summary>
		/// Read when each orientation is computed and written into the metadata, so changing this
		/// field before Execute finishes changes the result.
		/// </summary>
		public RotationDirection rotationDirection;

		public RotateImageCommand(long[] nordetiaImageIds,
			RotationDirection rotationDirection)
		{
			this.rotationDirection = rotationDirection;
			_nordetiaImageIds = nordetiaImageIds;
			_imageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
			_backgroundJobsService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();
			_imageMetadataWriter = Mvx.IoCProvider.Resolve<IImageMetadataWriter>();
			_commandManagerService = Mvx.IoCProvider.Resolve<ICommandManagerService>();
			_thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();
		}

		public override Task<bool> CanUndo()
		{
			return Task.FromResult(false);
		}

		public override async Task Execute()
		{
			_logger.Trace("Execute()");
			// A null or empty list returns before jobs are stopped, so there is nothing to
			// restart.
			if (_nordetiaImageIds == null || _nordetiaImageIds.Length == 0)
			{
				_logger.Info("Aborting rotate command, imageIds was empty");
				return;
			}

			// Stop is awaited before the try, so if stopping throws, the finally that restarts
			// jobs is never reached.
			await Task.Run(Stop);

			try
			{
				foreach (long imageId in _nordetiaImageIds)
				{
					// Captures the current loop id and reloads the image in its own call after the
					// scope below is disposed; its exceptions are swallowed, so the remaining
					// images are still processed.
					async Task RegenFaceThumbs()
					{
						try
						{
							NordetiaImage image = await _imageService.GetNordetiaImageDeepLoad(imageId);
							long[] imageIds = image.Faces.Select(f => f.Id).ToArray();
							await _thumbnailService.RegenerateFaceThumbnails(imageIds);
						}
						catch (Exception exception)
						{
							_logger.Error(exception, "During rotate operation # RegenFaceThumbs failed. (possibly \"non fatal\")");
						}
					}

					try
					{
						using (IDbContextScope scope = DbContextScopeFactory.Create())
						{
							NordetiaImage nordetiaImage = await _imageService.GetNordetiaImageDeepLoad(imageId);

							int previousOrientationNumber = nordetiaImage.ExifOrientation;
							// Any int converts to the enum, and a value matching none of the
							// switch cases comes back from DetermineNewOrientation as Unknown.
							Orientations previousOrientation = (Orientations)previousOrientationNumber;
							Orientations newOrientation = DetermineNewOrientation(previousOrientation);

							nordetiaImage.ExifOrientation = (int)newOrientation;
							_imageService.Update(nordetiaImage);
							// The database is saved before any file is written, so it already
							// holds the new value if a file write later throws.
							await scope.SaveChangesAsync();

							// The writer is shared: orientation and direction are set once and
							// then committed to every file path in turn.
							_imageMetadataWriter.UpdateOrientation(newOrientation);
							_imageMetadataWriter.UpdateRotationDirection(rotationDirection);
							foreach (ImageFile imageFile in nordetiaImage.ImageFiles)
							{
								string imagePath = imageFile.GetAbsoluteFilePath();
								// A failed commit is only logged; it neither throws nor stops the
								// remaining files.
								bool commitSuccess = _imageMetadataWriter.CommitExif(imagePath, out bool _);
								if (commitSuccess)
								{
									_logger.Debug($"Orientation {previousOrientationNumber} => {newOrientation} for \"{imagePath}\"");
								}
								else
								{
									_logger.Debug($"Orientation {previousOrientationNumber} => {newOrientation} for \"{imagePath}\"");
								}
							}
						}

						await Task.Run(RegenFaceThumbs);
					}
					catch (Exception exception)
					{
						_logger.Error(exception, "Rotate operation failed for image {0}", imageId);
						// Rethrowing skips all later ids; the finally still restarts jobs.
						throw;
					}
				}
			}
			finally
			{
				_backgroundJobsService.Start();
			}
		}

		private async Task Stop()
		{
			await _backgroundJobsService.Stop();
		}

		/// <summary>
		/// Unknown is treated as TopLeft. With CW90, TopLeft goes to LeftBottom, then BottomLeft,
		/// then RightTop, then back to TopLeft; the mirrored cycle runs TopRight, RightBottom,
		/// BottomRight, LeftTop. Any direction other than CW90 walks these cycles backwards.
		/// </summary>
		private Orientations DetermineNewOrientation(Orientations orientation)
		{
			Orientations newOrientation = Orientations.Unknown;
			switch (orientation)
			{
				case Orientations.Unknown:
				case Orientations.TopLeft:
					newOrientation = rotationDirection == RotationDirection.CW90 ? Orientations.LeftBottom : Orientations.RightTop;
					break;
				case Orientations.LeftBottom:
					newOrientation = rotationDirection == RotationDirection.CW90 ? Orientations.BottomLeft : Orientations.TopLeft;
					break;
				case Orientations.BottomLeft:
					newOrientation = rotationDirection == RotationDirection.CW90 ? Orientations.RightTop : Orientations.LeftBottom;
					break;
				case Orientations.RightTop:
					newOrientation = rotationDirection == RotationDirection.CW90 ? Orientations.TopLeft : Orientations.BottomLeft;
					break;
				case Orientations.TopRight:
					newOrientation = rotationDirection == RotationDirection.CW90 ? Orientations.RightBottom : Orientations.LeftTop;
					break;
				case Orientations.RightBottom:
					newOrientation = rotationDirection == RotationDirection.CW90 ? Orientations.BottomRight : Orientations.TopRight;
					break;
				case Orientations.BottomRight:
					newOrientation = rotationDirection == RotationDirection.CW90 ? Orientations.LeftTop : Orientations.RightBottom;
					break;
				case Orientations.LeftTop:
					newOrientation = rotationDirection == RotationDirection.CW90 ? Orientations.TopRight : Orientations.BottomRight;
					break;
			}
			_logger.Trace("RotateImage:: {0} => {1}", orientation, newOrientation);
			return newOrientation;
		}

		public override Task Redo()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo and Redo do nothing, matching CanUndo returning false.
		/// </summary>
		public override Task Undo()
		{
			return Task.CompletedTask;
		}

		#region Static

		private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

		#endregion Static
	}
}
