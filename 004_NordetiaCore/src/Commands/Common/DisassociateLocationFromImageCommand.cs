using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Zejji.Entity;
using Nordetia.Core.Services.FileProcessing;

namespace Nordetia.Core.Commands.Common
{
	/// <summary>
	/// Clears every address and GPS field of the given images; CanUndo reports false, though a
	/// snapshot is still kept per image.
	/// </summary>
	public class DisassociateLocationFromImageCommand : UndoableCommand
	{
		private static ILogger logger = LogManager.GetCurrentClassLogger();
		private INordetiaImageService nordetiaImageService;
		private List<long> imageIds = new List<long>();
		private Dictionary<long, LocationDetails> previousLocations = new Dictionary<long, LocationDetails>();

		/// <summary>
		/// Disassociate a location from an image. The location is not deleted.
		/// </summary>
		/// <param name="imageIds"></param>
		public DisassociateLocationFromImageCommand(List<long> imageIds)
		{
			this.nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
			this.imageIds.AddRange(imageIds);
		}
		public override Task<bool> CanUndo()
		{
			return Task.FromResult(false);
		}

		/// <summary>
		/// Involk the Command
		/// </summary>
		public override async Task Execute()
		{
			logger.Debug("Execute() Begin");
			if (logger.IsDebugEnabled) logger.Debug("DisassociateLocationFromImageCommand: ImageIds => {0}", string.Join(", ", imageIds.ToArray()));
			IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			using (IDbContextScope dbContext = DbContextScopeFactory.Create())
			{
				// Disassociate the locations from the images
				foreach (long imageId in imageIds)
				{
					// Images that do not exist are not checked for null here.
					var nordetiaImage = await nordetiaImageService.FindAsync(imageId);

					// If the image does not have a location yet, skip it
					if (nordetiaImage.GpsLatLocation == null && nordetiaImage.GpsLonLocation == null && string.IsNullOrEmpty(nordetiaImage.ToFormattedLocation()))
					{
						logger.Warn($"Attempting to remove a location from a imageId {imageId} when none exists");
						continue;
					}

					// Create a snapshot of the previous location
					var previousLocation = new LocationDetails(nordetiaImage);
					this.previousLocations[imageId] = previousLocation;

					// Remove the location of the image
					nordetiaImage.AddressCountry = null;
					nordetiaImage.AddressRegion = null;
					nordetiaImage.AddressCity = null;
					nordetiaImage.AddressLine = null;
					nordetiaImage.GpsLatLocation = null;
					nordetiaImage.GpsLonLocation = null;
					await nordetiaImageService.UpdateAsync(nordetiaImage, immediateCommit: false);

					entityChangeTracker.AddImageWithDirtyMetadata(imageId, Repository.Enums.MetadataSections.GeoCoords);
				}

				// Propagate DB context changes
				await dbContext.SaveChangesAsync();
			}

			// Propagate EntityChangeTracker changes
			await entityChangeTracker.PublishChangesToDataProvider();
		}

		/// <summary>
		/// Images already cleared are skipped by the location check, so a repeated run changes
		/// nothing for them.
		/// </summary>
		public override Task Redo()
		{
			return Execute();
		}

		public override async Task Undo()
		{
			IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			using (IDbContextScope dbContext = DbContextScopeFactory.Create())
			{
				// Restore the locations of the images
				foreach (KeyValuePair<long, LocationDetails> previousLocation in this.previousLocations)
				{
					var location = previousLocation.Value;
					// Snapshots whose Present flag is false are not written back.
					if (location.Present)
					{
						long imageId = previousLocation.Key;
						var nordetiaImage = await nordetiaImageService.FindAsync(imageId);

						// Set the original location of the image
						nordetiaImage.AddressCountry = location.Country;
						nordetiaImage.AddressRegion = location.Region;
						nordetiaImage.AddressCity = location.City;
						nordetiaImage.AddressLine = location.AddressLine;
						nordetiaImage.GpsLonLocation = location.Longitude;
						nordetiaImage.GpsLatLocation = location.Latitude;
						await nordetiaImageService.UpdateAsync(nordetiaImage, immediateCommit: false);

						entityChangeTracker.AddImageWithDirtyMetadata(imageId, Repository.Enums.MetadataSections.GeoCoords);
					}
				}

				// Propagate DB context changes
				await dbContext.SaveChangesAsync();
			}

			// Propagate EntityChangeTracker changes
			await entityChangeTracker.PublishChangesToDataProvider();
		}
	}
}
