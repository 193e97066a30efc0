/*
 * Replaces the address fields and GPS coordinates of each listed image with one location, and can
 * write the earlier values back. Execute and Undo each load images through the image service
 * inside one database scope, save once after the loop, queue each changed image's GeoCoords
 * metadata on the change tracker, and then publish those changes. Redo empties the stored
 * snapshots and runs Execute again, so the snapshots always come from the state the images had
 * just before the latest run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;
using Nordetia.Repository.Enums;

namespace Nordetia.Core.Commands.Common
{
    /// <summary>
    /// Sets one location on a set of images inside a single database scope. Undo later reads
    /// PreviousLocations, which has an entry for each image found when Execute ran.
    /// </summary>
    public class AssociateLocationToImageCommand : BaseUndoableImagingCommand
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private INordetiaImageService nordetiaImageService;
        /// <summary>
        /// Copied from the caller's list in the constructor, so later changes to that list do not
        /// change which images the command touches.
        /// </summary>
        private List<long> imageIds = [];
        /// <summary>
        /// Built once in the constructor and written unchanged to every image. All six values
        /// overwrite what the image had, including null coordinates and blank address parts.
        /// </summary>
        private LocationDetails location;
        /// <summary>
        /// Keyed by image id and filled with Dictionary.Add, which throws on a key already present;
        /// Redo empties it before re-running Execute for that reason.
        /// </summary>
        private Dictionary<long, LocationDetails> PreviousLocations = [];

        public AssociateLocationToImageCommand(List<long> imageIds, double? latitude,
            double? longitude, string country, string region, string city, string addressLine
        ) : base()
        {
            nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            this.imageIds.AddRange(imageIds);
            location = new LocationDetails(country, region, city, addressLine, latitude, longitude);
        }

        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            logger.Debug("Execute() Begin");

            // The IsDebugEnabled check avoids building the joined id string when debug logging is
            // off.
            if(logger.IsDebugEnabled) {
                logger.Debug("AssociateLocationToImageCommand: nordetiaImageId => {0}, country => {1}, region => {2}, city => {3}, addressLine => {4}",
                    string.Join(",", imageIds.ToArray()), location.Country, location.Region, location.City, location.AddressLine
                );
            }

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // All finds and updates for the batch share this scope and are committed together by
            // the one SaveChangesAsync after the loop.
            using (var dbContext = DbContextScopeFactory.Create())
            {
                foreach (long imageId in imageIds)
                {
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageId);

                    // Ids with no matching image are skipped and get no snapshot, so Undo never
                    // visits them.
                    if (image != null)
                    {
                        // A single coordinate or any non-blank address field is enough to count as
                        // an existing location. An image with none of these gets an empty entry so
                        // Undo clears it.
                        if (image.GpsLatLocation != null || image.GpsLonLocation != null || !string.IsNullOrWhiteSpace(image.AddressCountry) ||
                            !string.IsNullOrWhiteSpace(image.AddressRegion) || !string.IsNullOrWhiteSpace(image.AddressCity) || !string.IsNullOrWhiteSpace(image.AddressLine))
                        {
                            LocationDetails previousLocation = new LocationDetails(image);
                            PreviousLocations.Add(imageId, previousLocation);
                        }
                        else
                        {
                            PreviousLocations.Add(imageId, new LocationDetails(image));
                        }

                        image.AddressCountry = location.Country;
                        image.AddressRegion = location.Region;
                        image.AddressCity = location.City;
                        image.AddressLine = location.AddressLine;
                        image.GpsLatLocation = location.Latitude;
                        image.GpsLonLocation = location.Longitude;

                        // The image is queued on the change tracker here, but the queue is
                        // published only after the database save.
                        await nordetiaImageService.UpdateAsync(image, false);
                        // Location (coordinates and address) is written back with the GeoCoords section.
                        entityChangeTracker.AddImageWithDirtyMetadata(imageId, MetadataSections.GeoCoords);
                    }
                }

                await dbContext.SaveChangesAsync();
            }

            // Reporting and publishing sit after the using block, so an exception from
            // SaveChangesAsync leaves the method before anything is published. Every requested id
            // is reported, including ids that were not found.
            SetAffectedImages(imageIds.ToArray());
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            // Drops the snapshots from the previous run so Execute takes fresh ones from the
            // images' current values without meeting existing keys.
            PreviousLocations.Clear();
            return Execute();
        }

        public override async Task Undo()
        {
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContext = DbContextScopeFactory.Create())
            {
                foreach (KeyValuePair<long, LocationDetails> imageLocation in PreviousLocations)
                {
                    long imageId = imageLocation.Key;
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageId);
                    LocationDetails previousLocation = imageLocation.Value;

                    // A snapshot whose Present flag is false means the image had no location, so
                    // all address and coordinate fields are set back to null instead of being
                    // copied from it.
                    if (previousLocation.Present)
                    {
                        image.AddressCountry = previousLocation.Country;
                        image.AddressRegion = previousLocation.Region;
                        image.AddressCity = previousLocation.City;
                        image.AddressLine = previousLocation.AddressLine;
                        image.GpsLonLocation = previousLocation.Longitude;
                        image.GpsLatLocation = previousLocation.Latitude;
                    }
                    else
                    {
                        image.AddressCountry = null;
                        image.AddressRegion = null;
                        image.AddressCity = null;
                        image.AddressLine = null;
                        image.GpsLonLocation = null;
                        image.GpsLatLocation = null;
                    }

                    await nordetiaImageService.UpdateAsync(image, false);
                    entityChangeTracker.AddImageWithDirtyMetadata(imageId, MetadataSections.GeoCoords);
                }

                await dbContext.SaveChangesAsync();
            }    

            // Affected images come from imageIds, not from the snapshot keys, so ids that Execute
            // skipped are still reported.
            SetAffectedImages(imageIds.ToArray());
            await entityChangeTracker.PublishChangesToDataProvider();
        }
    }
}
