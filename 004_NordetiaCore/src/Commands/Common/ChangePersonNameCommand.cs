/*
 * Renames a person and carries the new name through the rest of the data. Execute saves the name
 * and marks face-region metadata dirty on every image that holds one of the person's faces. When
 * any of those faces are known to the face recognition service, it also renames the subject there.
 * It then publishes the change and moves the person to the front of the recently used list. The
 * tracked person and face list are captured from NordetiaDataProvider during Execute, and Undo
 * relies on both to restore the old name and rename the subject back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;

namespace Nordetia.Core.Commands.Common;

public class ChangePersonNameCommand : BaseUndoableImagingCommand
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Read from NordetiaDataProvider before the rename is saved; its Name serves as the old name
    /// for RenameSubject here and for the restore in Undo.
    /// </summary>
    private TrackedPerson affectedPerson;
    /// <summary>
    /// Faces whose PersonId matches, captured by Execute; Undo reuses this same list.
    /// </summary>
    private IList<TrackedFace> affectedFaces;
    private IRecentlyUsedPeopleService recentlyUsedPeopleService;
    private IFaceTemplateService faceTemplateService;
    private long personId;
    private readonly string newName;

    public ChangePersonNameCommand(long personId, string newName)
    {
        recentlyUsedPeopleService = Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();
        faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
        this.personId = personId;
        this.newName = newName;
    }

    public override async Task Execute()
    {
        logger.Debug("Execute() Begin");
        if (logger.IsDebugEnabled)
        {
            logger.Debug("ChangePersonNameCommand: personId => {0}, newName => {1}", personId, newName);
        }
        // Get the original name of the Person 
        var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
        using (var dbContext = DbContextScopeFactory.Create())
        {
            affectedPerson = NordetiaDataProvider.People[personId];
            var person = await PeopleService.FindAsync(personId);
            person.Name = newName;
            await PeopleService.UpdateAsync(person);
            entityChangeTracker.AddModifiedPerson(person);
            affectedFaces = NordetiaDataProvider.Faces.Values.Where(f => f.PersonId == personId).ToList();
            // Distinct counts an image once even when it holds several faces, e.g. faces on images
            // 3, 3 and 8 give [3, 8].
            SetAffectedImages(affectedFaces.Select(f => f.NordetiaImageId.Value).Distinct().ToArray());
            foreach (var affectedFace in affectedFaces)
            {
                // Called once per face, so an image holding two of the person's faces is marked
                // twice.
                entityChangeTracker.AddImageWithDirtyMetadata(affectedFace.NordetiaImageId.Value, MetadataSections.FaceRegions);
            }
            await dbContext.SaveChangesAsync();
        }

        // Only faces known to the recognition service trigger the remote rename, and only their
        // external ids are added to the monitor list.
        var apiTrackedFaces = GetApiTrackedFaces(affectedFaces);
        if (apiTrackedFaces.Any())
        {
            // Runs after the local save, renaming from the old name held by affectedPerson to the
            // new one.
            await FaceRecognitionService.RenameSubject(affectedPerson.Name, newName);
            string[] externalFaceIds = apiTrackedFaces.Select(f => f.ExternalId).ToArray();
            AddExternalFacesToMonitorList(externalFaceIds);
        }

        await entityChangeTracker.PublishChangesToDataProvider();
        // Put the person at the front of the Recently Used People list
        recentlyUsedPeopleService.RemovePerson(personId);
        recentlyUsedPeopleService.AddPerson(personId, newName);
    }

    public override Task Redo()
    {
        return Execute();
    }

    public override async Task Undo()
    {
        var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

        // Reset the person to the original name it had prior to the execute function being called.
        using (var dbContextScope = DbContextScopeFactory.Create())
        {
            var person = await PeopleService.FindAsync(personId);
            // Restores the name held by affectedPerson, which was read during the last Execute.
            person.Name = affectedPerson.Name;
            await PeopleService.UpdateAsync(person);
            entityChangeTracker.AddModifiedPerson(person);
            await dbContextScope.SaveChangesAsync();
        }

        var apiTrackedFaces = GetApiTrackedFaces(affectedFaces);
        var nonApiTrackedFaces = GetFacesNotApiTracked(affectedFaces);

        if (apiTrackedFaces.Any())
        {
            // Mirrors the rename in Execute with the arguments swapped.
            await FaceRecognitionService.RenameSubject(newName, affectedPerson.Name);

            string[] externalFaceIds = apiTrackedFaces.Select(f => f.ExternalId).ToArray();
            AddExternalFacesToMonitorList(externalFaceIds);
        }

        // The dirty-metadata marks are added inside a read-only scope, whereas Execute adds them
        // inside its write scope.
        using (DbContextScopeFactory.CreateReadOnly())
        {
            foreach (var trackedFace in affectedFaces)
            {
                entityChangeTracker.AddImageWithDirtyMetadata(trackedFace.NordetiaImageId.Value, MetadataSections.FaceRegions);
            }
        }

        await entityChangeTracker.PublishChangesToDataProvider();
    }
}
