using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
	/// <summary>
	/// Command used to change the Image Date in a group of images and their special versions
	/// </summary>
	public class ChangeImageDateCommand : BaseUndoableImagingCommand
	{
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The new image date
		/// </summary>
		private readonly DateTime? _imageDate;

		/// <summary>
		/// Stores the old image date, actually a dictionary with keys being the database image IDs and values being the actual old image date
		/// </summary>
		private Dictionary<long, DateTime?> _oldDates;

		/// <summary>
		/// Ids the images being affected by the command, for which we store an undo for
		/// </summary>
		private readonly List<long> _imageIds;

		/// <summary>
		/// Image service for Entity Framework updates
		/// </summary>
		private readonly INordetiaImageService _imageService;

		private bool _singleImage;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="imageDate">
		/// The new image date.
		/// </param>
		/// <param name="imageIds">
		/// The image Ids.
		/// </param>
		public ChangeImageDateCommand(DateTime? imageDate, List<long> imageIds)
		{
			this._oldDates = new Dictionary<long, DateTime?>();
			this._imageIds = new List<long>();
			this._imageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();

			this._imageDate = imageDate;
			// Distinct keeps each ID once, so within one run _oldDates.Add never meets the same
			// key twice.
			this._imageIds.AddRange(imageIds.Distinct());
			// This is counted on the list as passed in, before duplicates are removed, so an input
			// like [5, 5] gives false.
			this._singleImage = imageIds.Count == 1;
		}

		public override Task<bool> CanUndo()
		{
			return Task.FromResult(false);
		}

		/// <summary>
		/// Executes the command by changing the image date for multiple images
		/// </summary>
		/// <returns>Task for async/await purpose</returns>
		public override async Task Execute()
		{
			Logger.Debug("ChangeImageDateCommand: Execute started.");
			this._oldDates.Clear();

			var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

			using (var dbContextScope = this.DbContextScopeFactory.Create())
			{
				foreach (var imageId in this._imageIds)
				{
					var image = await this._imageService.FindAsync(imageId).ConfigureAwait(false);
					if (image != null)
					{
						// The previous date must be captured before SetImageDate overwrites it.
						// IDs that are not found get no entry, so Undo only restores images that
						// existed.
						this._oldDates.Add(imageId, image.ImageDate);
						image.SetImageDate(this._imageDate, this._singleImage);
						await this._imageService.UpdateAsync(image).ConfigureAwait(false);
						// This flags the image so its date-taken metadata is rewritten from the
						// new database value.
						entityChangeTracker.AddImageWithDirtyMetadata(imageId, MetadataSections.DateTimeTaken);
					}
				}

				// All date changes are saved together in this one scope.
				await dbContextScope.SaveChangesAsync().ConfigureAwait(false);
			}

			// This runs after the scope is disposed and reports every requested ID, including any
			// that were not found.
			this.SetAffectedImages(this._imageIds.ToArray());

			// Changes are published only after saving, so listeners read the committed dates.
			await entityChangeTracker.PublishChangesToDataProvider().ConfigureAwait(false);
		}

		/// <summary>
		/// Redoes the command by re-executing it
		/// </summary>
		/// <returns>Task for the async/await purpose</returns>
		public override Task Redo()
		{
			return this.Execute();
		}

		/// <summary>
		/// Undoes the command by changing back each image date to its original value
		/// </summary>
		/// <returns>Task for async/await purpose</returns>
		public override async Task Undo()
		{
			Logger.Debug("ChangeImageDateCommand: Undo started");

			var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

			// Restore the original image date in each image
			using (var dbContextScope = this.DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
			{
				// This only visits images recorded by Execute, in dictionary order.
				foreach (var oldDatePair in this._oldDates)
				{
					var image = await this._imageService.FindAsync(oldDatePair.Key).ConfigureAwait(false);
					// This always passes true, whereas Execute passes true only when exactly one
					// ID was given.
					image.SetImageDate(oldDatePair.Value, true);
					await this._imageService.UpdateAsync(image).ConfigureAwait(false);
					entityChangeTracker.AddImageWithDirtyMetadata(oldDatePair.Key, MetadataSections.DateTimeTaken);
				}

				await dbContextScope.SaveChangesAsync().ConfigureAwait(false);
			}

			this.SetAffectedImages(this._imageIds.ToArray());
			await entityChangeTracker.PublishChangesToDataProvider().ConfigureAwait(false);
		}
	}
}
