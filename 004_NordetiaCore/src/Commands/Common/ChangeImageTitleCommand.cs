/*
 * Sets one title on a set of images and can put each image's old title back. Execute empties
 * previousTitles, then, inside one database scope, records each found image's title, writes the
 * new one and queues its Title metadata on the change tracker. After a single save it reports the
 * affected ids and publishes the tracked changes. Undo restores the recorded titles the same way
 * in a forced new scope, and Redo re-runs Execute.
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
    public class ChangeImageTitleCommand : BaseUndoableImagingCommand
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Applied as-is to every found image, so null or empty replaces the existing title.
        /// </summary>
        private string Title;
        /// <summary>
        /// Maps each found image id to its title from before the latest Execute; Undo writes back
        /// exactly these.
        /// </summary>
        private Dictionary<long, string> previousTitles = [];
        private List<long> imageIds = [];
        private INordetiaImageService nordetiaImageService;

        public ChangeImageTitleCommand(string Title, long imageId)
            : this(Title, new List<long> { imageId })
        {
        }

        public ChangeImageTitleCommand(string Title, List<long> imageIds) : base()
        {
            nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            this.Title = Title;
            // Ids are de-duplicated so previousTitles.Add never receives a key twice.
            this.imageIds.AddRange(imageIds.Distinct());
        }

        public override Task<bool> CanUndo()
        {
            // Already done in single transaction
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            logger.Debug("Execute() Begin");
            previousTitles.Clear();

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContext = DbContextScopeFactory.Create())
            {
                foreach (long imageId in imageIds)
                {
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageId);
                    // Ids with no image are skipped without a warning and are not recorded, so
                    // Undo ignores them.
                    if (image != null)
                    {
                        previousTitles.Add(image.Id, image.Title);

                        image.Title = Title;
                        await nordetiaImageService.UpdateAsync(image, false);

                        entityChangeTracker.AddImageWithDirtyMetadata(image.Id, MetadataSections.Title);
                    }
                }

                await dbContext.SaveChangesAsync();
            }

            // Follows the disposed scope, so a failed save prevents reporting and publishing.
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

            // ForceCreateNew opens a fresh scope for Undo even when one is already active.
            using (var dbContext = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                foreach (KeyValuePair<long, string> imageTitle in previousTitles)
                {
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageTitle.Key);
                    image.Title = imageTitle.Value;
                    await nordetiaImageService.UpdateAsync(image, false);

                    entityChangeTracker.AddImageWithDirtyMetadata(imageTitle.Key, MetadataSections.Title);
                }

                await dbContext.SaveChangesAsync();
            }

            SetAffectedImages([.. imageIds]);
            await entityChangeTracker.PublishChangesToDataProvider();
        }
    }
}
