/*
 * Restores soft-deleted faces as an undoable command, and reverses that restoration on undo. The
 * constructor snapshots the tracked face records from the data provider and registers their images
 * as affected. Execute, Undo and Redo all work from that snapshot. Execute clears the deleted
 * flag, submits faces of sufficient quality for recognition and starts monitoring their
 * identifiers. Undo marks the faces deleted again, removes their suggestions and person links,
 * reassigns thumbnails that pointed at them and removes them from the recognition service. Every
 * path records its changes in an entity change tracker and publishes them only after the database
 * scope has saved.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Person = Nordetia.Repository.Models.Person;

namespace Nordetia.Core.Commands.Common
{
    public class RestoreFacesCommand : BaseUndoableImagingCommand
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Snapshots of people touched by Undo, keyed by person id; only the first snapshot taken
        /// for each id is kept.
        /// </summary>
        private readonly Dictionary<long, TrackedPerson> _originalPeople;

        /// <summary>
        /// Face snapshots taken once in the constructor and reused by every later call, so values
        /// such as ThumbnailId reflect the state at construction.
        /// </summary>
        private readonly List<TrackedFace> _trackedFaces;

        /// <summary>
        /// Ids of people whose thumbnail was one of the tracked faces, filled by Undo and emptied
        /// by Redo.
        /// </summary>
        private readonly List<long> _reassignedPeopleThumbnails;

        private readonly ISuggestionService _suggestionService;

        private readonly IFaceRecognitionService _faceRecognitionService;

        /// <summary>
        /// Each id in faceIds must be present in the data provider's face collection, and a
        /// repeated id becomes a separate tracked entry.
        /// </summary>
        public RestoreFacesCommand(long[] faceIds)
        {
            _trackedFaces = new List<TrackedFace>();
            _reassignedPeopleThumbnails = new List<long>();
            _suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            _faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            _originalPeople = new Dictionary<long, TrackedPerson>();
            RestoreTrackedFaces(faceIds);
        }

        public override async Task Execute()
        {
            Logger.Debug("RestoreFacesCommand.Execute");
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Restoring faces {0} with face id(s) {1}",
                    string.Join(", ", _trackedFaces.Select(t => t.Id).ToArray()),
                    string.Join(", ", _trackedFaces.Select(t => t.PersonId.HasValue ? t.PersonId.Value.ToString() : "NULL").ToArray()));
            }

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            // Read once before the loop, so every face in this run is judged against the same
            // minimum submit quality.
            var submitQualityThreshold = SettingsService.GetSettings().MinimumSubmitFaceQualityScore;

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var trackedFace in _trackedFaces)
                {
                    // Each face is reloaded through the face service rather than taken from the
                    // snapshot, so the update works on the current record.
                    var face = await FaceService.GetFaceDetails(trackedFace.Id);

                    face.Deleted = false;
                    await FaceService.UpdateAsync(face);

                    entityChangeTracker.AddModifiedFace(face);
                    // Queues the face-region metadata of the face's image for rewriting;
                    // NordetiaImageId must have a value here or .Value throws.
                    entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.FaceRegions);

                    if (face.IsSuitableForRecognition(submitQualityThreshold))
                    {
                        // Faces below the threshold are restored locally but not sent for
                        // recognition, and each qualifying face is sent on its own by its external
                        // id.
                        await _faceRecognitionService.AddFaces(new[] { face.ExternalId });
                    }
                }

                // All un-deletes from the loop are committed together, after the recognition calls
                // above have already been made.
                await dbContextScope.SaveChangesAsync();
            }

            var apiTrackedFaces = GetApiTrackedFaces(_trackedFaces);
            if (apiTrackedFaces.Any())
            {
                _faceRecognitionService.MonitorForFaceIdChanges(apiTrackedFaces.Select(t => t.ExternalId).ToArray());
            }

            // Published after the scope has saved, so listeners see the committed state of the
            // faces and images.
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            // Undo appends to this list without clearing it, so it is emptied here, before
            // Execute, so that repeated undo and redo cycles do not pile up duplicate entries.
            _reassignedPeopleThumbnails.Clear();
            return Execute();
        }

        public override async Task Undo()
        {
            Logger.Debug("RestoreFacesCommand.Undo");
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Restoring faces {0} with face id(s) {1}",
                    string.Join(", ", _trackedFaces.Select(t => t.Id).ToArray()),
                    string.Join(", ", _trackedFaces.Select(t => t.PersonId.HasValue ? t.PersonId.Value.ToString() : "NULL").ToArray()));
            }

            var suggestionQualityThreshold = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                var modifiedPeople = new HashSet<Person>();

                foreach (var trackedFace in _trackedFaces)
                {
                    var face = await FaceService.GetFaceDetails(trackedFace.Id);
                    // With a zero threshold, quality alone never keeps a face out, so suggestions
                    // are cleared for any face that the check otherwise accepts.
                    if (face.IsSuitableForRecognition(0f))
                    {
                        var suggestions = await _suggestionService.GetSuggestionsForFace(face.Id);

                        foreach (Repository.Models.Suggestion suggestion in suggestions)
                        {
                            entityChangeTracker.AddModifiedPerson(suggestion.Person);
                            entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);

                            // Guards Dictionary.Add, which throws on a duplicate key when the same
                            // person appears in several suggestions, several faces or repeated
                            // undos.
                            if (!_originalPeople.ContainsKey(suggestion.Person.Id))
                            {
                                _originalPeople.Add(suggestion.Person.Id, NordetiaDataProvider.People[suggestion.Person.Id]);
                            }

                            await _suggestionService.DeleteAsync(suggestion);
                            entityChangeTracker.DeleteSuggestion(suggestion);
                        }
                    }
                    if (face.PersonId.HasValue)
                    {
                        var person = PeopleService.Find(face.PersonId.Value);
                        entityChangeTracker.AddModifiedPerson(person);
                        entityChangeTracker.AddOrphanedPersonId(person.Id);
                        if (!_originalPeople.ContainsKey(person.Id))
                        {
                            _originalPeople.Add(person.Id, NordetiaDataProvider.People[person.Id]);
                        }
                        // Compares against the thumbnail id captured at construction. For example,
                        // a person whose ThumbnailId is 42 is recorded when this tracked face's
                        // ThumbnailId is also 42, while a person whose thumbnail is another face
                        // keeps it.
                        if (person.ThumbnailId.HasValue && trackedFace.ThumbnailId.HasValue 
                            && person.ThumbnailId.Value == trackedFace.ThumbnailId.Value)
                        {
                            _reassignedPeopleThumbnails.Add(face.PersonId.Value);
                        }
                    }

                    // Also covers the loaded navigation person, so that person is marked modified
                    // and orphaned alongside the one found by PersonId.
                    if (face.Person != null)
                    {
                        entityChangeTracker.AddModifiedPerson(face.Person);
                        entityChangeTracker.AddOrphanedPersonId(face.Person.Id);
                    }
                    // The face is soft-deleted and loses its person link and suggestion-candidate
                    // flag. Execute only resets Deleted, so a redo brings the face back without a
                    // person.
                    face.Deleted = true;
                    face.PersonId = null;
                    face.SuggestionCandidate = false;

                    await FaceService.UpdateAsync(face);
                    entityChangeTracker.AddModifiedFace(face);
                    entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.FaceRegions);
                }

                await dbContextScope.SaveChangesAsync();
            }

            // The recorded people get a new thumbnail in a separate scope, after the deletes are
            // saved, so the choice cannot fall on a face that was just deleted.
            if (_reassignedPeopleThumbnails.Any())
            {
                using (var dbContextScope = DbContextScopeFactory.Create())
                {
                    foreach (long personId in _reassignedPeopleThumbnails)
                    {
                        await PeopleService.UpdateThumbnail(personId);
                        entityChangeTracker.UpdateModifiedPerson(await PeopleService.FindAsync(personId));
                    }

                    await dbContextScope.SaveChangesAsync();
                }
            }

            // Faces are removed from the recognition service only after both local scopes have
            // saved.
            var apiTrackedFaces = GetApiTrackedFaces(_trackedFaces);
            if (apiTrackedFaces.Any())
            {
                await FaceRecognitionService.DeleteFaces(apiTrackedFaces.Select(t => t.ExternalId).ToArray());
            }

            await entityChangeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Builds the face snapshot from the data provider and hands the distinct images of those
        /// faces to the base command as the affected images.
        /// </summary>
        private void RestoreTrackedFaces(long[] faceIds)
        {
            foreach (var faceId in faceIds)
            {
                _trackedFaces.Add(NordetiaDataProvider.Faces[faceId]);
            }

            // Every tracked face must have a NordetiaImageId, because .Value throws otherwise. Each
            // image is listed once even when several of its faces are restored.
            var trackedImageIds = _trackedFaces.Select(t => t.NordetiaImageId.Value).Distinct();
            SetAffectedImages(trackedImageIds.ToArray());
        }
    }
}
