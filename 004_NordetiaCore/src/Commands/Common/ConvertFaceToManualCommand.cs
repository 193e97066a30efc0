/*
 * Turns one or more detected faces into manual faces and can turn them back. The constructor
 * snapshots each face's source, external id, suggestion flag and recognition suitability from
 * NordetiaDataProvider, and collects the external ids to drop. Execute deletes every suggestion on
 * each face, recording the suggested people as orphaned. It then marks the face manual with no
 * external id and no suggestion role, saves, publishes, and removes the collected ids from the
 * face recognition service. Undo writes the snapshots back and re-adds to the service only those
 * external ids whose faces were suitable for recognition when snapshotted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common;

public class ConvertFaceToManualCommand : BaseUndoableImagingCommand
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();
    private ISuggestionService suggestionService;
    /// <summary>
    /// Filled once from the constructor's ids; an id given twice appears twice here but gets only
    /// one snapshot.
    /// </summary>
    private List<TrackedFace> trackedFaces = new List<TrackedFace>();
    /// <summary>
    /// Keyed by face id; the first snapshot for an id wins, so a duplicated id keeps its first
    /// state and queues its external id only once.
    /// </summary>
    private Dictionary<long, OriginalFaceRecognitionState> originalFaceStates = new();
    /// <summary>
    /// Filled only in the constructor and never rebuilt, so a Redo asks the service to delete the
    /// same ids again.
    /// </summary>
    private readonly List<string> externalFaceIdsToRemove = new();

    public ConvertFaceToManualCommand(long[] faceIds) : base()
    {
        suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
        LoadAffectedEntities(faceIds);
    }

    public override async Task Execute()
    {
        logger.Debug("Execute() Begin");
        if (logger.IsDebugEnabled)
        {
            logger.Debug("FaceIds => {0}", string.Join(",", trackedFaces.Select(s => s.Id).ToArray()));
        }

        var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
        using (var dbcontextScope = DbContextScopeFactory.Create())
        {
            // 1. Update Face
            foreach (var trackedFace in trackedFaces)
            {
                // 1.1. Update Face Details
                var face = await FaceService.GetFaceDetails(trackedFace.Id);
                if (face == null) //check if face is null
                {
                    logger.Warn($"Attempted to load Face with Id {trackedFace.Id} but it couldn't be found in the database");
                    continue;// no point going any further if the Face is null. 
                }
                // 1.2. Update Suggested People
                var suggestions = await suggestionService.GetSuggestionsForFace(face.Id);
                // Each suggested person is published as modified and recorded as orphaned before
                // the suggestion itself is deleted.
                foreach (var suggestion in suggestions)
                {
                    entityChangeTracker.AddModifiedPerson(suggestion.Person);
                    entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);
                    await suggestionService.DeleteAsync(suggestion);
                    entityChangeTracker.DeleteSuggestion(suggestion);
                }
                // 1.3. Save Face changes
                face.Source = FaceSource.Manual;
                face.ExternalId = null; // manual faces should never have an external id
                face.SuggestionCandidate = false; // manual faces are not suggestion candidates
                await FaceService.UpdateAsync(face);
                entityChangeTracker.AddModifiedFace(face);
                // Face-region metadata of the face's image is marked dirty; NordetiaImageId must
                // have a value here.
                entityChangeTracker.AddImageWithDirtyMetadata(face.NordetiaImageId.Value, MetadataSections.FaceRegions);
            }

            await dbcontextScope.SaveChangesAsync();
        }

        // Local changes are saved and published before the remote delete is requested.
        await entityChangeTracker.PublishChangesToDataProvider();

        // Remove the external face ids from the service api.
        if (externalFaceIdsToRemove.Any())
        {
            // The ids go onto the monitor list before the delete request is sent.
            AddExternalFacesToMonitorList(externalFaceIdsToRemove);
            await FaceRecognitionService.DeleteFaces(externalFaceIdsToRemove.ToArray());
        }

        logger.Debug("Execute() completed");
    }

    public override Task Redo()
    {
        return Execute();
    }

    public override async Task Undo()
    {
        logger.Debug("Undo()");
        if (logger.IsDebugEnabled)
        {
            logger.Debug("FaceIds => {0}", string.Join(",", trackedFaces.Select(s => s.Id).ToArray()));
        }
        var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
        var restoredExternalFaceIds = new List<string>();
        using (var dbcontextScope = DbContextScopeFactory.Create())
        {
            foreach (var trackedFace in trackedFaces)
            {
                // A face with no snapshot has nothing to restore and is skipped.
                if (!originalFaceStates.TryGetValue(trackedFace.Id, out var originalState))
                    continue;

                var face = FaceService.Find(trackedFace.Id);
                if (face == null) //check if face is null
                {
                    logger.Warn($"Attempted to load Face with Id {trackedFace.Id} but it couldn't be found in the database");
                    continue;// no point going any further if the Face is null. 
                }

                face.Source = originalState.Source;
                face.ExternalId = originalState.ExternalId;
                face.SuggestionCandidate = originalState.SuggestionCandidate;
                await FaceService.UpdateAsync(face);
                entityChangeTracker.AddModifiedFace(face);
                // Example: a face that had an external id but scored below the quality threshold
                // gets its id back in the database, yet is not re-added to the service.
                if (originalState.WasSuitableForRecognition && !string.IsNullOrEmpty(originalState.ExternalId))
                    restoredExternalFaceIds.Add(originalState.ExternalId);
            }
            await dbcontextScope.SaveChangesAsync();

        }
        await entityChangeTracker.PublishChangesToDataProvider();

        // Restore original external face ids
        if (restoredExternalFaceIds.Any())
        {
            AddExternalFacesToMonitorList(restoredExternalFaceIds);
            // The service add runs only after the restored faces have been saved and published.
            await FaceRecognitionService.AddFaces(restoredExternalFaceIds.ToArray());
        }
    }

    public override async Task<bool> CanUndo()
    {
        return await Task.FromResult(true);
    }


    private void LoadAffectedEntities(long[] faceIds)
    {
        foreach (var id in faceIds)
        {
            // Read from the provider's cache when the command is built, so the snapshot reflects
            // state before any Execute.
            var trackedFace = NordetiaDataProvider.Faces[id];
            trackedFaces.Add(trackedFace);
            // 1. Set Face details
            if (!originalFaceStates.ContainsKey(id))
            {
                // The threshold is MinimumSubmitFaceQualityScore as read at construction, so later
                // settings changes do not alter which ids Undo re-adds.
                var settings = SettingsService.GetSettings();
                var faceQualityThreshold = settings.MinimumSubmitFaceQualityScore;
                originalFaceStates.Add(id, new OriginalFaceRecognitionState
                {
                    Source = trackedFace.Source,
                    ExternalId = trackedFace.ExternalId,
                    SuggestionCandidate = trackedFace.SuggestionCandidate,
                    WasSuitableForRecognition = trackedFace.IsSuitableForRecognition(faceQualityThreshold)
                });
                if (!string.IsNullOrEmpty(trackedFace.ExternalId))
                    externalFaceIdsToRemove.Add(trackedFace.ExternalId);
            }
        }
        // Distinct image ids across all faces, e.g. faces on images 4, 4 and 9 give [4, 9].
        var affectedImageIds = trackedFaces.Select(s => s.NordetiaImageId.Value).Distinct();
        SetAffectedImages(affectedImageIds.ToArray());
    }

    /// <summary>
    /// Per-face snapshot taken before conversion; WasSuitableForRecognition decides whether Undo
    /// re-adds the external id to the service.
    /// </summary>
    private class OriginalFaceRecognitionState
    {
        public FaceSource Source { get; set; }
        public string ExternalId { get; set; }
        public bool SuggestionCandidate { get; set; }
        public bool WasSuitableForRecognition { get; set; }
    }
}
