/*
 * Detaches a set of faces from the people they belong to as an undoable command, and relinks them
 * on undo. Execute snapshots each face and each distinct former person, clears the face's person
 * link, and saves. A second scope then refreshes thumbnails for people whose thumbnail was one of
 * the detached faces. All changes are gathered in an entity change tracker and published after the
 * saves, and qualifying faces have their recognition subject reset. Undo replays the snapshots to
 * relink faces and put old thumbnails back, and Redo empties the snapshot lists before running
 * Execute again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.ComputerVision;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common
{
    public class DisassociateFacesCommand : BaseUndoableImagingCommand
    {
        private static readonly ILogger LogService = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Snapshots taken before each face is modified, so they keep the original PersonId that
        /// Undo relinks to.
        /// </summary>
        private readonly List<TrackedFace> _allAffectedFaces;
        /// <summary>
        /// One snapshot per distinct former person, taken before any thumbnail change; Undo reads
        /// its ThumbnailId to restore the thumbnail.
        /// </summary>
        private readonly List<TrackedPerson> _allAffectedPeople;
        /// <summary>
        /// Ids of people whose ThumbnailId equalled the ThumbnailId of a detached face; only these
        /// get a thumbnail refresh and a thumbnail restore.
        /// </summary>
        private readonly List<long> _allDeletedPersonIds;
        private readonly IFaceTemplateService _faceTemplateService;
        private readonly ISuggestionService _suggestionService;
        private readonly long[] _faceIds;

        /// <summary>
        /// The ids are kept as given; the two services are resolved from the container once per
        /// command instance.
        /// </summary>
        public DisassociateFacesCommand(long[] faceIds)
        {
            _allAffectedFaces = new List<TrackedFace>();
            _allAffectedPeople = new List<TrackedPerson>();
            _allDeletedPersonIds = new List<long>();
            _faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
            _suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            _faceIds = faceIds;
        }

        #region BaseUndoableImagingCommand Implementation
        public override async Task Execute()
        {
            LogService.Debug("Begin Execute");
            if (LogService.IsDebugEnabled)
            {
                LogService.Debug("FaceIds: {0}", string.Join(",", _faceIds));
            }

            // Collects every modification made below; nothing is pushed out until
            // PublishChangesToDataProvider at the end.
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                var affectedPersonIds = new HashSet<long>();
                // Remove face associations, and create TrackedFace instances.
                foreach (var faceId in _faceIds)
                {
                    // The snapshot is created before PersonId is nulled, so it still records the
                    // face's former person.
                    var faceEntity = await FaceService.FindAsync(faceId);
                    var trackedFace = FaceService.CreateTrackedFaceEntity(faceEntity);
                    _allAffectedFaces.Add(trackedFace);
                    faceEntity.PersonId = null;
                    faceEntity.SuggestionCandidate = false;
                    await FaceService.UpdateAsync(faceEntity);
                    entityChangeTracker.AddModifiedFace(faceEntity);
                    if (faceEntity.NordetiaImageId != null)
                    {
                        entityChangeTracker.AddImageWithDirtyMetadata(faceEntity.NordetiaImageId.Value,
                            MetadataSections.FaceRegions);
                    }
                    // Each face is expected to have a person here; the id is read from the
                    // snapshot because the entity's PersonId was just cleared.
                    long personId = trackedFace.PersonId.Value;
                    var personEntity = await PeopleService.FindAsync(personId);
                    // Used to update the Person later, if its thumbnail gets changed. 
                    if (personEntity.ThumbnailId != null &&
                        faceEntity.ThumbnailId != null &&
                        personEntity.ThumbnailId.Value == faceEntity.ThumbnailId.Value)
                    {
                        _allDeletedPersonIds.Add(personEntity.Id);
                    }

                    // The set keeps each person to one snapshot and one tracker entry; detaching
                    // faces 10 and 11 of person 5 yields a single TrackedPerson for 5.
                    if (!affectedPersonIds.Contains(personId))
                    {
                        affectedPersonIds.Add(personId);
                        entityChangeTracker.AddModifiedPerson(personEntity);
                        entityChangeTracker.AddOrphanedPersonId(personEntity.Id);
                        _allAffectedPeople.Add(PeopleService.CreateTrackedPersonEntity(personEntity));
                    }
                }

                // Committed before the thumbnail pass, so the replacement search in the second
                // scope sees the faces already detached.
                await dbContextScope.SaveChangesAsync();
            }

            // Registers each image once even when several detached faces share it.
            SetAffectedImages(_allAffectedFaces
                .Select(tf => tf.NordetiaImageId.Value)
                .Distinct()
                .ToArray());

            // A second scope is opened only when a detached face was some person's thumbnail.
            if (_allDeletedPersonIds.Any())
            {
                using (var dbk = DbContextScopeFactory.Create())
                {
                    foreach (long personId in _allDeletedPersonIds)
                    {
                        // Find replacement ThumbnailId if person still has associations.
                        await PeopleService.UpdateThumbnail(personId); 
                        var p = await PeopleService.FindAsync(personId);
                        // Re-read after the update so the tracker carries the person with its new
                        // thumbnail.
                        entityChangeTracker.UpdateModifiedPerson(p);
                    }

                    await dbk.SaveChangesAsync();
                }
            }

            // Published only after both scopes have saved, so the data provider receives committed
            // state.
            await entityChangeTracker.PublishChangesToDataProvider();

            // This setting value is the threshold passed to IsSuitableForRecognition, both here
            // and in Undo.
            float minImagesToResetSubject = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            string[] faceIdsNeedingFaceIdReset = _allAffectedFaces
                .Where(face => face.IsSuitableForRecognition(minImagesToResetSubject))
                .Select(face => face.ExternalId)
                .ToArray();
            // Both recognition calls are skipped when no detached face passes the threshold.
            if (faceIdsNeedingFaceIdReset.Any())
            {
                await FaceRecognitionService.ResetSubject(faceIdsNeedingFaceIdReset);
                FaceRecognitionService.MonitorForFaceIdChanges(faceIdsNeedingFaceIdReset);
            }
        }

        /// <summary>
        /// Execute appends to these lists, so without clearing them a redo would keep the previous
        /// run's snapshots and Undo would replay them twice.
        /// </summary>
        public override Task Redo()
        {
            _allAffectedFaces.Clear();
            _allAffectedPeople.Clear();
            _allDeletedPersonIds.Clear();
            var task = Execute();
            return task;
        }

        public override async Task Undo()
        {
            var personIdsToMonitor = new List<string>();
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            float minImagesToResetSubject = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var trackedFace in _allAffectedFaces)
                {
                    // With a zero threshold this check is looser than the one used for subjects.
                    // Every suggestion for a face that passes it is deleted, and the suggested
                    // person is marked modified and orphaned.
                    if (trackedFace.IsSuitableForRecognition(0f))
                    {
                        var suggestions = await _suggestionService.GetSuggestionsForFace(trackedFace.Id);
                        foreach (var suggestion in suggestions)
                        {
                            entityChangeTracker.AddModifiedPerson(suggestion.Person);
                            entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);
                            await _suggestionService.DeleteAsync(suggestion);
                            entityChangeTracker.DeleteSuggestion(suggestion);
                        }
                    }

                    // HACK: verify that the person that we associate with the face exists
                    if (trackedFace.PersonId != null)
                    {
                        // The person may have been removed since Execute, so this lookup can
                        // return nothing.
                        var dbPerson = PeopleService.Find(trackedFace.PersonId.Value);
                        // associate person only if the person still exists
                        entityChangeTracker.AddModifiedPerson(dbPerson);
                        // Faces whose former person no longer exists stay detached, though their
                        // image metadata is still marked dirty below.
                        if (dbPerson != null)
                        {
                            var dbFace = FaceService.Find(trackedFace.Id);
                            dbFace.PersonId = trackedFace.PersonId.Value;
                            string faceId = trackedFace.ExternalId;
                            // Only set Subject if sufficient images remain:
                            if (trackedFace.IsSuitableForRecognition(minImagesToResetSubject))
                            {
                                // An unnamed person only gets the face's subject reset. For a
                                // named person, the value returned by SetSubjectForFaces becomes
                                // the face's SuggestionCandidate flag.
                                if (string.IsNullOrEmpty(dbPerson.Name))
                                {
                                    await FaceRecognitionService.ResetSubject(new[] { faceId });
                                }
                                else
                                {
                                    var dbFaceMarked = dbFace;
                                    dbFaceMarked.SuggestionCandidate = await _faceTemplateService.SetSubjectForFaces(dbFace, dbPerson);
                                }

                                // Despite the list's name, it holds face ExternalId values, which
                                // are later watched for id changes.
                                personIdsToMonitor.Add(faceId);
                            }

                            await FaceService.UpdateAsync(dbFace);
                            entityChangeTracker.AddModifiedFace(dbFace);
                        }

                        // we need to update the face region.
                        if (trackedFace.NordetiaImageId != null)
                        {
                            entityChangeTracker.AddImageWithDirtyMetadata(trackedFace.NordetiaImageId.Value, MetadataSections.FaceRegions);
                        }
                    }
                }
                await dbContextScope.SaveChangesAsync();
            }

            if (_allDeletedPersonIds.Any())
            {
                using (var dbk = DbContextScopeFactory.Create())
                {    
                    foreach (long personId in _allDeletedPersonIds)
                    {
                        var dbPerson = await PeopleService.FindAsync(personId);
                        long? currentThumbnailId = dbPerson.ThumbnailId;
                        // FirstOrDefault gives null when no snapshot matches. Example: if the
                        // snapshot has 40 and the current value is 52, the thumbnail is set back
                        // to 40; if either value is null or both are equal, nothing changes.
                        long? newThumbnailId = _allAffectedPeople.Where(p => p.Id == personId).Select(p => p.ThumbnailId).FirstOrDefault();
                        if (currentThumbnailId.HasValue &&
                            newThumbnailId.HasValue &&
                            newThumbnailId.Value != currentThumbnailId.Value)
                        {
                            dbPerson.ThumbnailId = newThumbnailId.Value;
                            await PeopleService.UpdateAsync(dbPerson);
                            entityChangeTracker.UpdateModifiedPerson(dbPerson);
                        }
                    }

                    await dbk.SaveChangesAsync();
                }
            }

            await entityChangeTracker.PublishChangesToDataProvider();

            // Monitor FaceId changes for all affected Faces.
            if (personIdsToMonitor.Any())
            {
                // Monitoring starts only after the changes are published, and only for faces whose
                // subject was set or reset above.
                FaceRecognitionService.MonitorForFaceIdChanges(personIdsToMonitor.ToArray());
            }
        }
        #endregion
    }
}
