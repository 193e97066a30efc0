/*
 * Writes one caller-supplied address and GPS position onto a list of images and can put back each
 * image's earlier position. Execute loads each image, stores a snapshot of its current position in
 * ExifLocations, overwrites the address and coordinate fields, and flags the image's geo metadata
 * as dirty with the change tracker. All of these updates are committed together by one save, and
 * only then are the changes published. Undo replays the stored snapshots with the same
 * save-then-publish order, and Redo simply runs Execute again.
 */
using EntityFrameworkCore.DbContextScope;
using Geocoding;
using MvvmCross;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;

namespace Nordetia.Core.Commands.Common
{
    public class AssociateLocationToImageCommand : BaseUndoableImagingCommand
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved once in the constructor and shared by Execute and Undo.
        /// </summary>
        private INordetiaImageService ImageService;
        /// <summary>
        /// Filled by copying the caller's list, so later edits to that list don't change which
        /// images this command touches; duplicates and order are kept.
        /// </summary>
        List<long> ImageIds = new List<long>();
        /// <summary>
        /// Built once, so every Redo reapplies exactly these values.
        /// </summary>
        GeoLocation location;                       // passed location
        /// <summary>
        /// Keyed by image id, holding the position an image had before Execute, located or not.
        /// </summary>
        Dictionary<long, GeoLocation> ExifLocations = new Dictionary<long, GeoLocation>();

        public AssociateLocationToImageCommand(
            List<long> imageIds,
            double latitude,
            double longitude,
            string country, 
            string region,
            string city,
            string addressLine)
        {
            // Resolving here means the IoC container must already be set up when the command is
            // constructed.
            ImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            ImageIds.AddRange(imageIds);

            location = new GeoLocation(
                country,
                region,
                city,
                addressLine,
                latitude,
                longitude);        
        }

        public override Task<bool> CanUndo()
        {
            // Reports undo as unavailable whatever ExifLocations holds.
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            logger.Debug("AssociateLocationToImageCommand.Execute()");
            // The IsDebugEnabled guard skips the string.Join and the getter calls when debug
            // logging is off.
            if (logger.IsDebugEnabled) logger.Debug("AssociateLocationToImageCommand.Execute, ImageIds: {0}, " +
                "country: {1}, " +
                "region: {2}, " +
                "city: {3}, " +
                "address: {4}, ",
                string.Join(",", this.ImageIds.ToArray()),
                location.GetStreet(), 
                location.GetCity(),
                location.GetRegion(),
                location.AddressLine);

            var trackerService = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // Updates inside this block are committed only by the single SaveChangesAsync at its
            // end.
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var imageId in ImageIds)
                {
                    // An id with no image found is skipped and gets no snapshot, so Undo leaves it
                    // alone.
                    var image = await ImageService.FindAsync(imageId);

                    if (image != null)
                    {
                        // Save exif for undo; an image without a position gets an entry too, so
                        // Undo clears the new one.
                        var undo = new GeoLocation(image);
                        // Indexer assignment instead of Add, so a second Execute through Redo
                        // replaces the earlier snapshot rather than throwing on an existing key.
                        ExifLocations[imageId] = undo;

                        // Set new location
                        image.AddressCountry = location.GetStreet();
                        image.AddressRegion = location.GetCity();
                        image.AddressCity = location.GetRegion();
                        image.AddressLine = location.AddressLine;
                        image.GpsLatLocation = location.Latitude;
                        image.GpsLonLocation = location.Longitude;

                        await ImageService.UpdateAsync(image, false);

                        // Marks only the geo-coordinate section for write-back; the publish after
                        // the save sends it on.
                        trackerService.AddImageWithDirtyMetadata(imageId, MetadataSections.GeoCoords);
                    }
                }

                // Save the changes to the database
                await dbContextScope.SaveChangesAsync();
            }

            // Every requested id is reported as affected, including ids whose image was not found.
            SetAffectedImages(ImageIds.ToArray());
            // Runs after the scope is disposed, so the database commit has already happened.
            await trackerService.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            // Running Execute again takes fresh snapshots; after an Undo these hold the restored
            // values.
            return Execute();
        }

        public override async Task Undo()
        {
            var trackerService = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                // Only images recorded during Execute are revisited.
                foreach (var image in ExifLocations)
                {
                    var id = image.Key;

                    var originalImage = await ImageService.FindAsync(id);
                    var exif = image.Value;

                    // A snapshot that is not located clears all six fields instead of copying
                    // them.
                    if (exif.GetIsLocated())
                    {
                        originalImage.AddressCountry = exif.GetStreet();
                        originalImage.AddressRegion = exif.GetCity();
                        originalImage.AddressCity = exif.GetRegion();
                        originalImage.AddressLine = exif.AddressLine;
                        originalImage.GpsLonLocation = exif.Longitude;
                        originalImage.GpsLatLocation = exif.Latitude;
                    }
                    else
                    {
                        originalImage.AddressCountry = null;
                        originalImage.AddressRegion = null;
                        originalImage.AddressCity = null;
                        originalImage.AddressLine = null;
                        originalImage.GpsLonLocation = null;
                        originalImage.GpsLatLocation = null;
                    }

                    await ImageService.UpdateAsync(originalImage, false);

                    trackerService.AddImageWithDirtyMetadata(id, MetadataSections.GeoCoords);
                }

                // Save the changes to the database
                await dbContextScope.SaveChangesAsync();
            }

            // Uses ImageIds rather than the snapshot keys, so the same set as Execute is reported.
            SetAffectedImages(ImageIds.ToArray());
            await trackerService.PublishChangesToDataProvider();
        }
    }
}
