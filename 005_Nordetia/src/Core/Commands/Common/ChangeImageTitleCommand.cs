/*
 * Sets one shared title on a set of images and keeps each image's previous title so it can be
 * written back. Execute looks up each distinct id inside a database context scope, records the old
 * title, writes the new one and marks the title metadata as dirty in the change tracker. It then
 * saves once and publishes the tracked changes. Undo walks the recorded titles in a freshly
 * created scope and writes them back the same way, and Redo simply runs Execute again.
 */
using System.Collections.Generic;
using EntityFrameworkCore.DbContextScope;
using NLog;
using Nordetia.Core.Services.Constants;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;

namespace Nordetia.Core.Commands.Common
{
    public class ChangeImageTitleCommand : BaseUndoableImagingCommand
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private string Title;
        /// <summary>
        /// Maps an image id to its title before the last Execute; only ids found in the store get
        /// an entry, and Undo restores from it.
        /// </summary>
        private Dictionary<long, string> imageTitles;
        
        private List<long> ImageIds;

        private INordetiaImageService _nordetiaImageService =
            Mvx.IoCProvider.Resolve<INordetiaImageService>();
        
        public ChangeImageTitleCommand(string Title, List<long> imageIds)
        {
            imageTitles = new Dictionary<long, string>();
            ImageIds = new List<long>();

            this.Title = Title;
            // Distinct stops a repeated id from being processed twice, which would make
            // Dictionary.Add throw on its second old-title entry; for example, ids [5, 5, 7]
            // become [5, 7].
            ImageIds.AddRange(imageIds.Distinct());
        }
        
        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            Logger.Debug(TaskActions.APPLYING, NordetiaActions.CHANGE_TITLE);
            // Cleared on each run so a Redo records the titles as they are at that moment;
            // otherwise Add would throw on ids already stored.
            imageTitles.Clear();
            var fileChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContext = DbContextScopeFactory.Create())
            {
                foreach (var imageId in ImageIds)
                {
                    var image = await _nordetiaImageService.FindAsync(imageId);
                    if (image != null)
                    {
                        imageTitles.Add(image.Id, image.Title);
                        image.Title = this.Title;
                        await _nordetiaImageService.UpdateAsync(image);
                        fileChangeTracker.AddImageWithDirtyMetadata(image.Id, MetadataSections.Title);
                    }
                }

                // Saved once after the loop so all title updates commit together within this
                // scope.
                await dbContext.SaveChangesAsync();
            }

            // Reports every requested id as affected, including any that were not found.
            SetAffectedImages(ImageIds.ToArray());
            await fileChangeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            var task = Execute();
            return task;
        }

        public override async Task Undo()
        {
            Logger.Debug(TaskActions.UNDOING, NordetiaActions.CHANGE_TITLE);
            var fileChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // ForceCreateNew gives Undo its own scope rather than joining an ambient one.
            using (var dbContext = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                foreach (var imageTitle in imageTitles)
                {
                    var image = await _nordetiaImageService.FindAsync(imageTitle.Key);
                    image.Title = imageTitle.Value;
                    await _nordetiaImageService.UpdateAsync(image);
                    fileChangeTracker.AddImageWithDirtyMetadata(imageTitle.Key, MetadataSections.Title);
                }

                await dbContext.SaveChangesAsync();
            }

            SetAffectedImages(ImageIds.ToArray());
            await fileChangeTracker.PublishChangesToDataProvider();
        }
    }
}
