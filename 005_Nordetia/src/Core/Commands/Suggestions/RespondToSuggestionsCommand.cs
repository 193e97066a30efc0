/*
 * Applies a batch of user responses to face suggestions: accepted, rejected and deleted suggestion
 * ids, plus suggestions assigned to people by name. Inside one database scope, four loops update
 * the suggested faces, delete the suggestions and register every change with the change tracker,
 * while AcceptSuggestion and RejectSuggestion collect face external ids per person name. After
 * saving, the tracker publishes and resets its changes. The collected ids then drive the
 * recognition side: templates for accepted faces, RejectSuspect for rejected ones and DeleteFaces
 * for deleted ones. The command cannot be undone, and Redo simply runs Execute again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Suggestions
{
    public class RespondToSuggestionsCommand : UndoableCommand
    {
        private static ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Resolved once in the constructor and used after the database work to attach accepted
        /// faces to their person.
        /// </summary>
        private IFaceTemplateService faceTemplateService;

        /// <summary>
        /// Person name to face external ids accepted during Execute; filled by AcceptSuggestion and
        /// read after SaveChangesAsync to build templates.
        /// </summary>
        private readonly IDictionary<string, IList<string>> personAcceptedSuggestsDictionary;
        /// <summary>
        /// Person name to face external ids rejected or deleted during Execute; filled by
        /// RejectSuggestion and sent to RejectSuspect at the end.
        /// </summary>
        private readonly IDictionary<string, IList<string>> personRejectedSuggestsDictionary;
        private long[] acceptedSuggestionIds;
        private long[] rejectedSuggestionIds;
        private long[] deletedSuggestionIds;
        /// <summary>
        /// Person name to the suggestion ids the user assigned to that name; a name with no
        /// matching person gets a new person created for it.
        /// </summary>
        private IDictionary<string, IList<long>> personAssignedSuggestionsDictionary;

        /// <summary>
        /// The arrays and dictionary are kept as the same references the caller passed in. All four
        /// must be non-null, because Execute enumerates each of them.
        /// </summary>
        public RespondToSuggestionsCommand(
            long[] acceptedSuggestionIds, long[] rejectedSuggestionIds, long[] deletedSuggestionIds,
            IDictionary<string, IList<long>> personAssignedSuggestionsDictionary)
        {
            personAcceptedSuggestsDictionary = new Dictionary<string, IList<string>>();
            personRejectedSuggestsDictionary = new Dictionary<string, IList<string>>();
            this.acceptedSuggestionIds = acceptedSuggestionIds;
            this.rejectedSuggestionIds = rejectedSuggestionIds;
            this.deletedSuggestionIds = deletedSuggestionIds;
            this.personAssignedSuggestionsDictionary = personAssignedSuggestionsDictionary;
            faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
        }

        /// <summary>
        /// Always reports false, which matches Undo doing nothing.
        /// </summary>
        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            Logger.Debug("Responding to suggestions.");
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Transaction details: {0}, {1}, {2}",
                    String.Join(", ", acceptedSuggestionIds.ToArray()),
                    String.Join(", ", rejectedSuggestionIds.ToArray()),
                    String.Join(", ", deletedSuggestionIds.ToArray()),
                    String.Join(", ", personAssignedSuggestionsDictionary.Keys.ToArray())
                );
            }

            // Services are resolved on every run rather than stored, so each Execute or Redo gets
            // them from the container at that moment.
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var suggestionsService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            var peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            var facesService = Mvx.IoCProvider.Resolve<IFaceService>();
            var faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            var existingPersonNames = new List<string>();
            var existingPersonIdsFromTransaction = new List<long>();
            var externalFaceIdsToDelete = new HashSet<string>();
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var acceptedSuggestionId in acceptedSuggestionIds)
                {
                    // A missing suggestion is skipped rather than treated as an error, so ids that
                    // are stale or repeated do no harm.
                    Suggestion acceptedSuggestion = await suggestionsService.FindAsync(acceptedSuggestionId);
                    if (acceptedSuggestion == null)
                    {
                        Logger.Trace("Suggestion id {0} not found in database. Must have been manually deleted already.",
                            acceptedSuggestionId);
                        continue;
                    }

                    Logger.Trace("acceptedSuggestion => Id: {0}, FaceId: {1}, PersonId: {2}", acceptedSuggestion.Id,
                        acceptedSuggestion.FaceId, acceptedSuggestion.PersonId);

                    // Registers the suggestion's current person as modified and as a possible
                    // orphan before the face is moved to that person.
                    await RemoveSuggestionFromImage(entityChangeTracker, peopleService, acceptedSuggestion.PersonId);

                    Face faceSuggested = await facesService.FindAsync(acceptedSuggestion.FaceId);
                    // Accepting links the face to the person the suggestion pointed at.
                    faceSuggested.PersonId = acceptedSuggestion.PersonId;
                    entityChangeTracker.AddModifiedFace(faceSuggested);
                    await facesService.UpdateAsync(faceSuggested);
                    entityChangeTracker.DeleteSuggestion(acceptedSuggestion);
                    await suggestionsService.DeleteAsync(acceptedSuggestion);
                    // The image's face-region metadata is marked dirty only when the face belongs
                    // to an image.
                    RecordFaceRegionMetadataChangeIfNecessary(entityChangeTracker, faceSuggested.NordetiaImageId);
                    
                    Person personAssigned = await peopleService.FindAsync(acceptedSuggestion.PersonId);
                    // When the person is gone, the face update and the suggestion delete still
                    // stand; only the template bookkeeping for that face is skipped.
                    if (personAssigned == null)
                    {
                        Logger.Warn("Person id {0} not found in database.", acceptedSuggestion.PersonId);
                        continue;
                    }
                    entityChangeTracker.AddModifiedPerson(personAssigned);
                    AcceptSuggestion(personAssigned.Name, faceSuggested.ExternalId);
                    existingPersonNames.Add(faceSuggested.ExternalId);
                }

                foreach (var rejectedSuggestionId in rejectedSuggestionIds)
                {
                    Suggestion rejectedSuggestion = await suggestionsService.FindAsync(rejectedSuggestionId);
                    if (rejectedSuggestion == null)
                    {
                        Logger.Trace("Suggestion id {0} not found in database. Must have been manually deleted already.", rejectedSuggestionId);
                        continue;
                    }

                    Logger.Trace("rejectedSuggestion => Id: {0}, FaceId: {1}, PersonId: {2}", rejectedSuggestion.Id, rejectedSuggestion.FaceId, rejectedSuggestion.PersonId);

                    // The face is fetched before the suggestion is removed, and its own fields are
                    // left unchanged. It is still registered as modified and updated.
                    Face faceRejected = await facesService.FindAsync(rejectedSuggestion.FaceId);
                    await RemoveSuggestionFromImage(entityChangeTracker, peopleService, rejectedSuggestion.PersonId);
                    entityChangeTracker.DeleteSuggestion(rejectedSuggestion);
                    await suggestionsService.DeleteAsync(rejectedSuggestion);

                    entityChangeTracker.AddModifiedFace(faceRejected);
                    await facesService.UpdateAsync(faceRejected);

                    Person personRejecting = await peopleService.FindAsync(rejectedSuggestion.PersonId);
                    if (personRejecting == null)
                    {
                        Logger.Warn("Person id {0} not found in database.", rejectedSuggestion.PersonId);
                        continue;
                    }
                    entityChangeTracker.AddModifiedPerson(personRejecting);
                    // Rejected faces are queued under the person's name, so the recognition side
                    // is later told this face is not that person.
                    RejectSuggestion(personRejecting.Name, faceRejected.ExternalId);
                    existingPersonNames.Add(faceRejected.ExternalId);
                }

                foreach (var deletedSuggestionId in deletedSuggestionIds)
                {
                    Suggestion deletedSuggestion = await suggestionsService.FindAsync(deletedSuggestionId);
                    if (deletedSuggestion == null)
                    {
                        Logger.Trace("Suggestion id {0} not found in database. Must have been manually deleted already.", deletedSuggestionId);
                        continue;
                    }

                    Logger.Trace("deletedSuggestion => Id: {0}, FaceId: {1}, PersonId: {2}", deletedSuggestion.Id,
                        deletedSuggestion.FaceId,
                        deletedSuggestion.PersonId);
                    Face face = await facesService.FindAsync(deletedSuggestion.FaceId);
                    await RemoveSuggestionFromImage(entityChangeTracker, peopleService, deletedSuggestion.PersonId);
                    entityChangeTracker.DeleteSuggestion(deletedSuggestion);
                    await suggestionsService.DeleteAsync(deletedSuggestion);

                    // Deleting a suggestion also unlinks the face, clears its candidate flag and
                    // marks it Deleted in the database; its removal from recognition happens later
                    // through DeleteFaces.
                    face.PersonId = null;
                    face.SuggestionCandidate = false;
                    face.Deleted = true;
                    await facesService.UpdateAsync(face);
                    entityChangeTracker.AddModifiedFace(face);

                    Person personWithSuggestions = await peopleService.FindAsync(deletedSuggestion.PersonId);
                    // Each deleted suggestion's person is looked up again here; a person no longer
                    // in the database is skipped, but the face is still removed below.
                    if (personWithSuggestions != null)
                    {
                        existingPersonIdsFromTransaction.Add(personWithSuggestions.Id);
                        RejectSuggestion(personWithSuggestions.Name, face.ExternalId);
                    }
                    // Only faces with a non-empty external id can be deleted from recognition; the
                    // HashSet also collapses duplicate ids.
                    if (!String.IsNullOrEmpty(face.ExternalId))
                    {
                        externalFaceIdsToDelete.Add(face.ExternalId);
                    }
                }

                foreach (string personName in personAssignedSuggestionsDictionary.Keys)
                {
                    // People are matched by name; a name with no existing person falls into the
                    // creation branch below.
                    Person person = await peopleService.GetPersonWithNameAsync(personName);
                    if (person == null)
                    {
                        // The new person's thumbnail comes from the face of the first suggestion
                        // in the list. If that suggestion is gone, the whole name is skipped, even
                        // when later ids exist; for example, ids [7, 9] with 7 missing leave 9
                        // untouched.
                        var firstSuggestionIdForPerson = personAssignedSuggestionsDictionary[personName].FirstOrDefault();
                        Suggestion suggestion = await suggestionsService.FindAsync(firstSuggestionIdForPerson);
                        if (suggestion == null)
                        {
                            continue;
                        }

                        Face faceSuggested = await facesService.FindAsync(suggestion.FaceId);
                        var thumbnailId = faceSuggested.ThumbnailId;
                        if (thumbnailId == null)
                        {
                            Logger.Error("Invalid thumbnail Id on suggested face.");
                            // Returns from Execute inside the scope before SaveChangesAsync, so
                            // nothing from this run is saved or published, and nothing is sent to
                            // recognition.
                            return;
                        }

                        // Create a new person and add it to the list of people coming from this transaction so they don't create another person.
                        person = peopleService.CreateNewIdentifiedPerson(personName, thumbnailId.Value);
                        await peopleService.AddAsync(person);
                        entityChangeTracker.AddNewPerson(person);
                    }
                    else
                    {
                        // An existing person is only registered as modified; faces are attached to
                        // them in the loop below.
                        entityChangeTracker.AddModifiedPerson(person);
                    }

                    //Update the faces and delete suggestions
                    var suggestionsForPerson = personAssignedSuggestionsDictionary[personName];
                    foreach (var suggestionId in suggestionsForPerson)
                    {
                        Suggestion suggestion = await suggestionsService.FindAsync(suggestionId);
                        if (suggestion == null)
                        {
                            continue;
                        }

                        Face faceSuggested = await facesService.FindAsync(suggestion.FaceId);
                        // The orphan check applies to the person the suggestion originally pointed
                        // at, which may differ from the person chosen by name.
                        await RemoveSuggestionFromImage(entityChangeTracker, peopleService, suggestion.PersonId);

                        // The face is assigned to the person found or created by name, not to the
                        // suggestion's own PersonId.
                        faceSuggested.PersonId = person.Id;
                        entityChangeTracker.AddModifiedFace(faceSuggested);
                        await facesService.UpdateAsync(faceSuggested);
                        entityChangeTracker.DeleteSuggestion(suggestion);
                        await suggestionsService.DeleteAsync(suggestion);
                        RecordFaceRegionMetadataChangeIfNecessary(entityChangeTracker, faceSuggested.NordetiaImageId);

                        AcceptSuggestion(person.Name, faceSuggested.ExternalId);
                        existingPersonNames.Add(faceSuggested.ExternalId);
                    }
                }

                // One save commits the work of all four loops together.
                await dbContextScope.SaveChangesAsync();
            }
            // Publishing happens after the scope is disposed, so it only reports changes that were
            // saved; the reset that follows clears them for the next command.
            await entityChangeTracker.PublishChangesToDataProvider();
            entityChangeTracker.ResetChanges();

            // Create templates from people with a person and faces to create from
            if (personAcceptedSuggestsDictionary.Any())
            {
                foreach (var personName in personAcceptedSuggestsDictionary.Keys)
                {
                    var faces = new List<TrackedFace>();
                    var faceExternalIds = personAcceptedSuggestsDictionary[personName].ToArray();
                    // Each accepted external id is looked up again after the save and wrapped as a
                    // tracked face for the template service.
                    foreach (var faceExternalId in faceExternalIds)
                    {
                        var faceFromDb = facesService.GetFaceWithExternalId(faceExternalId);
                        faces.Add(facesService.CreateTrackedFaceEntity(faceFromDb));
                    }

                    var person = await peopleService.GetPersonWithNameAsync(personName);
                    // Templates are set only if a person with this name still exists after the
                    // save.
                    if (person != null)
                    {
                        await faceTemplateService.SetSubjectForFaces(faces.ToArray(), person);
                    }

                    // Called for every accepted name, including those whose person lookup returned
                    // null.
                    AddExternalFacesToMonitorList(faceExternalIds);
                }
            }

            // Delete the faces from templates if we rejected them
            foreach (var personName in personRejectedSuggestsDictionary.Keys)
            {
                Logger.Debug($"Deleting templates for: {personName} for face IDs: {String.Join(", ", personRejectedSuggestsDictionary[personName])}");
                await faceRecognitionService.RejectSuspect(personName, personRejectedSuggestsDictionary[personName].ToArray());
            }
               
            // DeleteFaces is skipped when no deleted face had an external id.
            if (externalFaceIdsToDelete.Count > 0)
            {
                await faceRecognitionService.DeleteFaces(externalFaceIdsToDelete.ToArray());
            }
        }

        /// <summary>
        /// Marks the FaceRegions metadata section dirty for the given image; a null image id does
        /// nothing.
        /// </summary>
        private static void RecordFaceRegionMetadataChangeIfNecessary(IEntityChangeTracker entityChangeTracker, long? nordetiaImageId)
        {
            if (nordetiaImageId.HasValue)
            {
                entityChangeTracker.AddImageWithDirtyMetadata(nordetiaImageId.Value, MetadataSections.FaceRegions);
            }
        }

        /// <summary>
        /// For a non-null person id, marks that person as modified and as a candidate orphan in the
        /// change tracker. A null id does nothing, and a person missing from the database only logs
        /// a warning.
        /// </summary>
        private static async Task RemoveSuggestionFromImage(IEntityChangeTracker entityChangeTracker, IPeopleService peopleService, long? personId)
        {
            if (personId != null)
            {
                var personAssigned = await peopleService.FindAsync(personId.Value);

                if (personAssigned != null)
                {
                    entityChangeTracker.AddModifiedPerson(personAssigned);

                    // If a person's last suggestion is rejected or accepted, the person record is orphaned (since it has no faces) and will be removed by the change tracker
                    // However, if they have more than one suggestion, we should leave them alone because the other suggestions aren't recorded in DB
                    entityChangeTracker.AddOrphanedPersonId(personAssigned.Id);
                }
                else
                {
                    Logger.Warn("Person that a suggestion was assigned to was not found in the DB.", personId.Value);
                }
            }
        }

        /// <summary>
        /// Reruns the whole batch with the same ids. Suggestions that are no longer found are
        /// skipped by the null checks in each loop.
        /// </summary>
        public override Task Redo()
        {
            return Execute();
        }

        /// <summary>
        /// Intentionally empty; CanUndo returns false, so nothing is reverted.
        /// </summary>
        public override Task Undo()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Appends a face external id to the list for the person name, creating the list on first
        /// use. Duplicates are kept.
        /// </summary>
        private void AcceptSuggestion(string personName, string faceId)
        {
            if (!personAcceptedSuggestsDictionary.TryGetValue(personName, out IList<string> faceIds))
            {
                faceIds = new List<string>();
                personAcceptedSuggestsDictionary.Add(personName, faceIds);
            }

            faceIds.Add(faceId);
        }

        /// <summary>
        /// Same grouping as AcceptSuggestion, into the rejected dictionary. It is used for both
        /// rejected and deleted suggestions.
        /// </summary>
        private void RejectSuggestion(string personName, string faceId)
        {
            if (!personRejectedSuggestsDictionary.TryGetValue(personName, out IList<string> faceIds))
            {
                faceIds = new List<string>();
                personRejectedSuggestsDictionary.Add(personName, faceIds);
            }

            faceIds.Add(faceId);
        }
    }
}
