/*
 * An undoable command that brings faces marked Deleted back and, on undo, deletes them again. The
 * constructor takes a snapshot of the faces from NordetiaDataProvider and registers their images.
 * Execute clears each face's Deleted flag, resubmits faces of good enough quality to recognition
 * and saves everything in one scope. Undo removes the faces' suggestions, unlinks their people and
 * marks the faces deleted, then in a second scope picks new thumbnails for people whose main face
 * was removed. Both paths record their changes in IEntityChangeTracker and publish them only after
 * the database save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using MvvmCross;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.FileProcessing;
using Zejji.Entity;
using Nordetia.Core.Services.Api;

namespace Nordetia.Core.Commands.Common
{
    public class RestoreFacesCommand : BaseUndoableImagingCommand
    {
        /// <summary>
        /// Keyed by person id, this holds the provider's TrackedPerson for each person Undo
        /// touches; the ContainsKey checks keep the first entry stored for an id.
        /// </summary>
        Dictionary<long, TrackedPerson> affectedSourcePeople;
        /// <summary>
        /// Filled once in the constructor, so Execute, Undo and Redo all work on the same fixed set
        /// of faces.
        /// </summary>
        List<TrackedFace> trackedFaces = new List<TrackedFace>();
        /// <summary>
        /// Undo adds the ids of people whose thumbnail was one of the deleted faces, and Redo
        /// empties the list.
        /// </summary>
        List<long> affectedPeopleRequiringMainFace = new List<long>();
        ISuggestionService suggestionService;
        IFaceRecognitionService faceRecognitionService;

        static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every id in faceIds is looked up in NordetiaDataProvider.Faces here, so the command
        /// describes the faces as they were when it was created.
        /// </summary>
        public RestoreFacesCommand(long[] faceIds) : base()
        {
            suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            affectedSourcePeople = new Dictionary<long, TrackedPerson>();
            LoadAffectedEntities(faceIds);
        }
        
        public async override Task Execute()
        {
            logger.Debug("Execute() Begin");
            // The guard skips building the joined id strings when debug logging is off.
            if (logger.IsDebugEnabled)
            {
                logger.Debug(
                    "FaceIds => {0}, AssociatedPeopleIds => {1}",
                    string.Join(",", trackedFaces.Select(s => s.Id).ToArray()),
                    string.Join(",", trackedFaces.Select(s => s.PersonId.HasValue ? s.PersonId.Value.ToString() : "None"))
                    );
            }

            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            // Only restored faces that pass this threshold are sent back to the recognition
            // service.
            var minSubmitQuality = SettingsService.GetSettings().MinimumSubmitFaceQualityScore;
            // Updates are made with immediateCommit: false, so all restored faces are committed
            // together by the single SaveChangesAsync at the end of the scope.
            using (var dbcontextScope = DbContextScopeFactory.Create())
            {


                foreach (var trackedFace in trackedFaces)
                {
                    // Restore faces
                    var face = await FaceService.GetFaceDetails(trackedFace.Id);
                    face.Deleted = false;

                    await FaceService.UpdateAsync(face, immediateCommit: false);

                    entityChangeTracker.AddModifiedFace(face);

                    // The cast requires the face to have an image id. Marking FaceRegions dirty
                    // lets that image's face-region metadata be rewritten.
                    entityChangeTracker.AddImageWithDirtyMetadata((long)face.NordetiaImageId, MetadataSections.FaceRegions);

                    if (face.IsSuitableForRecognition(minSubmitQuality))
                    {
                        await faceRecognitionService.AddFaces(new[] { face.ExternalId });
                    }
                }
                await dbcontextScope.SaveChangesAsync();
            }
                        
            // Monitoring starts only after the database save, and only for the faces that
            // GetApiTrackedFaces returns.
            var apiTrackedFaces = GetApiTrackedFaces(trackedFaces);
            if (apiTrackedFaces.Any())
            {
                var externalFaceIds = apiTrackedFaces.Select(f => f.ExternalId).ToArray();
                faceRecognitionService.MonitorForFaceIdChanges(externalFaceIds);
            }

            // Publishing comes last so the data provider receives changes that are already saved.
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            // Execute never reads this queue, so clearing it here means the next Undo starts with
            // an empty list.
            affectedPeopleRequiringMainFace.Clear();
            return Execute();
        }

        public async override Task Undo()
        {
            logger.Debug("Undo()");
            if (logger.IsDebugEnabled)
            {
                logger.Debug(
                    "FaceIds => {0}, AssociatedPeopleIds => {1}",
                    string.Join(",", trackedFaces.Select(s => s.Id).ToArray()),
                    string.Join(",", trackedFaces.Select(s => s.PersonId.HasValue ? s.PersonId.Value.ToString() : "None"))
                    );
            }

            var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            var minFaceQuality = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;

            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            
            using (var dbcontextScope = DbContextScopeFactory.Create())
            {
                ISet<Person> peopleSubmittedForTracking = new HashSet<Person>();

                foreach (var trackedFace in trackedFaces)
                {
                    // Delete face
                    var face = await FaceService.GetFaceDetails(trackedFace.Id);
                    // A threshold of 0 removes suggestions from any face suitable for recognition,
                    // whatever its quality score.
                    if (face.IsSuitableForRecognition(0))
                    {
                        var suggestions = await suggestionService.GetSuggestionsForFace(face.Id);
                        foreach (var suggestion in suggestions)
                        {
                            // Each suggested person is marked modified and orphaned before the
                            // suggestion is deleted, so the tracker can refresh that person
                            // afterwards.
                            entityChangeTracker.AddModifiedPerson(suggestion.Person);
                            entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);

                            if (!affectedSourcePeople.ContainsKey(suggestion.Person.Id))
                                affectedSourcePeople.Add(suggestion.Person.Id, NordetiaDataProvider.People[suggestion.Person.Id]);

                            await suggestionService.DeleteAsync(suggestion, immediateCommit: false);

                            entityChangeTracker.DeleteSuggestion(suggestion);
                        }
                    }
                    
                    // PersonId is read here, before it is set to null further down; the order of
                    // these steps depends on that.
                    if (face.PersonId != null)
                    {
                        var affectedPersonId = face.PersonId.Value;
                        var person = PeopleService.Find(affectedPersonId);

                        entityChangeTracker.AddModifiedPerson(person);

                        entityChangeTracker.AddOrphanedPersonId(person.Id);

                        if (!affectedSourcePeople.ContainsKey(person.Id))
                            affectedSourcePeople.Add(person.Id, NordetiaDataProvider.People[person.Id]);

                        // The thumbnail is not replaced yet. The person is queued so a new main
                        // face can be chosen after the deletions are saved.
                        if (person.ThumbnailId.HasValue && person.ThumbnailId == trackedFace.ThumbnailId)
                            affectedPeopleRequiringMainFace.Add((long)face.PersonId);
                    }

                    if (face.Person != null)
                    {
                        entityChangeTracker.AddModifiedPerson(face.Person);

                        entityChangeTracker.AddOrphanedPersonId(face.Person.Id);
                    }

                    // Deleted is set, and the person link and suggestion-candidate flag are
                    // cleared, so the face drops out of its person and out of future suggestions.
                    face.Deleted = true;
                    face.PersonId = null;
                    face.SuggestionCandidate = false;
                    await FaceService.UpdateAsync(face, immediateCommit: false);

                    entityChangeTracker.AddModifiedFace(face);
                    
                    entityChangeTracker.AddImageWithDirtyMetadata((long)face.NordetiaImageId, MetadataSections.FaceRegions);

                }

                await dbcontextScope.SaveChangesAsync();
            }

            // The queued people get a new main face in a separate scope, after the deletes are
            // saved, so the choice cannot fall on a face that was just deleted.
            if (affectedPeopleRequiringMainFace.Any())
            {
                using (var dbContextScope = DbContextScopeFactory.Create())
                {
                    foreach (var affectedPersonId in affectedPeopleRequiringMainFace)
                    {
                        await PeopleService.UpdateThumbnail(affectedPersonId);
                        // The person is read again after UpdateThumbnail, so the tracker holds the
                        // new thumbnail.
                        entityChangeTracker.UpdateModifiedPerson(await PeopleService.FindAsync(affectedPersonId));
                    }

                    await dbContextScope.SaveChangesAsync();
                }
            }

            var apiTrackedFaces = GetApiTrackedFaces(trackedFaces);
            if (apiTrackedFaces.Any())
            {
                var externalFaceIds = apiTrackedFaces.Select(f => f.ExternalId).ToArray();
                // Faces are deleted from the recognition service only after both database scopes
                // have been saved.
                await FaceRecognitionService.DeleteFaces(externalFaceIds);
            }

            await entityChangeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// .Value requires every face to have an image id. For example, faces on images 5, 5 and 9
        /// register the images [5, 9].
        /// </summary>
        void LoadAffectedEntities(long[] faceIds)
        {
            foreach (var faceId in faceIds)
                trackedFaces.Add(NordetiaDataProvider.Faces[faceId]);

            var imageIds = trackedFaces.Select(s => s.NordetiaImageId.Value).Distinct();
            SetAffectedImages(imageIds.ToArray());
        }
    }
}
