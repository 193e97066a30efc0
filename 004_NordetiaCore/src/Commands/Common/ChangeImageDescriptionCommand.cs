/*
 * Sets one description on a set of images and can restore the descriptions they had before.
 * Execute empties previousDescriptions and loads each image through the image service in a
 * database scope. It records the old text, writes the new one and queues the image's Description
 * metadata on the change tracker. An id with no image is logged as a warning and skipped. After
 * one save, the affected ids are reported and the tracker publishes. Undo replays the recorded
 * texts in a forced new scope, and Redo re-runs Execute.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Commands.Common
{
    public class ChangeImageDescriptionCommand : BaseUndoableImagingCommand
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Written unchanged to every found image, so a null or empty value replaces the existing
        /// description.
        /// </summary>
        private string description;
        /// <summary>
        /// Rebuilt on every Execute; it holds only images that were found, which is the set Undo
        /// restores.
        /// </summary>
        private Dictionary<long, string> previousDescriptions = [];
        private List<long> imageIds = [];
        private INordetiaImageService nordetiaImageService;

        public ChangeImageDescriptionCommand(string description, long imageId)
            : this(description, new List<long> { imageId })
        {
        }

        public ChangeImageDescriptionCommand(string description, List<long> imageIds) : base()
        {
            nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            this.description = description;
            // Removing duplicates keeps previousDescriptions.Add from seeing the same id twice,
            // which would throw.
            this.imageIds.AddRange(imageIds.Distinct());
        }

        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            logger.Debug("Execute() Begin");
            previousDescriptions.Clear();

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContext = DbContextScopeFactory.Create())
            {
                foreach (long imageId in imageIds)
                {
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageId);
                    // When the lookup returns null, the id gets a warning log and no entry, so
                    // Undo will not look for it.
                    if (image != null)
                    {
                        previousDescriptions.Add(image.Id, image.Description);
                        image.Description = description;
                        await nordetiaImageService.UpdateAsync(image, false);

                        entityChangeTracker.AddImageWithDirtyMetadata(image.Id, MetadataSections.Description);
                    }
                    else
                    {
                        // We should have found an image in the database, something has gone wrong !!
                        logger.Warn("Image with Id {0} was not found in the db. Possibly it was deleted?", imageId);
                    }
                }

                await dbContext.SaveChangesAsync();
            }

            // Placed after the using block, so if SaveChangesAsync throws, nothing is reported or
            // published. The reported ids include any that were missing.
            SetAffectedImages([.. imageIds]);
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            return Execute();
        }

        public override async Task Undo()
        {
            logger.Debug("Undo() Begin");

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // ForceCreateNew gives Undo a scope of its own rather than joining an ambient one.
            using (var dbContext = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                foreach (KeyValuePair<long, string> imageDescription in previousDescriptions)
                {
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageDescription.Key);
                    image.Description = imageDescription.Value;
                    await nordetiaImageService.UpdateAsync(image, false);

                    entityChangeTracker.AddImageWithDirtyMetadata(imageDescription.Key, MetadataSections.Description);
                }

                await dbContext.SaveChangesAsync();
            }
            
            SetAffectedImages([.. imageIds]);
            await entityChangeTracker.PublishChangesToDataProvider();
        }
    }
}
