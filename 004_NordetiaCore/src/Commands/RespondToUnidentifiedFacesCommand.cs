/*
 * Applies a user's answers about unrecognised faces in one database scope. Listed faces are marked
 * deleted, other listed faces are parked as saved for later, and faces grouped under a person name
 * are attached to that person, who is created when no one has that name. Every changed face,
 * person, suggestion and image is reported to the change tracker; the scope is then saved, and the
 * tracker's changes are published and reset. Only after that are assigned external faces set as
 * subjects through the face template service, and the external ids of deleted and saved-for-later
 * faces removed from the face recognition service.
 */
namespace Nordetia.Core.Commands;

using NLog;
using Zejji.Entity;
using MvvmCross;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.Api;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Models;

public class RespondToUnidentifiedFacesCommand : UndoableCommand
{
    static NLog.ILogger logger = LogManager.GetCurrentClassLogger();
    IFaceTemplateService faceTemplateService;
    /// <summary>
    /// Ids of faces to mark as deleted; each loses its person link, its suggestion flag and its
    /// saved-for-later flag.
    /// </summary>
    long[] deletedFaceIds;
    /// <summary>
    /// Ids of faces to park as saved for later; any person link on them is removed.
    /// </summary>
    long[] savedForLaterFaceIds;
    private readonly ISuggestionService suggestionService;
    /// <summary>
    /// Maps a person name to the face ids to give that person; the name is looked up, and an
    /// unknown name creates a new person.
    /// </summary>
    IDictionary<string, IList<long>> personAssignedFacesDictionary;
    /// <summary>
    /// Filled during Execute with person name to external face ids of the faces just assigned, and
    /// read after the save to set subjects.
    /// </summary>
    private readonly IDictionary<string, IList<string>> externalAssignedFacesDictionary = new Dictionary<string, IList<string>>();
    /// <summary>
    /// Person ids already handled by ClearExistingPerson; the set lives on the instance, so a
    /// second Execute through Redo skips people cleared in the first run.
    /// </summary>
    private readonly ISet<long> clearedPeople = new HashSet<long>();
    public RespondToUnidentifiedFacesCommand(
        long[] deletedFaceIds,
        long[] savedForLaterFaceIds,
        IDictionary<string, IList<long>> personAssignedFacesDictionary)
    {
        this.deletedFaceIds = deletedFaceIds;
        this.savedForLaterFaceIds = savedForLaterFaceIds;
        this.personAssignedFacesDictionary = personAssignedFacesDictionary;
        // These two services are resolved from the MvvmCross container at construction, so the
        // container must be set up before the command is built.
        suggestionService = Mvx.IoCProvider!.Resolve<ISuggestionService>();
        faceTemplateService= Mvx.IoCProvider!.Resolve<IFaceTemplateService>();
    }

    /// <summary>
    /// Undo is never offered, and Undo below does nothing.
    /// </summary>
    public override Task<bool> CanUndo()
    {
        return Task.FromResult(false);
    }

    public override async Task Execute()
    {
        logger.Debug("Execute() Begin");
        // The guard avoids building the joined id strings when debug logging is off.
        if (logger.IsDebugEnabled)
        {
            logger.Debug("deletedFaceIds => {0}, personAssignedFacesDictionary => {1}", string.Join(",", deletedFaceIds.ToArray()), string.Join(",", personAssignedFacesDictionary.Keys.ToArray()));
        }
        IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider!.Resolve<IEntityChangeTracker>();
        IPeopleService peopleService = Mvx.IoCProvider!.Resolve<IPeopleService>();
        IFaceService faceService = Mvx.IoCProvider!.Resolve<IFaceService>();
        var faceRecognitionService = Mvx.IoCProvider!.Resolve<IFaceRecognitionService>();
        var externalFacesToMonitor = new List<string>();
        var externalFacesToDelete = new List<string>();
        // All local edits share this scope and are written by the single save at its end, so
        // nothing reaches the database before that call.
        using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
        {
            foreach (var faceId in deletedFaceIds)
            {
                Face? face = await faceService.FindAsync(faceId);
                if (face == null)
                {
                    logger.Warn("!! Warning !! FaceId: {0} was requested for deletion but was not found in the local db", faceId);
                    continue;
                }          
                // The old owner is reported as orphaned before the link is cleared, so the tracker
                // learns that this person lost a face.
                if (face.PersonId.HasValue)
                    await ClearExistingPerson(entityChangeTracker, peopleService, face.PersonId.Value);
                
                face.PersonId = null;
                face.SuggestionCandidate = false;
                face.Deleted = true;
                face.SavedForLater = false;
                await faceService.UpdateAsync(face, false);

                entityChangeTracker.AddModifiedFace(face);
                // Faces known to the recognition service are queued for removal there, which
                // happens only after the local save and publish.
                if (!string.IsNullOrEmpty(face.ExternalId))
                    externalFacesToDelete.Add(face.ExternalId);
            }

            foreach (var faceId in savedForLaterFaceIds)
            {
                Face? face = await faceService.FindAsync(faceId);
                if (face == null)
                {
                    logger.Warn("!! Warning !! FaceId: {0} was requested for saving for later but was not found in the local db", faceId);
                    continue;
                }

                // Unlike the deleted branch, the Deleted flag is left as it was; only the
                // suggestion flag and person link change.
                face.SavedForLater = true;            
                face.SuggestionCandidate = false;
                if (face.PersonId != null)
                {
                    await ClearExistingPerson(entityChangeTracker, peopleService, face.PersonId.Value);
                    face.PersonId = null;
                }

                await faceService.UpdateAsync(face, false);

                entityChangeTracker.AddModifiedFace(face);
                // Saved-for-later faces share the removal list with deleted faces; Distinct drops
                // repeated ids before the call.
                if (!string.IsNullOrEmpty(face.ExternalId))
                    externalFacesToDelete.Add(face.ExternalId);
            }

            // Example: with {"A": [10, 11]} and no person named A, face 10's thumbnail creates A,
            // then faces 10 and 11 are attached to A, each earlier owner is cleared once, and each
            // face's image is flagged for a face-region metadata rewrite.
            foreach (var personName in personAssignedFacesDictionary.Keys)
            {
                Person? person = await peopleService.GetPersonWithNameAsync(personName);

                if (person == null)
                {
                    // Only the first face supplies the new person's thumbnail. If that face is
                    // missing or has no thumbnail, the whole command returns before anything is
                    // saved, and earlier changes in the scope are dropped.
                    long faceId = personAssignedFacesDictionary[personName].FirstOrDefault();
                    Face? associatedFace = await faceService.FindAsync(faceId);
                    if (associatedFace?.ThumbnailId is not null)
                    {
                        person = peopleService.CreateNewIdentifiedPerson(personName, (long)associatedFace.ThumbnailId);
                    }
                    else
                    {
                        logger.Error("Execute : No thumbnail Id for creating person!!");
                        return;
                    }
                    await peopleService.AddAsync(person, false);

                    // A created person is reported as new and an existing one as modified, so the
                    // published changes cover both.
                    entityChangeTracker.AddNewPerson(person);
                }
                else
                { entityChangeTracker.AddModifiedPerson(person); }

                foreach (var faceId in personAssignedFacesDictionary[personName])
                {       
                    Face? face = await faceService.FindAsync(faceId);
                    if (face == null)
                    {
                        logger.Warn("!! Warning !! FaceId: {0} was requested for assignment but was not found in the local db", faceId);
                        continue;
                    }
                    if (face.PersonId.HasValue)
                        await ClearExistingPerson(entityChangeTracker, peopleService, face.PersonId.Value);

                    // The face is attached through the Person object, the same way for a looked-up
                    // and a newly created person.
                    face.Person = person;
                    face.SavedForLater = false;
                    entityChangeTracker.AddModifiedFace(face);

                    await faceService.UpdateAsync(face, false);
                    entityChangeTracker.AddModifiedPerson(person);

                    // Only faces with an image id mark that image's face-region metadata as dirty.
                    AddToDirtyImageMetadata(entityChangeTracker, face.NordetiaImageId);

                    // Suggestion removal and later subject assignment apply only to faces that
                    // have an external id.
                    if (!string.IsNullOrEmpty(face.ExternalId))
                    {
                        //remove suggestion
                        IEnumerable<Suggestion> suggestions = await suggestionService.GetSuggestionsForFace(face.Id);
                        foreach (var suggestion in suggestions)
                        {
                            // The suggestions in the list are the only current suggestion for this face, we delete ALL of them.
                            entityChangeTracker.AddModifiedPerson(suggestion.Person);
                            entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);
                            await suggestionService.DeleteAsync(suggestion, false);
                            entityChangeTracker.DeleteSuggestion(suggestion);
                        }
                        // Keyed by person name so the person can be looked up again after the
                        // save.
                        AddAssignedExternalFace(person.Name, face.ExternalId);
                    }
                    externalFacesToMonitor.Add(face.ExternalId);
                }
            }
            // The save goes through SqliteBusyRetry; publishing waits until it finishes and the
            // scope is disposed.
            await SqliteBusyRetry.RunAsync(() => dbContextScope.SaveChangesAsync(), logger, "RespondToUnidentifiedFacesCommand SaveChanges", 5);
        }
        // Publishing runs outside the scope, and the tracker is reset straight after so its
        // recorded entries are cleared.
        await entityChangeTracker.PublishChangesToDataProvider();
        entityChangeTracker.ResetChanges();
        if (externalAssignedFacesDictionary.Any())
        {
            foreach (var personName in externalAssignedFacesDictionary.Keys)
            {
                var trackedFaces = new List<TrackedFace>();
                var currentPersonFaces = externalAssignedFacesDictionary[personName].ToArray();
                // Each external id is resolved back to its local face, now saved, and wrapped as a
                // tracked face.
                foreach (var face in currentPersonFaces)
                {                   
                    Face faceData = faceService.GetFaceWithExternalId(face);
                    trackedFaces.Add(faceService.CreateTrackedFaceEntity(faceData));
                }
                Person person = await peopleService.GetPersonWithNameAsync(personName);
                // If the name no longer finds a person, subject assignment is skipped, but the
                // faces are still passed to the monitor list.
                if (person != null)
                    await faceTemplateService.SetSubjectForFaces(trackedFaces.ToArray(), person, false, true);
                AddExternalFacesToMonitorList(currentPersonFaces);
            }
        }
        // Revoke Enrolled faces after processing
        if (externalFacesToDelete.Count > 0)
            await faceRecognitionService.DeleteFaces(externalFacesToDelete.Distinct().ToArray());
    }

    /// <summary>
    /// Does nothing for faces without an image id.
    /// </summary>
    private static void AddToDirtyImageMetadata(IEntityChangeTracker entityChangeTracker, long? nordetiaImageId)
    {
        if (nordetiaImageId.HasValue)
            entityChangeTracker.AddImageWithDirtyMetadata(nordetiaImageId.Value, Repository.Enums.MetadataSections.FaceRegions);
    }

    /// <summary>
    /// Reports a person who loses a face as modified, orphaned and a changed tracked person, at
    /// most once per person id per instance; a null id is ignored. Example: faces 10 and 11 both
    /// owned by person 7 cause a single lookup of person 7.
    /// </summary>
    private async Task ClearExistingPerson(IEntityChangeTracker entityChangeTracker, IPeopleService peopleService, long? dummyPersonId)
    {
        if (dummyPersonId.HasValue && !clearedPeople.Contains(dummyPersonId.Value))
        {
            Person dummyPerson = await peopleService.FindAsync(dummyPersonId.Value)!;
            entityChangeTracker.AddModifiedPerson(dummyPerson);
            entityChangeTracker.AddOrphanedPersonId(dummyPerson.Id);
            entityChangeTracker.AddModifiedTrackedPerson(dummyPerson);
            clearedPeople.Add(dummyPersonId.Value);
        }
    }

    /// <summary>
    /// Runs the whole Execute again with the same ids and dictionary.
    /// </summary>
    public override Task Redo()
    {
        return Execute();
    }

    public override Task Undo()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Appends an external face id under the given key, creating the list on first use; repeated
    /// ids are kept.
    /// </summary>
    private void AddAssignedExternalFace(string externalPersonId, string externalFaceId)
    {
        IList<string> assignedExternalFaces;
        if (!externalAssignedFacesDictionary.TryGetValue(externalPersonId, out assignedExternalFaces))
        {
            assignedExternalFaces = new List<string>();
            externalAssignedFacesDictionary.Add(externalPersonId, assignedExternalFaces);
        }
        assignedExternalFaces.Add(externalFaceId);
    }
}
