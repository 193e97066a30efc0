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
    public class ChangeImageCopyrightCommand : BaseUndoableImagingCommand
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private string Copyright;
        private Dictionary<long, string> previousCopyrights = [];
        private List<long> imageIds = [];
        private INordetiaImageService nordetiaImageService;

        public ChangeImageCopyrightCommand(string Copyright, long imageId)
            : this(Copyright, new List<long> { imageId })
        {
        }

        public ChangeImageCopyrightCommand(string Copyright, List<long> imageIds) : base()
        {
            nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
            this.Copyright = Copyright;
            // Duplicates are removed so each id is handled once and previousCopyrights.Add never
            // meets a repeated key.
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
            
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContext = DbContextScopeFactory.Create())
            {
                // Cleared inside the scope before the loop, so a Redo records the values the
                // images have at that moment rather than the first run's.
                previousCopyrights.Clear();
                foreach (long imageId in imageIds)
                {
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageId);
                    // A missing image is skipped without logging and gets no entry, so Undo leaves
                    // that id alone.
                    if (image != null)
                    {
                        previousCopyrights.Add(image.Id, image.Copyright);

                        image.Copyright = Copyright;
                        await nordetiaImageService.UpdateAsync(image, false);

                        entityChangeTracker.AddImageWithDirtyMetadata(image.Id, MetadataSections.Copyright);
                    }
                }

                await dbContext.SaveChangesAsync();
            }

            // Because this follows the using block, an exception from the save stops the method
            // before anything is reported or published.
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

            // ForceCreateNew makes Undo open a separate scope even if the caller already has one
            // open.
            using (var dbContext = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                foreach (KeyValuePair<long, string> imageCopyright in previousCopyrights)
                {
                    // Retrieve image from database
                    NordetiaImage image = await nordetiaImageService.FindAsync(imageCopyright.Key);

                    // Change copyright and update database
                    image.Copyright = imageCopyright.Value;
                    await nordetiaImageService.UpdateAsync(image, false);

                    entityChangeTracker.AddImageWithDirtyMetadata(imageCopyright.Key, MetadataSections.Copyright);
                }

                await dbContext.SaveChangesAsync();
            }
            
            SetAffectedImages([.. imageIds]);
            await entityChangeTracker.PublishChangesToDataProvider();
        }
    }
}
