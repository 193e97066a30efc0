/*
 * Sets one description on a list of images and lets that change be reverted. Execute loads each
 * image through the image service, stores its current description, writes the new text and marks
 * its description metadata dirty. It then saves everything in one database scope and publishes the
 * tracked changes. Undo writes the stored descriptions back the same way, and Redo simply runs
 * Execute again.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    public class ChangeImageDescriptionCommand : BaseUndoableImagingCommand
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private string _description;
        private Dictionary<long, string> _originalDescriptions = new Dictionary<long, string>();
        private readonly List<long> _imageIds = new List<long>();
        private INordetiaImageService _nordetiaImageService;

        public ChangeImageDescriptionCommand(string description, List<long> imageIds)
        {
            _nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();

            _description = description;
            // Duplicates are dropped so each image is handled once; for example ids {3, 3, 7}
            // become {3, 7}.
            _imageIds.AddRange(imageIds.Distinct());
        }

        public override Task<bool> CanUndo()
        {
            // Reports false regardless of what _originalDescriptions holds, even though Undo below
            // is implemented.
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            _logger.Debug($"{nameof(ChangeImageDescriptionCommand)} {nameof(Execute)}");
            // Clearing first lets Redo capture the descriptions current at that moment instead of
            // adding keys already stored by an earlier run.
            _originalDescriptions.Clear();

            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbScope = DbContextScopeFactory.Create())
            {
                foreach (var imageId in _imageIds)
                {
                    var image = await _nordetiaImageService.FindAsync(imageId);
                    if (image != null)
                    {
                        // Save the original description in case the user wants to undo
                        _originalDescriptions.Add(image.Id, image.Description);
                        image.Description = _description;
                        await _nordetiaImageService.UpdateAsync(image);
                        changeTracker.AddImageWithDirtyMetadata(image.Id, MetadataSections.Description);
                    }
                    else
                    {
                        // A missing image stores no original, so Undo never touches it.
                        _logger.Warn("Image [{imageId}] could not be found", imageId);
                    }
                }

                // All updates are committed together by this single save at the end of the scope.
                await dbScope.SaveChangesAsync();
            }

            // Every requested id is reported as affected, including ids that were not found.
            SetAffectedImages(_imageIds.ToArray());

            await changeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            return Execute();
        }

        public override async Task Undo()
        {
            _logger.Debug($"{nameof(ChangeImageDescriptionCommand)} { nameof(Undo)}");

            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // ForceCreateNew keeps the restore in its own scope instead of joining an ambient one.
            using (var dbScope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                foreach (var image in _originalDescriptions)
                {
                    var nordetiaImage = await _nordetiaImageService.FindAsync(image.Key);
                    nordetiaImage.Description = image.Value;
                    await _nordetiaImageService.UpdateAsync(nordetiaImage);
                    changeTracker.AddImageWithDirtyMetadata(image.Key, MetadataSections.Description);
                }

                await dbScope.SaveChangesAsync();
            }

            SetAffectedImages(_imageIds.ToArray());

            await changeTracker.PublishChangesToDataProvider();
        }
    }
}
