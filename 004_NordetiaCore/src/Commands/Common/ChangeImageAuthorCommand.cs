/*
 * Sets one author string on a set of images and can restore each image's previous author. Execute
 * empties previousAuthors, then loads each image in a database scope. For each one it records the
 * old author, writes the new one and queues the image's Author metadata on the change tracker. It
 * saves once, then reports the affected images and publishes the tracked changes. Undo replays
 * previousAuthors the same way in a new scope, and Redo runs Execute again.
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
    public class ChangeImageAuthorCommand : BaseUndoableImagingCommand
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Applied unchanged to every image, so a null or empty value replaces whatever author each
        /// image had.
        /// </summary>
        private string Author;
        /// <summary>
        /// Holds the author each found image had before the latest Execute. Execute rebuilds it
        /// every time, so after Redo it reflects the values seen at that point.
        /// </summary>
        private Dictionary<long, string> previousAuthors = [];
        private List<long> imageIds = [];
        private INordetiaImageService nordetiaImageService;

        public ChangeImageAuthorCommand(string Author, long imageId)
            : this(Author, new List<long> { imageId })
        {
        }

        public ChangeImageAuthorCommand(string Author, List<long> imageIds) : base()
        {
            nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            this.Author = Author;
            // Distinct stops an id from being handled twice, which would make previousAuthors.Add
            // throw for the repeated key.
            this.imageIds.AddRange(imageIds.Distinct());
        }

        public override Task<bool> CanUndo()
        {
            // Already performed as single transaction
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            logger.Debug("Execute() Begin");
            previousAuthors.Clear();
            
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContext = DbContextScopeFactory.Create())
            {
                foreach (long imageId in imageIds)
                {
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageId);
                    // Ids with no image are skipped without a log entry and left out of
                    // previousAuthors, so Undo does not revisit them.
                    if (image != null)
                    {
                        previousAuthors.Add(image.Id, image.Author);

                        image.Author = Author;
                        await nordetiaImageService.UpdateAsync(image, false);

                        entityChangeTracker.AddImageWithDirtyMetadata(image.Id, MetadataSections.Author);
                    }
                }

                await dbContext.SaveChangesAsync();
            }

            // Runs only after the scope has saved and been disposed, so a failing SaveChangesAsync
            // skips reporting and publishing.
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

            // ForceCreateNew gives Undo its own scope instead of joining one that may already be
            // open around the call.
            using (var dbContext = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                foreach (KeyValuePair<long, string> imageAuthor in previousAuthors)
                {
                    // Retrieve image from database
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageAuthor.Key);

                    // Change author and update database
                    image.Author = imageAuthor.Value;
                    await nordetiaImageService.UpdateAsync(image, false);

                    entityChangeTracker.AddImageWithDirtyMetadata(imageAuthor.Key, MetadataSections.Author);
                }

                await dbContext.SaveChangesAsync();
            }

            SetAffectedImages([.. imageIds]);
            await entityChangeTracker.PublishChangesToDataProvider();
        }
    }
}
