/*
 * Applies a user's answers to face suggestions and then reports them to the cloud face-recognition
 * service. Five groups are processed in order: accepted, rejected, deleted, saved-for-later and
 * by-name assignments. Each step loads the suggestion, updates its face, deletes the suggestion
 * and records the touched faces, persons and images in one IEntityChangeTracker. All writes are
 * deferred and saved by one SaveChanges wrapped in SQLite busy retries, and the tracker is
 * published after that. External face ids are gathered per person name into two instance
 * dictionaries during the pass. Only after the save are they sent to the API as assignments and
 * rejections, followed by one batch delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using MvvmCross;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Commands.Suggestions
{

    /// <summary>
    /// Not undoable: CanUndo returns false, Undo does nothing, and Redo runs Execute again with the
    /// same inputs.
    /// </summary>
    public class RespondToSuggestionsCommand : UndoableCommand
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private IFaceTemplateService faceTemplateService;

        /// <summary>
        /// The arrays and the dictionary are iterated without null checks, so callers pass empty
        /// collections rather than null.
        /// </summary>
        private long[] acceptedSuggestionIds;
        private long[] rejectedSuggestionIds;
        private long[] deletedSuggestionIds;
        private long[] savedForLaterSuggestionIds;
        /// <summary>
        /// Keyed by person name. Each value lists the suggestion ids whose faces go to that person,
        /// who is created when no person has the name.
        /// </summary>
        private IDictionary<string, IList<long>> personAssignedSuggestionsDictionary;

        /// <summary>
        /// Keyed by person name, although the helper parameters call it an external person id.
        /// Values are external face ids, and duplicates are kept. These are fields, so a second
        /// Execute through Redo starts with the entries left by the first run.
        /// </summary>
        private readonly IDictionary<string, IList<string>> externalAcceptedFacesDictionary = new Dictionary<string, IList<string>>();
        private readonly IDictionary<string, IList<string>> externalRejectedFacesDictionary = new Dictionary<string, IList<string>>();

        public RespondToSuggestionsCommand(long[] acceptedSuggestionIds, long[] rejectedSuggestionIds, long[] deletedSuggestionIds, long[] savedForLaterSuggestionIds, IDictionary<string, IList<long>> personAssignedSuggestionsDictionary)
        {
            this.acceptedSuggestionIds = acceptedSuggestionIds;
            this.rejectedSuggestionIds = rejectedSuggestionIds;
            this.deletedSuggestionIds = deletedSuggestionIds;
            this.savedForLaterSuggestionIds = savedForLaterSuggestionIds;
            this.personAssignedSuggestionsDictionary = personAssignedSuggestionsDictionary;

            faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
        }

        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            logger.Debug("Execute() Begin");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("acceptedSuggestionIds => {0}, rejectedSuggestionIds => {1}, deletedSuggestionIds => {2}, personAssignedSuggestionsDictionary => {3}",
                    string.Join(",", acceptedSuggestionIds.ToArray()),
                    string.Join(",", rejectedSuggestionIds.ToArray()),
                    string.Join(",", deletedSuggestionIds.ToArray()),
                    string.Join(",", personAssignedSuggestionsDictionary.Keys.ToArray()));
            }

            // One tracker collects changes from all five groups and is published only after the
            // single save.
            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            ISuggestionService suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            IPeopleService peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            IFaceService faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            IFaceRecognitionService faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();

            IList<string> externalFacesToMonitor = new List<string>();
            // A set, so a face reached through several deleted suggestions is sent for external
            // deletion once.
            ISet<string> facesToExternallyDelete = new HashSet<string>();

            // Every database change below uses immediateCommit: false, so all five groups are saved
            // together in the single SaveChanges at the end of this scope.
            using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
            {
                // A missing suggestion is skipped. A missing person is also skipped, before any
                // change is queued, so that suggestion is not deleted.
                foreach (long suggestionId in acceptedSuggestionIds)
                {
                    #region Accepted Suggestions

                    Suggestion suggestion = await suggestionService.FindAsync(suggestionId);
                    if (suggestion == null)
                    {
                        logger.Trace("Unable to load suggestion id {0}. It may have been deleted by another thread..", suggestionId);
                        continue;
                    }

                    logger.Trace("Accepted Suggestion: id=>{0}, faceId=>{1}, personId=>{2}", suggestion.Id, suggestion.FaceId, suggestion.PersonId);

                    // The face is used without a null check, so a suggestion whose face no longer
                    // exists ends Execute with an exception before the save.
                    Face associatedFace = await faceService.FindAsync(suggestion.FaceId);
                    Person person = await peopleService.FindAsync(suggestion.PersonId);
                    if (person == null)
                    {
                        logger.Warn("Unable to load Person with Id {0}", suggestion.PersonId);
                        continue;
                    }

                    // removing person from face if it already has a person, but a different one
                    long? dummyPersonId = associatedFace.PersonId;
                    // For example, if the face belongs to person 7 and the suggestion is for
                    // person 9, person 7 is marked modified and orphaned; if it already belongs to
                    // person 9, nothing is cleared.
                    if ((dummyPersonId.HasValue) && (dummyPersonId.Value != person.Id))
                        await ClearExistingPerson(entityChangeTracker, peopleService, dummyPersonId);

                    // The navigation property is set, so the face's person link comes from this
                    // entity when the scope is saved.
                    associatedFace.Person = person;
                    entityChangeTracker.AddModifiedFace(associatedFace);
                    await faceService.UpdateAsync(associatedFace, immediateCommit: false);

                    // track suggestion delete and remove
                    entityChangeTracker.DeleteSuggestion(suggestion);
                    await suggestionService.DeleteAsync(suggestion, immediateCommit: false);

                    // Add to image with dirty face recognition
                    AddToDirtyImageMetadata(entityChangeTracker, associatedFace.NordetiaImageId);

                    // Mark person as having been changed
                    entityChangeTracker.AddModifiedPerson(person);

                    // also tell cloud API centre track suggestion -> add face
                    AddAcceptedExternalFace(person.Name, associatedFace.ExternalId);
                    externalFacesToMonitor.Add(associatedFace.ExternalId);
                    #endregion
                }

                // Unlike the accepted group, the suggestion delete and face update are queued
                // before the person lookup. A missing person therefore still removes the
                // suggestion, but no rejection is sent.
                foreach (long suggestionId in rejectedSuggestionIds)
                {
                    #region Rejected Suggestions

                    Suggestion suggestion = await suggestionService.FindAsync(suggestionId);
                    if (suggestion == null)
                    {
                        logger.Trace("Unable to load suggestion id {0}. It may have been deleted by another thread..", suggestionId);
                        continue;
                    }

                    logger.Trace("Rejected Suggestion: id=>{0}, faceId=>{1}, personId=>{2}", suggestion.Id, suggestion.FaceId, suggestion.PersonId);

                    // The face's fields are not changed; it is updated and tracked so that it is
                    // published as modified.
                    Face face = await faceService.FindAsync(suggestion.FaceId);

                    entityChangeTracker.DeleteSuggestion(suggestion);
                    await suggestionService.DeleteAsync(suggestion, immediateCommit: false);

                    entityChangeTracker.AddModifiedFace(face);
                    await faceService.UpdateAsync(face, immediateCommit: false);

                    Person person = await peopleService.FindAsync(suggestion.PersonId);
                    if (person == null)
                    {
                        logger.Warn("Unable to load Person with Id {0}", suggestion.PersonId);
                        continue;
                    }
                    entityChangeTracker.AddModifiedPerson(person);

                    // also tell cloud API centre track suggestion -> add face rejection
                    AddRejectedExternalFace(person.Name, face.ExternalId);
                    externalFacesToMonitor.Add(face.ExternalId);
                    #endregion
                }

                // The face is soft-deleted through its Deleted flag and loses its person whether
                // or not the suggested person still exists.
                foreach (long suggestionId in deletedSuggestionIds)
                {
                    #region Deleted Suggestions

                    Suggestion suggestion = await suggestionService.FindAsync(suggestionId);
                    if (suggestion == null)
                    {
                        logger.Trace("Unable to load suggestion id {0}. It may have been deleted by another thread..", suggestionId);
                        continue;
                    }

                    logger.Trace("Deleted Suggestion: id=>{0}, faceId=>{1}, personId=>{2}", suggestion.Id, suggestion.FaceId, suggestion.PersonId);

                    Face associatedFace = await faceService.FindAsync(suggestion.FaceId);

                    // removing person from face if it already has one
                    long? dummyPersonId = associatedFace.PersonId;
                    // The person is cleared whenever present, even when it equals the suggested
                    // person, because the face is being removed.
                    if (dummyPersonId.HasValue)
                        await ClearExistingPerson(entityChangeTracker, peopleService, dummyPersonId);

                    // track suggestion delete and remove
                    entityChangeTracker.DeleteSuggestion(suggestion);
                    await suggestionService.DeleteAsync(suggestion, immediateCommit: false);

                    // Delete associated face
                    associatedFace.PersonId = null;
                    associatedFace.SuggestionCandidate = false;
                    associatedFace.Deleted = true;
                    await faceService.UpdateAsync(associatedFace, immediateCommit: false);
                    entityChangeTracker.AddModifiedFace(associatedFace);

                    Person person = await peopleService.FindAsync(suggestion.PersonId);
                    // The rejection is recorded only when the suggested person exists, but the
                    // external delete below happens either way.
                    if (person != null)
                    {
                        entityChangeTracker.AddModifiedPerson(person);

                        // also tell cloud API centre track suggestion -> add face rejection
                        AddRejectedExternalFace(person.Name, associatedFace.ExternalId);
                    }
                    else
                        logger.Warn("Unable to load Person with Id {0}", suggestion.PersonId);

                    // only if we have an external face id, do we want to delete (otherwise theres nothing to delete)
                    if (!string.IsNullOrEmpty(associatedFace.ExternalId))
                        facesToExternallyDelete.Add(associatedFace.ExternalId);
                    #endregion
                }

                // Same as the deleted group, except that the face is flagged SavedForLater instead
                // of Deleted and is not deleted externally. A missing person here skips the
                // rejection.
                foreach (long suggestionId in savedForLaterSuggestionIds)
                {
                    #region Saved For Later Suggestions

                    Suggestion suggestion = await suggestionService.FindAsync(suggestionId);
                    if (suggestion == null)
                    {
                        logger.Trace("Unable to load suggestion id {0}. It may have been deleted by another thread..", suggestionId);
                        continue;
                    }

                    Face associatedFace = await faceService.FindAsync(suggestion.FaceId);

                    // removing person from face if it already has one
                    long? dummyPersonId = associatedFace.PersonId;
                    if (dummyPersonId.HasValue)
                        await ClearExistingPerson(entityChangeTracker, peopleService, dummyPersonId);

                    // track suggestion delete and remove
                    entityChangeTracker.DeleteSuggestion(suggestion);
                    await suggestionService.DeleteAsync(suggestion, immediateCommit: false);

                    // Saved For Later face
                    associatedFace.PersonId = null;
                    associatedFace.SuggestionCandidate = false;
                    associatedFace.SavedForLater = true;
                    await faceService.UpdateAsync(associatedFace, immediateCommit: false);
                    entityChangeTracker.AddModifiedFace(associatedFace);

                    Person person = await peopleService.FindAsync(suggestion.PersonId);
                    if (person == null)
                    {
                        logger.Warn("Unable to load Person with Id {0}", suggestion.PersonId);
                        continue;
                    }
                    entityChangeTracker.AddModifiedPerson(person);

                    // also tell cloud API centre track suggestion -> add face rejection
                    AddRejectedExternalFace(person.Name, associatedFace.ExternalId);
                    externalFacesToMonitor.Add(associatedFace.ExternalId);

                    #endregion
                }

                // Assignments by name: an existing person is only marked modified. An unknown name
                // creates a new person from the thumbnail of the face of the first listed
                // suggestion.
                foreach (string personName in personAssignedSuggestionsDictionary.Keys)
                {
                    #region Add Faces manually to Person and create new if they dont exist

                    Person person = await peopleService.GetPersonWithNameAsync(personName);
                    if (person == null)
                    {
                        // Get the associated face's thumbnail id for the first suggestion (so we can create the new person with it!)
                        long suggestionId = personAssignedSuggestionsDictionary[personName].FirstOrDefault();
                        Suggestion suggestion = await suggestionService.FindAsync(suggestionId);

                        if (suggestion == null)
                        {
                            // If the first suggestion is missing, the whole name is skipped,
                            // including its other suggestion ids.
                            continue;
                        }

                        Face associatedFace = await faceService.FindAsync(suggestion.FaceId);
                        if (associatedFace.ThumbnailId.HasValue)
                        {
                            person = peopleService.CreateNewIdentifiedPerson(personName, associatedFace.ThumbnailId.Value);
                        }
                        else
                        {
                            logger.Error("Execute : No thumbnail Id for creating person!!");
                            // Returning here leaves Execute before the SaveChanges call. The scope
                            // is disposed unsaved, and nothing is published or sent to the cloud.
                            return;
                        }
                        // Added with immediateCommit false, so the new person is written by the
                        // shared save at the end of the scope.
                        await peopleService.AddAsync(person, immediateCommit: false);
                        entityChangeTracker.AddNewPerson(person);
                    }
                    else
                    {
                        entityChangeTracker.AddModifiedPerson(person);
                    }

                    // For each person accept suggestions
                    foreach (long suggestionId in personAssignedSuggestionsDictionary[personName])
                    {
                        // A missing suggestion is skipped here without logging; the rest of the
                        // name's list continues.
                        Suggestion suggestion = await suggestionService.FindAsync(suggestionId);
                        if (suggestion == null)
                            continue;

                        Face face = await faceService.FindAsync(suggestion.FaceId);

                        // removing person from face if it already has a person, but a different one
                        long? dummyPersonId = face.PersonId;
                        if ((dummyPersonId.HasValue) && (dummyPersonId.Value != person.Id))
                            await ClearExistingPerson(entityChangeTracker, peopleService, dummyPersonId);

                        face.Person = person;

                        // if face previously Saved For Later, we need to specifically say its not saved for later anymore
                        face.SavedForLater = false;

                        entityChangeTracker.AddModifiedFace(face);
                        await faceService.UpdateAsync(face, immediateCommit: false);

                        // track suggestion delete and remove
                        entityChangeTracker.DeleteSuggestion(suggestion);
                        await suggestionService.DeleteAsync(suggestion, immediateCommit: false);

                        // This is the person the suggestion originally named, which may differ
                        // from the assigned person. It is marked modified because its suggestion
                        // was removed.
                        Person suggestedPerson = await peopleService.FindAsync(suggestion.PersonId);
                        if (suggestedPerson != null)
                            entityChangeTracker.AddModifiedPerson(suggestedPerson);

                        // Add to image with dirty face recognition
                        AddToDirtyImageMetadata(entityChangeTracker, face.NordetiaImageId);

                        // also tell cloud API centre track suggestion -> add face accepted
                        AddAcceptedExternalFace(person.Name, face.ExternalId);
                        externalFacesToMonitor.Add(face.ExternalId);
                    }

                    #endregion
                }

                // A lambda is passed so that each retry calls SaveChangesAsync again on the same
                // scope.
                await SqliteBusyRetry.RunAsync(() => dbContextScope.SaveChangesAsync(), logger, "RespondToSuggestionsCommand SaveChanges");
            }

            // The tracker is reset after publishing so that its recorded changes do not carry into
            // later use.
            await entityChangeTracker.PublishChangesToDataProvider();
            entityChangeTracker.ResetChanges();

            // we need to do the api call stuff after we've surely set the existing faces changes in our db, otherwise it doesnt work
            if (externalAcceptedFacesDictionary.Any())
            {
                // Each name's external face ids are turned back into faces and tracked-face
                // entities to assign them on the API side.
                foreach (string personName in externalAcceptedFacesDictionary.Keys)
                {
                    List<TrackedFace> trackedFaces = new List<TrackedFace>();
                    string[] currentPersonFaces = externalAcceptedFacesDictionary[personName].ToArray();
                    foreach (string face in currentPersonFaces)
                    {
                        Face faceData = faceService.GetFaceWithExternalId(face);
                        trackedFaces.Add(faceService.CreateTrackedFaceEntity(faceData));
                    }

                    // The person is looked up again by name, which now also finds a person created
                    // in this run.
                    Person person = await peopleService.GetPersonWithNameAsync(personName);
                    // If no person has the name, the API assignment is skipped, but the faces are
                    // still added to the monitor list.
                    if (person != null)
						await faceTemplateService.SetSubjectForFaces(trackedFaces.ToArray(), person, overrideLimit: false, true);
                    AddExternalFacesToMonitorList(currentPersonFaces);
                }
            }

            // rejected faces via the cloud
            foreach (string personExternalId in externalRejectedFacesDictionary.Keys)
            {
                if (logger.IsDebugEnabled)
                    logger.Debug("Informing Api of rejecting suspect={0} for faces={1}", personExternalId, string.Join(",", externalRejectedFacesDictionary[personExternalId]));

                await faceRecognitionService.RejectSuspect(personExternalId, externalRejectedFacesDictionary[personExternalId].ToArray());
            }

            // deleted faces via the cloud
            if (facesToExternallyDelete.Count > 0)
            {
                await faceRecognitionService.DeleteFaces(facesToExternallyDelete.ToArray());
            }
        }

        #region Meochods Helper
        /// <summary>
        /// Images without an id are ignored; otherwise only the FaceRegions metadata section is
        /// marked dirty.
        /// </summary>
        private static void AddToDirtyImageMetadata(IEntityChangeTracker entityChangeTracker, long? nordetiaImageId)
        {
            if (nordetiaImageId.HasValue)
                entityChangeTracker.AddImageWithDirtyMetadata(nordetiaImageId.Value, MetadataSections.FaceRegions);
        }

        /// <summary>
        /// The face itself is not changed here; callers set its person afterwards. The old person
        /// is only marked modified and recorded as orphaned, and a person that cannot be found is
        /// logged.
        /// </summary>
        private static async Task ClearExistingPerson(IEntityChangeTracker entityChangeTracker, IPeopleService peopleService, long? dummyPersonId)
        {
            if (dummyPersonId.HasValue)
            {
                Person dummyPerson = await peopleService.FindAsync(dummyPersonId.Value);
                if (dummyPerson != null)
                {
                    entityChangeTracker.AddModifiedPerson(dummyPerson);
                    entityChangeTracker.AddOrphanedPersonId(dummyPerson.Id);
                }
                else
                {
                    logger.Warn("Unable to load Person with Id {0}", dummyPersonId.Value);
                }
            }
        }
        #endregion

        /// <summary>
        /// Suggestions deleted by the first run are not found again and are skipped. The external
        /// dictionaries still hold the earlier entries, which are sent again.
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
        /// Gets or creates the list for the name and appends the face id; the same id may be added
        /// more than once.
        /// </summary>
        private void AddAcceptedExternalFace(string externalPersonId, string externalFaceId)
        {
            if (!externalAcceptedFacesDictionary.TryGetValue(externalPersonId, out IList<string> facesList))
            {
                facesList = new List<string>();
                externalAcceptedFacesDictionary.Add(externalPersonId, facesList);
            }
            facesList.Add(externalFaceId);
        }

        private void AddRejectedExternalFace(string externalPersonId, string externalFaceId)
        {
            if (!externalRejectedFacesDictionary.TryGetValue(externalPersonId, out IList<string> facesList))
            {
                facesList = new List<string>();
                externalRejectedFacesDictionary.Add(externalPersonId, facesList);
            }
            facesList.Add(externalFaceId);
        }
    }
}
