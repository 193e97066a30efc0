/*
 * Sets one location title on a set of images inside a single database scope and records the
 * previous title of each image it actually changes. Each changed image's geo-coordinate metadata
 * is marked dirty so the change tracker can publish it. Execute skips images that cannot be found
 * and images whose title is already equivalent, so the previous-title map holds only real changes.
 * Undo walks that map to write the old titles back, and Redo simply reruns Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Utility;
using Nordetia.Repository.Enums;

namespace Nordetia.Core.Commands.Common;

public class ChangeLocationTitleCommand : BaseUndoableImagingCommand
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();
    private string locationTitle;
    /// <summary>
    /// Keyed by image id, filled by Execute and read by Undo; a repeated Execute overwrites each
    /// entry with the title that was current at that time.
    /// </summary>
    private readonly Dictionary<long, string> previousLocationTitles = new();
    private readonly List<long> imageIds = new();
    private readonly INordetiaImageService nordetiaImageService;

    public ChangeLocationTitleCommand(string locationTitle, long imageId)
        : this(locationTitle, new List<long> { imageId })
    {
    }

    public ChangeLocationTitleCommand(string locationTitle, List<long> imageIds)
    {
        nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
        // An empty string is stored as null, so passing "" or null both clear the title.
        this.locationTitle = string.IsNullOrEmpty(locationTitle) ? null : locationTitle;
        // Distinct keeps a duplicated id from being processed twice, e.g. [5, 5, 7] becomes [5,
        // 7].
        this.imageIds.AddRange(imageIds.Distinct());
    }

    public override Task<bool> CanUndo()
    {
        return Task.FromResult(false);
    }

    public override async Task Execute()
    {
        logger.Debug("ChangeLocationTitleCommand.Execute() Begin");
        var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
        var changedImageIds = new List<long>();

        using (var dbContext = DbContextScopeFactory.Create())
        {
            foreach (var imageId in imageIds)
            {
                var image = await nordetiaImageService.FindAsync(imageId);
                if (image == null)
                {
                    continue;
                }

                // Uses AreEquivalentOptionalText instead of ==, so an image whose title already
                // matches is neither recorded nor saved.
                if (StringUtilities.AreEquivalentOptionalText(image.LocationTitle, locationTitle))
                {
                    continue;
                }

                previousLocationTitles[image.Id] = image.LocationTitle;
                image.LocationTitle = locationTitle;
                await nordetiaImageService.UpdateAsync(image);
                entityChangeTracker.AddImageWithDirtyMetadata(image.Id, MetadataSections.GeoCoords);
                changedImageIds.Add(image.Id);
            }

            // All title updates are written in one save once the loop has finished.
            await dbContext.SaveChangesAsync();
        }

        // Only images whose title really changed are reported as affected; if none changed,
        // nothing is published.
        SetAffectedImages([.. changedImageIds]);

        if (changedImageIds.Count > 0)
            await entityChangeTracker.PublishChangesToDataProvider();
    }

    public override Task Redo()
    {
        return Execute();
    }

    public override async Task Undo()
    {
        logger.Debug("ChangeLocationTitleCommand.Undo() Begin");
        var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

        // ForceCreateNew opens a fresh scope instead of joining an ambient one, so these writes
        // are saved on their own.
        using (var dbContext = DbContextScopeFactory.Create(Zejji.Entity.DbContextScopeOption.ForceCreateNew))
        {
            foreach (var kvp in previousLocationTitles)
            {
                var imageId = kvp.Key;
                var previousTitle = kvp.Value;
                var image = await nordetiaImageService.FindAsync(imageId);
                if (image == null)
                {
                    continue;
                }

                image.LocationTitle = previousTitle;
                await nordetiaImageService.UpdateAsync(image);
                entityChangeTracker.AddImageWithDirtyMetadata(imageId, MetadataSections.GeoCoords);
            }

            await dbContext.SaveChangesAsync();
        }

        // Undo reports every requested image as affected, not only the ones that were changed.
        SetAffectedImages(imageIds.ToArray());
        await entityChangeTracker.PublishChangesToDataProvider();
    }
}
