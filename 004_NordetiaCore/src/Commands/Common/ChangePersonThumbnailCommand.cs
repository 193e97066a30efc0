/*
 * Switches a person's thumbnail to another id and can switch it back. Execute saves the new id and
 * remembers the previous one, which may be null. It hands the person and the faces tied to both
 * the old and the new thumbnail to the change tracker, so both faces are published along with the
 * person. Afterwards it updates the recently used list. Undo restores the previous id along one of
 * two paths, depending on whether a previous thumbnail existed, then reads the person back and
 * republishes the same two faces.
 */
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common;

public class ChangePersonThumbnailCommand : UndoableCommand
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Loaded by Execute and reused after publishing to update the recently used list.
    /// </summary>
    private Person affectedPerson;
    private long personId;
    private long newThumbnailId;
    /// <summary>
    /// Null when the person had no thumbnail before Execute; Undo branches on this.
    /// </summary>
    private long? previousThumbnailId;
    private IFaceService faceService;
    private IPeopleService peopleService;
    private IRecentlyUsedPeopleService recentlyUsedPeopleService;

    public ChangePersonThumbnailCommand(long personId, long newThumbnailId)
    {
        faceService = Mvx.IoCProvider.Resolve<IFaceService>();
        peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
        recentlyUsedPeopleService = Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();
        this.personId = personId;
        this.newThumbnailId = newThumbnailId;
    }

    public override Task<bool> CanUndo()
    {
        return Task.FromResult(true);
    }

    public override async Task Execute()
    {
        logger.Debug("Execute() Begin");
        if (logger.IsDebugEnabled)
        {
            logger.Debug("ChangePersonThumbnailCommand: personId => {0}, newThumbnailId => {1}", personId, newThumbnailId);
        }

        var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
        using (var dbContext = DbContextScopeFactory.Create())
        {
            affectedPerson = await peopleService.FindAsync(personId);
            // Captured on every Execute, so a Redo records whatever thumbnail id is current at
            // that moment.
            previousThumbnailId = affectedPerson.ThumbnailId;
            affectedPerson.ThumbnailId = newThumbnailId;
            await peopleService.UpdateAsync(affectedPerson);
            entityChangeTracker.AddModifiedPerson(affectedPerson);
            
            // A person with no previous thumbnail has no old face to republish.
            if (previousThumbnailId.HasValue)
            {
                var previousFace = await faceService.GetFaceByThumbnail(previousThumbnailId.Value);
                if (previousFace != null)
                    entityChangeTracker.AddModifiedFace(previousFace);
            }
            
            // The face owning the new thumbnail is marked modified too, so the faces behind both
            // the old and the new thumbnail go out in the same publish.
            var newFace = faceService.GetFaceByThumbnail(newThumbnailId).Result;
            entityChangeTracker.AddModifiedFace(newFace);


            await dbContext.SaveChangesAsync();
        }

        await entityChangeTracker.PublishChangesToDataProvider();

        // Adds the person to the recently used list by id and name once the publish has completed.
        if (affectedPerson != null)
            recentlyUsedPeopleService.AddPerson(affectedPerson.Id, affectedPerson.Name);
    }

    public override Task Redo()
    {
        return Execute();
    }

    public override async Task Undo()
    {
        var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
        // Undo goes through UpdateThumbnail outside a write scope (or clears the thumbnail in a write
        // scope when there was none), then reads the person back in a read-only scope to publish it.
        if (previousThumbnailId.HasValue)
            await peopleService.UpdateThumbnail(personId, previousThumbnailId.Value);
        else
        {
            using (var dbContext = DbContextScopeFactory.Create())
            {
                var personToRestore = await peopleService.FindAsync(personId);
                // This branch only runs when previousThumbnailId is null, so the assignment clears
                // the thumbnail.
                personToRestore.ThumbnailId = previousThumbnailId;
                await peopleService.UpdateAsync(personToRestore);
                await dbContext.SaveChangesAsync();
            }
        }
        // Read back after either restore path so the tracker publishes the person as now stored.
        using (var dbContextScope = DbContextScopeFactory.CreateReadOnly())
        {
            var person = await peopleService.FindAsync(personId);
            entityChangeTracker.AddModifiedPerson(person);
        }
        // The face tied to the restored thumbnail and the face tied to the new one are both
        // republished, matching the pair sent by Execute.
        if (previousThumbnailId.HasValue)
        {
            var previousFace = faceService.GetFaceByThumbnail(previousThumbnailId.Value).Result;
            if (previousFace != null)
                entityChangeTracker.AddModifiedFace(previousFace);
        }
        var newFace = faceService.GetFaceByThumbnail(newThumbnailId).Result;
        entityChangeTracker.AddModifiedFace(newFace);

        await entityChangeTracker.PublishChangesToDataProvider();
    }
}
