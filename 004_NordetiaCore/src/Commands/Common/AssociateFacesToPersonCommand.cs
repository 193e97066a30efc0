/*
 * Assigns a set of faces to a person found by name, and creates an identified person when no one
 * has that name. The assignment can be undone and redone. Execute snapshots the faces from
 * NordetiaDataProvider and runs faces not tracked by the recognition API through
 * ExecuteTrackedFaces before API-tracked ones. It then publishes the tracker's changes and pushes
 * the new subject for the API faces to the face template service. ExecuteTrackedFaces fills
 * displacedPeople and rejectedSuspectFaceIds, and Undo reads these together with affectedFaces and
 * targetPersonId, so Undo has to follow an Execute on the same instance.
 */
using System.Linq;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using NLog;
using MvvmCross;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    public class AssociateFacesToPersonCommand : BaseUndoableImagingCommand
    {
        private IRecentlyUsedPeopleService recentlyUsedPeopleService;
        private ISuggestionService suggestionService;
        private IFaceTemplateService faceTemplateService;

        /// <summary>
        /// Faces as read from the data provider before any change; their PersonId is the owner that
        /// Undo puts back.
        /// </summary>
        List<TrackedFace> affectedFaces = new List<TrackedFace>();
        /// <summary>
        /// Snapshot of each previous owner, keyed by person id and taken only on its first
        /// displacement, so a second face from the same person keeps the first copy; Undo uses it
        /// to recreate a person that is gone and to restore a replaced thumbnail.
        /// </summary>
        Dictionary<long, TrackedPerson> displacedPeople = new Dictionary<long, TrackedPerson>();
        /// <summary>
        /// External ids of faces whose suggestion for the target person was rejected as a suspect;
        /// Undo hands them back through UndoRejectSuspect.
        /// </summary>
        List<string> rejectedSuspectFaceIds = new List<string>();

        /// <summary>
        /// Set in Execute once the person is found or created; UndoTrackedFaces reloads the target
        /// person from it.
        /// </summary>
        long targetPersonId;
        long[] faceIds;
        string personName;

        public AssociateFacesToPersonCommand(long[] faceIds, string personName)
        {
            this.recentlyUsedPeopleService = Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();
            this.suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            this.faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();

            this.faceIds = faceIds;
            this.personName = personName;
        }

        public override async System.Threading.Tasks.Task Execute()
        {
            logger.Debug("Execute() Begin");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AssociateFacesToPersonCommand: faceIds => {0}, personName => {1}", string.Join(",", faceIds), personName);
            }

            // An empty selection changes nothing and sets no affected images, so targetPersonId
            // stays unset.
            if (!faceIds.Any())
                return;

            // The snapshots are taken before anything is written, so they still hold each face's
            // prior owner.
            foreach (var faceId in faceIds)
                affectedFaces.Add(NordetiaDataProvider.Faces[faceId]);
            // Affected images come from the faces, de-duplicated: three faces on images 5, 5 and 9
            // give {5, 9}. Reading NordetiaImageId.Value needs every selected face to have an
            // image.
            SetAffectedImages(affectedFaces.Select(f => f.NordetiaImageId.Value).Distinct().ToArray());

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // The base helpers split the faces by whether the recognition API tracks them, and
            // each group is handled separately below.
            TrackedFace[] apiTrackedFaces = GetApiTrackedFaces(affectedFaces);
            TrackedFace[] nonApiTrackedFaces = GetFacesNotApiTracked(affectedFaces);

            // Lookup is by name, so an existing person with that name receives the faces instead
            // of a new one being created.
            var person = await PeopleService.GetPersonWithNameAsync(personName);
            if (person == null)
            {
                using (var dbContextScope = DbContextScopeFactory.Create())
                {
                    // A new person takes the thumbnail of the first selected face that has one; if
                    // none of the faces has a thumbnail the person starts without one.
                    var thumbnailId = affectedFaces.FirstOrDefault(f => f.ThumbnailId.HasValue)?.ThumbnailId;
                    person = PeopleService.CreateNewIdentifiedPerson(personName, thumbnailId);
                    await PeopleService.AddAsync(person, false);
                    // The save goes through SqliteBusyRetry, and person.Id is read only after it.
                    await SqliteBusyRetry.RunAsync(() => dbContextScope.SaveChangesAsync(), logger, "AssociateFacesToPersonCommand CreatePerson");
                }

                entityChangeTracker.AddNewPerson(person);
            }
            this.targetPersonId = person.Id;

            recentlyUsedPeopleService.AddPerson(this.targetPersonId, person.Name);

            // Non-API faces are written first; each group gets its own save scopes inside
            // ExecuteTrackedFaces.
            if (nonApiTrackedFaces.Any())
            {
                await ExecuteTrackedFaces(entityChangeTracker, nonApiTrackedFaces, person);
            }

            if (apiTrackedFaces.Any())
            {
                await ExecuteTrackedFaces(entityChangeTracker, apiTrackedFaces, person);
            }

            // The recorded changes from both groups are published in one step and then cleared
            // from the tracker.
            await entityChangeTracker.PublishChangesToDataProvider();
            entityChangeTracker.ResetChanges();
            
            if (apiTrackedFaces.Any())
            {
                var updatedFaces = new List<TrackedFace>();
                // Faces are read again from the provider after publishing, so the template service
                // gets the updated entries; an id missing from the provider yields null here.
                foreach (var faceId in faceIds)
                {
                    updatedFaces.Add(NordetiaDataProvider.Faces.Where(f => f.Key == faceId).Select(f => f.Value).FirstOrDefault());
                }

                apiTrackedFaces = GetApiTrackedFaces(updatedFaces);
                await faceTemplateService.SetSubjectForFaces(apiTrackedFaces, person, false, true);
                AddExternalFacesToMonitorList(apiTrackedFaces.Select(f => f.ExternalId).ToArray());
            }
        }

        public override Task Redo()
        {
            // Snapshots from the last run are dropped so Execute reads the current owners again.
            affectedFaces.Clear();
            displacedPeople.Clear();

            return Execute();
        }

        public override async Task Undo()
        {
            // Undo works from the pre-change snapshots in affectedFaces and keeps Execute's order
            // of non-API faces first, then API faces.
            TrackedFace[] apiTrackedFaces = GetApiTrackedFaces(affectedFaces);
            TrackedFace[] nonApiTrackedFaces = GetFacesNotApiTracked(affectedFaces);
            
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            if (nonApiTrackedFaces.Any())
            {
                await UndoTrackedFaces(entityChangeTracker, nonApiTrackedFaces);
            }

            if (apiTrackedFaces.Any())
            {
                await UndoTrackedFaces(entityChangeTracker, apiTrackedFaces);
            }

            using (var dbContext = DbContextScopeFactory.Create())
            {
                // Once the faces are back, each displaced person whose thumbnail changed during
                // Execute gets its old thumbnail back. Example: person 7 had thumbnail 40, which
                // was the moved face's thumbnail, so Execute chose 55; 55 differs from 40 here,
                // and 40 is restored. If either value is null, the person is left as it is.
                foreach (var displacedPerson in displacedPeople.Values)
                {
                    var updatedDisplacedPerson = await PeopleService.FindAsync(displacedPerson.Id);

                    var originalPersonThumbnailId = displacedPerson.ThumbnailId;
                    var newPersonThumbnailId = updatedDisplacedPerson.ThumbnailId;

                    if (newPersonThumbnailId.HasValue
                        && originalPersonThumbnailId.HasValue
                        && newPersonThumbnailId.Value != originalPersonThumbnailId.Value)
                    {
                        updatedDisplacedPerson.ThumbnailId = originalPersonThumbnailId.Value;
                        entityChangeTracker.UpdateModifiedPerson(updatedDisplacedPerson);
                        await PeopleService.UpdateAsync(updatedDisplacedPerson, false);
                    }
                }

                await SqliteBusyRetry.RunAsync(() => dbContext.SaveChangesAsync(), logger, "AssociateFacesToPersonCommand UndoThumbnails");
            }

            await entityChangeTracker.PublishChangesToDataProvider();

            // An API face is reset with the recognition service when it had no owner, or when its
            // restored owner is missing or has no name. Faces back with a named person keep their
            // subject.
            if (apiTrackedFaces.Any())
            {
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    foreach (var trackedFace in apiTrackedFaces)
                    {
                        if (trackedFace.PersonId.HasValue)
                        {
                            var person = PeopleService.Find(trackedFace.PersonId.Value);
                            if (person == null || string.IsNullOrEmpty(person.Name))
                                await FaceRecognitionService.ResetSubject(new string[] { trackedFace.ExternalId });
                        }
                        else
                            await FaceRecognitionService.ResetSubject(new string[] { trackedFace.ExternalId });
                    }
                }
                AddExternalFacesToMonitorList(apiTrackedFaces.Select(f => f.ExternalId).ToArray());
            }
        }

        /// <summary>
        /// Applies the assignment for one group in two save scopes. The first moves the faces and
        /// clears suggestions. The second picks new thumbnails for previous owners whose thumbnail
        /// belonged to a moved face, so thumbnails change only after the faces are saved.
        /// </summary>
        async Task ExecuteTrackedFaces(IEntityChangeTracker entityChangeTracker, TrackedFace[] trackedFaces, Person targetPerson)
        {
            logger.Debug("ExecuteNonApiTrackedFaces({0} faces)", trackedFaces.Length);

            entityChangeTracker.AddModifiedPerson(targetPerson);

            var peopleRequiringNewThumbnail = new List<long>();
            
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var trackedFace in trackedFaces)
                {
                    // Only for a face that passes the quality check against the configured minimum
                    // score are all its suggestions deleted, with each suggested person marked
                    // modified and orphaned in the tracker.
                    if (trackedFace.IsSuitableForRecognition(SettingsService.GetSettings().MinimumSubmitFaceQualityScore))
                    {
                        foreach (var suggestion in await suggestionService.GetSuggestionsForFace(trackedFace.Id))
                        {
                            entityChangeTracker.AddModifiedPerson(suggestion.Person);
                            entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);
                            await suggestionService.DeleteAsync(suggestion, false);
                            entityChangeTracker.DeleteSuggestion(suggestion);
                        }
                    }

                    if (trackedFace.PersonId.HasValue)
                    {
                        var originalFacePersonId = trackedFace.PersonId.Value;
                        var displacedPerson = await PeopleService.FindAsync(originalFacePersonId);

                        if (displacedPerson.ThumbnailId.HasValue 
                            && trackedFace.ThumbnailId.HasValue 
                            && displacedPerson.ThumbnailId.Value == trackedFace.ThumbnailId.Value)
                        {
                            // displaced person's thumbnail is the same as the new face person's thumbnail
                            // we must update displaced person's thumbnail to prevent referential integrity constraints
                            peopleRequiringNewThumbnail.Add(originalFacePersonId);
                        }

                        entityChangeTracker.AddModifiedPerson(displacedPerson);
                        entityChangeTracker.AddOrphanedPersonId(displacedPerson.Id);
                        if (!displacedPeople.ContainsKey(originalFacePersonId))
                            displacedPeople.Add(originalFacePersonId, NordetiaDataProvider.People[originalFacePersonId]);
                    }

                    // The face is reloaded from FaceService and pointed at the target person;
                    // nothing is written until the scope's save below.
                    var face = FaceService.Find(trackedFace.Id);
                    face.PersonId = targetPerson.Id;
                    await FaceService.UpdateAsync(face, false);

                    entityChangeTracker.AddModifiedFace(face);
                    if (face.NordetiaImageId.HasValue)
                    {
                        entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, Repository.Enums.MetadataSections.FaceRegions);

                        // Other faces in the same image that are suggested as the target person
                        // are collected. Each one that passes the quality check is rejected as a
                        // suspect with the recognition service, its suggestion is deleted and its
                        // external id is kept for Undo. Faces that fail the check keep their
                        // suggestion.
                        var otherSuggestions = (await suggestionService.GetSuggestionsForImage(face.NordetiaImageId.Value)).Where(s => (s.PersonId == targetPersonId && s.FaceId != face.Id));
                        if (otherSuggestions.Any())
                        {
                            foreach (var suggestion in otherSuggestions)
                            {
                                if (suggestion.Face.IsSuitableForRecognition(SettingsService.GetSettings().MinimumSubmitFaceQualityScore))
                                {
                                    await FaceRecognitionService.RejectSuspect(targetPerson.Name, new string[] { suggestion.Face.ExternalId });
                                    suggestionService.Delete(suggestion);
                                    entityChangeTracker.DeleteSuggestion(suggestion);
                                    rejectedSuspectFaceIds.Add(suggestion.Face.ExternalId);
                                }
                            }
                        }
                    }
                }

                await SqliteBusyRetry.RunAsync(() => dbContextScope.SaveChangesAsync(), logger, "AssociateFacesToPersonCommand AssignFaces");
            }

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var personId in peopleRequiringNewThumbnail)
                {
                    await UpdatePersonThumbnail(entityChangeTracker, personId);
                }

                await SqliteBusyRetry.RunAsync(() => dbContextScope.SaveChangesAsync(), logger, "AssociateFacesToPersonCommand UpdateThumbnails");
            }
        }

        /// <summary>
        /// Asks PeopleService to pick a new thumbnail; the reloaded person goes to the tracker only
        /// when a thumbnail was actually set.
        /// </summary>
        async Task UpdatePersonThumbnail(IEntityChangeTracker entityChangeTracker, long personId)
        {
            var updatedPersonThumbnailId = await PeopleService.UpdateThumbnail(personId);
            if (updatedPersonThumbnailId.HasValue)
            {
                var person = await PeopleService.FindAsync(personId);
                entityChangeTracker.UpdateModifiedPerson(person);
            }
        }

        /// <summary>
        /// Puts each face back with its snapshot owner, or with no owner when it had none, and
        /// clears its suggestion-candidate flag. The target person is marked modified and orphaned
        /// once per call.
        /// </summary>
        async Task UndoTrackedFaces(IEntityChangeTracker entityChangeTracker, TrackedFace[] trackedFaces)
        {
            using (var dbContext = DbContextScopeFactory.Create())
            {
                var targetPerson = PeopleService.Find(targetPersonId);
                entityChangeTracker.AddModifiedPerson(targetPerson);
                entityChangeTracker.AddOrphanedPersonId(targetPerson.Id);
                
                foreach (var trackedFace in trackedFaces)
                {
                    var face = FaceService.Find(trackedFace.Id);

                    if (trackedFace.PersonId.HasValue)
                    {
                        var person = PeopleService.Find(trackedFace.PersonId.Value);
                        // A previous owner that no longer exists is recreated with its old id from
                        // the snapshot, as unidentified or identified as it was; an identified one
                        // keeps the thumbnail it had, or none.
                        if (person == null)
                        {
                            // A previous owner that no longer exists is read from displacedPeople,
                            // which Execute fills for every face that had an owner.
                            var displacedPerson = displacedPeople[trackedFace.PersonId.Value];

                            if (displacedPerson.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                                person = PeopleService.CreateNewUnidentifiedPerson(displacedPerson.ExternalClusterId);
                            else
                                person = PeopleService.CreateNewIdentifiedPerson(displacedPerson.Name, displacedPerson.ThumbnailId);
                            // The snapshot's id is reused so the face points back to the same
                            // person id it had.
                            person.Id = trackedFace.PersonId.Value;

                            await PeopleService.AddAsync(person, false);
                            entityChangeTracker.AddNewPerson(person);
                        }
                        else
                        {
                            entityChangeTracker.AddModifiedPerson(person);
                        }
                        face.PersonId = trackedFace.PersonId.Value;
                    }
                    else
                        face.PersonId = null;

                    face.SuggestionCandidate = false;
                    await FaceService.UpdateAsync(face, false);
                    entityChangeTracker.AddModifiedFace(face);
                    if (face.NordetiaImageId.HasValue)
                        entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, Repository.Enums.MetadataSections.FaceRegions);
                }

                // The suspects rejected during Execute are restored with the recognition service
                // before the save.
                if (rejectedSuspectFaceIds.Any())
                {
                    await FaceRecognitionService.UndoRejectSuspect(rejectedSuspectFaceIds.ToArray());
                }

                await SqliteBusyRetry.RunAsync(() => dbContext.SaveChangesAsync(), logger, "AssociateFacesToPersonCommand UndoFaces");
            }
        }

        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

    }
}
