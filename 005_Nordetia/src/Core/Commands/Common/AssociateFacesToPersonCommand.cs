/*
 * Assigns a set of faces to the person with a given name, creating that person when the name is
 * not found, and can reverse the assignment. Execute splits the faces into API-tracked and
 * non-tracked groups and moves each face to the target person. Along the way it deletes the face's
 * suggestions, snapshots each former owner for undo and refreshes thumbnails that former owners
 * lost. It then publishes the recorded changes through the entity change tracker and updates the
 * external subjects. Undo reads the state Execute left in the private fields (faces, owner
 * snapshots, rejected suspects, target id), so it is only meaningful after Execute. Redo clears
 * the face list and snapshots and runs Execute again.
 */
using Nordetia.Core.Models;
using System.Collections.Generic;
using System.Linq;
using NLog;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Enums;
using MvvmCross;
using Nordetia.Core.Services.FileProcessing;
using System;
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.Entities.Interfaces;

namespace Nordetia.Core.Commands.Common
{
    /// <summary>
    /// Undoable imaging command whose Execute, Undo and Redo share the private fields below.
    /// </summary>
    public class AssociateFacesToPersonCommand : BaseUndoableImagingCommand
    {
        private static ILogger Logger = LogManager.GetCurrentClassLogger();

        private IRecentlyUsedPeopleService _recentlyUsedPeopleService;
        private ISuggestionService _suggestionService;
        private IFaceTemplateService _faceTemplateService;

        /// <summary>
        /// Faces read from NordetiaDataProvider at the start of Execute, before their PersonId is
        /// changed; Undo uses their PersonId as the owner to restore.
        /// </summary>
        private List<TrackedFace> _facesWereWorkedWith = new List<TrackedFace>();
        /// <summary>
        /// Keyed by the former owner's person id; holds the TrackedPerson taken from
        /// NordetiaDataProvider.People the first time that owner is met, used by Undo to restore
        /// thumbnails and rebuild deleted owners.
        /// </summary>
        private Dictionary<long, TrackedPerson> _previousThumbnailIdsAndFaceIds = new Dictionary<long, TrackedPerson>();
        /// <summary>
        /// External ids of faces in the same images that were rejected as suspects for the target
        /// person; Undo passes them to UndoRejectSuspect.
        /// </summary>
        private List<string> _facesNonIdentities = new List<string>();
        /// <summary>
        /// Id of the target person, whether it was found or newly created; set before any face is
        /// updated.
        /// </summary>
        private long _createdPersonId;
        private long[] _faceIdsToAssociate;
        private string _personName;

        /// <summary>
        /// Services come from the MvvmCross IoC container; the faceIds array is kept as a
        /// reference, not copied.
        /// </summary>
        public AssociateFacesToPersonCommand(long[] faceIds, string personName)
        {
            _recentlyUsedPeopleService = Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();
            _suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            _faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
            _faceIdsToAssociate = faceIds;
            _personName = personName;
        }

        public override async Task Execute()
        {
            Logger.Debug(nameof(Execute));
            Logger.Debug($"Execute association of {string.Join(",", _faceIdsToAssociate)} to {_personName}");

            // An empty id array makes Execute do nothing: no affected images, no person created,
            // nothing published.
            if (_faceIdsToAssociate.Any())
            {
                foreach (var faceId in _faceIdsToAssociate)
                    _facesWereWorkedWith.Add(NordetiaDataProvider.Faces[faceId]);

                // Assumes every face has an image id, since .Value on a null one throws; faces
                // from the same image give a single id, e.g. three faces in two images give two
                // ids.
                var imageIds = _facesWereWorkedWith.Select(x => x.NordetiaImageId.Value).Distinct();

                // Images needs to have the metadata updated, regardless if faces comes from the api or not.
                SetAffectedImages(imageIds.ToArray());

                var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

                // Both groups are computed before any face changes, so the split reflects the
                // state before the association.
                var apiTrackedFaces = GetApiTrackedFaces(_facesWereWorkedWith);
                var facesNotApiTracked = GetFacesNotApiTracked(_facesWereWorkedWith);
                // A null result means no person has this name, which leads to creating one.
                var targetPerson = await PeopleService.GetPersonWithNameAsync(_personName);

                if (targetPerson == null)
                {
                    using (var dbContextScope = DbContextScopeFactory.Create())
                    {
                        // The first face that has a ThumbnailId becomes the new person's
                        // thumbnail. If no face has one, the person starts without a thumbnail.
                        var identifier = _facesWereWorkedWith.FirstOrDefault(f => f.ThumbnailId != null)?.ThumbnailId;
                        targetPerson = PeopleService.CreateNewIdentifiedPerson(_personName, identifier);
                        await PeopleService.AddAsync(targetPerson);
                        await dbContextScope.SaveChangesAsync();
                    }

                    // This is extremely important that the dbcontext scope is closed before
                    // the entity change tracker track the changes,
                    // otherwise it risk casusing nordetia to freeze when Saving image changes
                    entityChangeTracker.AddNewPerson(targetPerson);
                }

                // Holds the id of either the existing person or the one just saved, so an existing
                // name reuses that person's id.
                _createdPersonId = targetPerson.Id;

                _recentlyUsedPeopleService.AddPerson(_createdPersonId, targetPerson.Name);

                // Create/update faces in repo
                if (facesNotApiTracked.Any())
                    await ExecutePersonUpdate(entityChangeTracker, facesNotApiTracked, targetPerson);

                // Non-tracked faces are processed first, then API-tracked ones, each batch in its
                // own scope with its own save.
                if (apiTrackedFaces.Any())
                    await ExecutePersonUpdate(entityChangeTracker, apiTrackedFaces, targetPerson);

                // Update person data in repo
                await entityChangeTracker.PublishChangesToDataProvider();
                // Reset only after publishing; resetting first would drop the recorded changes
                // before they reached the data provider.
                entityChangeTracker.ResetChanges();

                // Update external subjects
                if (apiTrackedFaces.Any())
                {
                    // Faces are read again from NordetiaDataProvider after publishing, so the list
                    // carries the new PersonId; an id no longer present adds null.
                    List<TrackedFace> linkedFaces = new List<TrackedFace>();

                    foreach (var faceId in _faceIdsToAssociate)
                    {
                        linkedFaces.Add(NordetiaDataProvider.Faces.Where(x => x.Key == faceId).Select(x => x.Value).FirstOrDefault());
                    }

                    apiTrackedFaces = GetApiTrackedFaces(linkedFaces);

                    await _faceTemplateService.SetSubjectForFaces(apiTrackedFaces, targetPerson, false);

                    // The external ids are handed to the monitor list so later changes to these
                    // faces are followed.
                    AddExternalFacesToMonitorList(apiTrackedFaces.Select(x => x.ExternalId).ToArray());
                }
            }
        }

        public override async Task Redo()
        {
            // Execute appends to this list and adds owner snapshots only for new keys, so without
            // clearing, faces would repeat and stale snapshots would survive.
            _facesWereWorkedWith.Clear();
            _previousThumbnailIdsAndFaceIds.Clear();

            await Execute();
        }

        public override async Task Undo()
        {
            // These faces are the copies read before association, so their PersonId is the owner
            // to go back to.
            var apiTrackedFaces = GetApiTrackedFaces(_facesWereWorkedWith);
            var facesNotApiTracked = GetFacesNotApiTracked(_facesWereWorkedWith);

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // Same order as Execute: non-tracked faces first, then API-tracked faces.
            if (facesNotApiTracked.Any())
                await ExecutePersonUndo(entityChangeTracker, facesNotApiTracked);

            if (apiTrackedFaces.Any())
                await ExecutePersonUndo(entityChangeTracker, apiTrackedFaces);

            // Can't undo ThumbnailIds unless they are associated with TrackedPerson during Execute.
            // This means that undoing Thumbnail Id only works for people that are already in the database.
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var previousPerson in _previousThumbnailIdsAndFaceIds.Values)
                {
                    var personInRepo = await PeopleService.FindAsync(previousPerson.Id);

                    // Restored only when both thumbnails exist and differ; e.g. saved 7 and
                    // current 9 sets it back to 7, while a saved null leaves the current one as it
                    // is.
                    if (personInRepo.ThumbnailId != null && previousPerson.ThumbnailId != null && personInRepo.ThumbnailId.Value != previousPerson.ThumbnailId.Value)
                    {
                        personInRepo.ThumbnailId = previousPerson.ThumbnailId.Value;
                        entityChangeTracker.UpdateModifiedPerson(personInRepo);
                        await PeopleService.UpdateAsync(personInRepo);
                    }
                }

                await dbContextScope.SaveChangesAsync();
            }

            // Update person data in repo
            await entityChangeTracker.PublishChangesToDataProvider();

            // For each API face, the external subject is kept when the restored owner exists and
            // has a name; otherwise, as for a face with no owner, it is reset.
            if (apiTrackedFaces.Any())
            {
                // Read-only scope because this loop only looks people up and changes nothing in
                // the repository.
                using (var dbContextScope = DbContextScopeFactory.CreateReadOnly())
                {
                    foreach (var face in apiTrackedFaces)
                    {
                        if (face.PersonId != null)
                        {
                            var personInRepo = PeopleService.Find(face.PersonId.Value);

                            if (personInRepo == null || string.IsNullOrEmpty(personInRepo.Name))
                                await FaceRecognitionService.ResetSubject(new[] { face.ExternalId });
                        }
                        else
                            await FaceRecognitionService.ResetSubject(new[] { face.ExternalId });
                    }
                }

                AddExternalFacesToMonitorList(apiTrackedFaces.Select(x => x.ExternalId).ToArray());
            }
        }

        /// <summary>
        /// Moves the given faces to targetPerson while recording every touched person, face,
        /// suggestion and image in the tracker; owners that lose their thumbnail face are refreshed
        /// afterwards.
        /// </summary>
        private async Task ExecutePersonUpdate(IEntityChangeTracker entityChangeTracker, TrackedFace[] trackedFaces, Person targetPerson)
        {
            Logger.Debug("Updating person for {0} faces", trackedFaces.Length);

            entityChangeTracker.AddModifiedPerson(targetPerson);

            // Filled inside the first scope and handled in a second scope, so the face moves are
            // saved before thumbnails are recomputed.
            var personIdsWithLostThumbnail = new List<long>();

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var face in trackedFaces)
                {
                    // remove suggestions.
                    if (face.IsSuitableForRecognition())
                    {
                        var suggestions = await _suggestionService.GetSuggestionsForFace(face.Id);

                        foreach (var suggestion in suggestions)
                        {
                            entityChangeTracker.AddModifiedPerson(suggestion.Person);
                            entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id); // must be removed even if it belongs to a deleteted person

                            await _suggestionService.DeleteAsync(suggestion);
                            entityChangeTracker.DeleteSuggestion(suggestion);
                        }
                    }

                    // The person the face belonged to may lose its thumbnail face.
                    if (face.PersonId != null)
                    {
                        var personId = face.PersonId.Value;
                        var conflictedPerson = await PeopleService.FindAsync(personId);

                        // Example: the former owner's thumbnail is 42 and this face's thumbnail is
                        // 42, so that owner is queued for a new thumbnail; a null on either side
                        // skips it.
                        if (conflictedPerson.ThumbnailId != null && face.ThumbnailId != null && conflictedPerson.ThumbnailId.Value == face.ThumbnailId.Value)
                            personIdsWithLostThumbnail.Add(personId);

                        // Update modified conflicted person.
                        entityChangeTracker.AddModifiedPerson(conflictedPerson);
                        entityChangeTracker.AddOrphanedPersonId(conflictedPerson.Id); // the faces on this person will be updated with new person but still need to count again as the person id is now removed forever. (happens to)

                        // Only the first snapshot per owner is kept, so a second face from the
                        // same owner cannot overwrite the state taken before this command changed
                        // anything.
                        if (!_previousThumbnailIdsAndFaceIds.ContainsKey(personId))
                            _previousThumbnailIdsAndFaceIds.Add(personId, NordetiaDataProvider.People[personId]); // save for undo
                    }

                    // Update face data in repo
                    var face2Update = FaceService.Find(face.Id);
                    // Both overloads set PersonId to the target here, whatever the face's former
                    // owner was.
                    face2Update.PersonId = targetPerson.Id;

                    await FaceService.UpdateAsync(face2Update);
                    entityChangeTracker.AddModifiedFace(face2Update);

                    // Update modified image metadata
                    if (face2Update.NordetiaImageId != null)
                    {
                        entityChangeTracker.AddImageWithDirtyMetadata(face2Update.NordetiaImageId.Value, MetadataSections.FaceRegions);

                        // Other faces in the same image can't be the target person, reject those suggestions.
                        var suggestionsForImage = (await _suggestionService.GetSuggestionsForImage(face2Update.NordetiaImageId.Value)).Where(x => x.PersonId == _createdPersonId && x.FaceId != face2Update.Id);

                        if (suggestionsForImage.Any())
                        {
                            foreach (var suggestion in suggestionsForImage)
                            {
                                // Only faces suitable for recognition are rejected at the
                                // recognition service and recorded for undo; other suggestions are
                                // kept.
                                if (suggestion.Face.IsSuitableForRecognition())
                                {
                                    await FaceRecognitionService.RejectSuspect(targetPerson.Name, new[] { suggestion.Face.ExternalId });

                                    _suggestionService.Delete(suggestion);
                                    entityChangeTracker.DeleteSuggestion(suggestion);
                                    _facesNonIdentities.Add(suggestion.Face.ExternalId);
                                }
                            }
                        }
                    }
                }

                await dbContextScope.SaveChangesAsync();
            }

            // Update thumbnails of people that lost their thumbnail face
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                // Calls the single-person overload below for each owner that lost its thumbnail
                // face.
                foreach (var personId in personIdsWithLostThumbnail)
                    await ExecutePersonUpdate(entityChangeTracker, personId);

                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Asks PeopleService to choose a new thumbnail for the person; a null result means nothing
        /// to record in the tracker.
        /// </summary>
        private async Task ExecutePersonUpdate(IEntityChangeTracker entityChangeTracker, long personId)
        {
            // The returned id is only checked for null; the person is read again to get its
            // updated state.
            var newThumbnailId = await PeopleService.UpdateThumbnail(personId);

            if (newThumbnailId != null)
            {
                var personToUpdate = await PeopleService.FindAsync(personId);

                entityChangeTracker.UpdateModifiedPerson(personToUpdate);
            }
        }

        private async Task ExecutePersonUndo(IEntityChangeTracker entityChangeTracker, TrackedFace[] trackedFaces)
        {
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                // Looks up the target by _createdPersonId and records it as modified and orphaned,
                // so its face count is recomputed after its faces leave.
                var personToUpdate = PeopleService.Find(_createdPersonId);
                entityChangeTracker.AddModifiedPerson(personToUpdate);
                entityChangeTracker.AddOrphanedPersonId(personToUpdate.Id); // Counting this but person is deleted.

                foreach (var face in trackedFaces)
                {
                    var faceToUpdate = FaceService.Find(face.Id);

                    if (face.PersonId != null)
                    {
                        var originalPerson = PeopleService.Find(face.PersonId.Value);

                        // A former owner missing from the repository is rebuilt from its snapshot,
                        // as unidentified (keeping its cluster id) or as identified with name and
                        // thumbnail.
                        if (originalPerson == null)
                        {
                            var trackedPerson = _previousThumbnailIdsAndFaceIds[face.PersonId.Value];

                            if (trackedPerson.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                                originalPerson = PeopleService.CreateNewUnidentifiedPerson(trackedPerson.ExternalClusterId);
                            else
                                originalPerson = PeopleService.CreateNewIdentifiedPerson(trackedPerson.Name, trackedPerson.ThumbnailId);

                            // The rebuilt person is given the former id so the face's restored
                            // PersonId points at it again.
                            originalPerson.Id = face.PersonId.Value;

                            await PeopleService.AddAsync(originalPerson);
                            entityChangeTracker.AddNewPerson(originalPerson);
                        }
                        else
                        {
                            entityChangeTracker.AddModifiedPerson(originalPerson);
                        }

                        // Faces that had no owner before association are set back to no person.
                        faceToUpdate.PersonId = face.PersonId.Value; // revert to original personId
                    }
                    else
                        faceToUpdate.PersonId = null;

                    // Update face data in repo
                    faceToUpdate.SuggestionCandidate = false;

                    await FaceService.UpdateAsync(faceToUpdate);
                    entityChangeTracker.AddModifiedFace(faceToUpdate);

                    // Update modified image metadata
                    if (faceToUpdate.NordetiaImageId != null)
                        entityChangeTracker.AddImageWithDirtyMetadata(faceToUpdate.NordetiaImageId.Value, MetadataSections.FaceRegions);
                }

                // Suspects rejected during Execute are reinstated at the recognition service
                // before the scope saves.
                if (_facesNonIdentities.Any())
                    await FaceRecognitionService.UndoRejectSuspect(_facesNonIdentities.ToArray());

                await dbContextScope.SaveChangesAsync();
            }
        }
    }
}
