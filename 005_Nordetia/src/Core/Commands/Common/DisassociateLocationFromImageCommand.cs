/*
 * Removes the address and GPS fields from a set of images in one database batch, and remembers
 * each image's previous location so that Undo can write it back. Execute and Undo follow the same
 * path. Each opens a DbContextScope, loads and changes each image through the image service, and
 * marks its GeoCoords metadata dirty on the change tracker. Each then saves all changes together
 * and only after that publishes the tracked changes to the data provider. The oldLocations
 * dictionary is the state the two share: Execute fills it and Undo reads it.
 */
using Geocoding;
using MvvmCross;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.FileProcessing;

namespace Nordetia.Core.Commands.Common
{
    public class DisassociateLocationFromImageCommand : UndoableCommand
    {
        static ILogger log = LogManager.GetCurrentClassLogger();
        List<long> imageIds;

        /// <summary>
        /// Keyed by image ID and filled only for images that had a location when Execute ran.
        /// </summary>
        Dictionary<long, GeoLocation> oldLocations = new Dictionary<long, GeoLocation>();

        Services.Entities.INordetiaImageService pictureService;

        public DisassociateLocationFromImageCommand(List<long> imageIds)
        {
            pictureService = Mvx.IoCProvider.Resolve<Services.Entities.INordetiaImageService>();
            // Copies the IDs into a new list, so later changes to the caller's list do not change
            // which images this command touches.
            this.imageIds = new List<long>();
            this.imageIds.AddRange(imageIds);
        }

        /// <summary>
        /// Always reports false, whatever Execute recorded in oldLocations.
        /// </summary>
        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public async override Task Execute()
        {
            log.Debug($"{nameof(DisassociateLocationFromImageCommand)}: Executing.");
            // The IsDebugEnabled guard skips building the joined ID string when debug logging is
            // off.
            if (log.IsDebugEnabled) log.Debug($"{nameof(DisassociateLocationFromImageCommand)}: Executing with images IDs = {string.Join(",", imageIds.ToArray())}");

            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // All updates share this scope and are written by one SaveChangesAsync after the loop;
            // publishing happens outside the scope, so it is not reached if the save throws.
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var imageId in imageIds)
                {
                    var picture = await pictureService.FindAsync(imageId);

                    // An image is skipped only when both coordinates are null and its formatted
                    // location is empty; for example, an image with a latitude but no longitude is
                    // still cleared.
                    if (picture.GpsLatLocation == null && picture.GpsLonLocation == null && string.IsNullOrEmpty(picture.ToFormattedLocation()))
                    {
                        log.Warn($"Image #{imageId} doesn't have any location associated, skipping...");
                        continue;
                    }

                    //save the old location in case the user wants to undo
                    var oldLocation = new GeoLocation(picture);
                    // Indexer assignment rather than Add, so a second Execute through Redo
                    // replaces an image's stored entry instead of throwing on a duplicate key.
                    oldLocations[imageId] = oldLocation;

                    //disassociate the location info from the picture
                    picture.AddressCountry = null;
                    picture.AddressRegion = null;
                    picture.AddressCity = null;
                    picture.AddressLine = null;
                    picture.GpsLatLocation = null;
                    picture.GpsLonLocation = null;

                    //update the data context
                    await pictureService.UpdateAsync(picture, false);

                    //signal the file processing service to process this file
                    changeTracker.AddImageWithDirtyMetadata(imageId, Repository.Enums.MetadataSections.GeoCoords);
                }

                //send the batch update
                await dbContextScope.SaveChangesAsync();
            }

            //publish the file change events
            await changeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            // Reruns Execute, which reloads each image and records whatever location it has at
            // that moment before clearing it again.
            return Execute();
        }

        public async override Task Undo()
        {
            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var item in oldLocations)
                {
                    // Entries whose saved location does not report itself as located are left
                    // unchanged and are not marked dirty.
                    if (!item.Value.GetIsLocated())
                        continue;

                    var picture = await pictureService.FindAsync(item.Key);

                    picture.AddressCountry = item.Value.GetStreet();
                    picture.AddressRegion = item.Value.GetCity();
                    picture.AddressCity = item.Value.GetRegion();
                    picture.AddressLine = item.Value.AddressLine;
                    picture.GpsLonLocation = item.Value.Longitude;
                    picture.GpsLatLocation = item.Value.Latitude;

                    await pictureService.UpdateAsync(picture, false);

                    changeTracker.AddImageWithDirtyMetadata(item.Key, Repository.Enums.MetadataSections.GeoCoords);
                }

                //send the batch update
                await dbContextScope.SaveChangesAsync();
            }

            //publish the file change events
            await changeTracker.PublishChangesToDataProvider();
        }
    }
}
