using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Commands.Base;
using Nordetia.Core.Models;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.FileProcessing;
using EntityFrameworkCore.DbContextScope;

namespace Nordetia.Core.Commands.Common
{
    /// <summary>
    /// A command that will merge multiple people into a single specified person. Supports Undo and Redo.
    /// </summary>
    public class MergePeopleCommand : BaseUndoableImagingCommand
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly List<TrackedFace> _affectedFaces;
        private readonly List<TrackedPerson> _deletedPeople;
        private readonly List<TrackedPerson> _targetPerson;
        private readonly long[] _sourcePeopleIds;

        private readonly long _destinationPersonId;

        private readonly IRecentlyUsedPeopleService _recentlyUsedPeopleService;
        private readonly ISuggestionService _suggestionService;
        private readonly IFaceTemplateService _faceTemplateService;

        /// <summary>
        /// Returns an instance of the MergePeopleCommand
        /// </summary>
        /// <param name="sourcePeopleIds">An array of IDs of the people to merge in to the destinationPersonId</param>
        /// <param name="destinationPersonId">The ID of the person to merge all entries from sourcePeopleIds into</param>
        public MergePeopleCommand(long[] sourcePeopleIds, long destinationPersonId)
        {
            _affectedFaces = new List<TrackedFace>();
            _deletedPeople = new List<TrackedPerson>();
            _targetPerson = new List<TrackedPerson>();
            _recentlyUsedPeopleService = Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();
            _suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            _faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();

            _sourcePeopleIds = sourcePeopleIds;
            _destinationPersonId = destinationPersonId;
        }

        /// <summary>
        /// Perform a merge of the people specified in the MergePeopleCommand constructor into the person specified in the MergePeopleCommand constructor
        /// </summary>
        /// <returns></returns>
        public override async Task Execute()
        {
            Logger.Debug(GenericLogMessages.ExecuteCommandToken);
            Logger.Debug("Merging people: {SouceIds} into person with id = {DestinationId}.", string.Join(", ", _sourcePeopleIds), _destinationPersonId);

            if (!_sourcePeopleIds.Any())
            {
                Logger.Debug("No source people ids found,. Nothing to do.");

                return;
            }

            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // The person that all faces are merged into.
            Person destinationPerson = null;

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var personId in _sourcePeopleIds)
                {
                    // The result is used without a null check, so every source id must belong to
                    // an existing person.
                    var p = await PeopleService.FindAsync(personId);

                    // For undo merge, we need to store the source people object for the Undo operation.
                    _deletedPeople.Add(PeopleService.CreateTrackedPersonEntity(p));
                    // Each source person is recorded as orphaned so the change tracker can drop it
                    // once its faces have moved.
                    changeTracker.AddOrphanedPersonId(p.Id);

                    // Load all (embedded) faces into the Source Person's object list For the Undo operation
                    var faces = NordetiaDataProvider.Faces.Values.Where(a => a.PersonId == personId);

                    // delete all suggestions: ids, exclusions
                    var suggestions = await _suggestionService.GetAllSuggestionsForPerson(personId);

                    foreach (var suggestion in suggestions)
                    {
                        changeTracker.DeleteSuggestion(suggestion);

                        await _suggestionService.DeleteAsync(suggestion);
                    }

                    // Faces are collected before UpdateMergedFaces runs, so each TrackedFace still
                    // holds its source person id when it is saved for Undo.
                    foreach (var face in faces)
                    {
                        _affectedFaces.Add(face);
                    }

                    // The destination is looked up again on every pass and the last result wins;
                    // with two source ids it is fetched and marked modified twice.
                    var person = await PeopleService.FindAsync(_destinationPersonId);

                    destinationPerson = person;
                    changeTracker.AddModifiedPerson(destinationPerson);

                    _recentlyUsedPeopleService.RemovePerson(p.Id);
                }

                await dbContextScope.SaveChangesAsync();
            }

            // Faces without an image id are skipped; duplicates collapse, so three faces in one
            // photo count as one affected image.
            SetAffectedImages(_affectedFaces.Where(a => a.NordetiaImageId != null).Select(a => a.NordetiaImageId.Value).Distinct().ToArray());

            // destinationPerson is set only inside the loop, which runs at least once because of
            // the empty check above, so it is not null here.
            _recentlyUsedPeopleService.AddPerson(destinationPerson.Id, destinationPerson.Name);

            await UpdateMergedFaces(changeTracker, _affectedFaces.ToArray(), destinationPerson);
            
            var trackedFaces = GetApiTrackedFaces(_affectedFaces);

            // Only faces the recognition engine tracks are sent to it; if none are tracked, the
            // engine is never told about the merge.
            if (trackedFaces.Any())
            {
                var faceExternalIds = trackedFaces                                          // this is a list of all the faces merged.
                    .Select(f => f.ExternalId)
                    .ToArray();

                // Subjects are merged by name, so the names captured before the merge are the ones
                // the engine sees.
                await FaceRecognitionService.MergeSubjects(_deletedPeople.Select(f => f.Name).ToArray(), destinationPerson.Name);

                AddExternalFacesToMonitorList(faceExternalIds);
            }

            // must happen after AddExternalFacesToMonitorList to preserve existing save cycle
            await changeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Perform a redo of the MergePeopleCommand
        /// </summary>
        /// <returns></returns>
        public override Task Redo()
        {
            // Redo rebuilds all undo state from scratch; without clearing, a second Execute would
            // add every face and person twice.
            _affectedFaces.Clear();
            _targetPerson.Clear();
            _deletedPeople.Clear();

            return Execute();
        }

        /// <summary>
        /// Perform an undo of the MergePeopleCommand
        /// </summary>
        /// <returns></returns>
        public override async Task Undo()
        {
            var changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // Revert to original aka recreate the person objects that were "deleted" during the PersonMerge.

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                var destinationPerson = await PeopleService.FindAsync(_destinationPersonId);
                changeTracker.AddModifiedPerson(destinationPerson);

                // The loop runs once per source person, so people who owned no faces are
                // recreated as well.
                foreach (var personId in _deletedPeople.Select(d => (long?)d.Id))
                {
                    if (personId != null)
                    {
                        // A source person that still exists is only marked modified; a missing one
                        // is rebuilt from the snapshot taken in Execute.
                        var sourcePerson = PeopleService.Find(personId.Value); // Retrieve the recently deleted object.

                        if (sourcePerson == null)
                        {
                            var trackedPerson = _deletedPeople.FirstOrDefault(a => a.Id == personId.Value);

                            if (trackedPerson.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                            {
                                sourcePerson = PeopleService.CreateNewUnidentifiedPerson(trackedPerson.ExternalClusterId);
                            }
                            else
                            {
                                // Identified people are rebuilt from name and thumbnail, or
                                // without one if they had none.
                                sourcePerson = PeopleService.CreateNewIdentifiedPerson(trackedPerson.Name, trackedPerson.ThumbnailId);
                            }

                            // The old id is restored so the saved faces, which still hold that id,
                            // link back to this person.
                            sourcePerson.Id = personId.Value;

                            await PeopleService.AddAsync(sourcePerson);

                            changeTracker.AddNewPerson(sourcePerson);       // Specify that a new person (aka recreate the person object that was deleted during the merge) needs to be added back into the Data Provider
                        }
                        else
                        {
                            changeTracker.AddModifiedPerson(sourcePerson);
                        }
                    }
                }

                await dbContextScope.SaveChangesAsync();
            }

            // Faces are relinked only after the people above are saved, so each person lookup in
            // UpdateFaceLinks can succeed.
            await UpdateFaceLinks(changeTracker, _affectedFaces.ToArray()); // Restore face data

            var trackedFaces = GetApiTrackedFaces(_affectedFaces);

            if (trackedFaces.Any())
            {
                // Restore identification
                foreach (var face in trackedFaces)
                {
                    if (face.PersonId != null)
                    {
                        // Each face is sent to the engine by itself under its original person id;
                        // faces without a person id are skipped.
                        await _faceTemplateService.SetSubjectForFaces(new[] { face }, face.PersonId.Value, false);
                    }
                }

                AddExternalFacesToMonitorList(trackedFaces.Select(f => f.ExternalId).ToArray());  // Add the faces back to SubjectsToMonitor so that the files are detected eventually by NORDETIA Photo
            }

            // must happen after AddExternalFacesToMonitorList to preserve existing save cycle
            await changeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Moves every collected face to targetPerson in one scope, records each original owner
        /// once, and flags each photo's face-region metadata as changed.
        /// </summary>
        private async Task UpdateMergedFaces(IEntityChangeTracker changeTracker, TrackedFace[] trackedFaces, Person targetPerson)
        {
            Logger.Debug("Updating {EntityCount} Tracked Faces.", trackedFaces.Length);

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                var entitiesHandled = new HashSet<long>();

                foreach (var t in trackedFaces)
                {
                    var face = await FaceService.FindAsync(t.Id);

                    face.PersonId = targetPerson.Id;               // Specify a destination Person that this Face object belongs to.

                    await FaceService.UpdateAsync(face);           // Update the Face in the DB to reflect this change.

                    changeTracker.AddModifiedFace(face);            // Specify that a Face needs to be updated in the Data Provider

                    // The face still carries its pre-merge person id here, because only the
                    // fetched entity was changed above; this is what lets Undo find the source
                    // person again.
                    var personId = t.PersonId.Value;

                    // A person with many faces is snapshotted and marked only once; the set stops
                    // repeated entries in _targetPerson.
                    if (!entitiesHandled.Contains(personId))
                    {
                        entitiesHandled.Add(personId);

                        var person = PeopleService.Find(personId);

                        _targetPerson.Add(PeopleService.CreateTrackedPersonEntity(person));

                        changeTracker.AddModifiedPerson(person);
                        changeTracker.AddOrphanedPersonId(person.Id);
                    }

                    if (t.NordetiaImageId != null)
                    {
                        changeTracker.AddImageWithDirtyMetadata(t.NordetiaImageId.Value, MetadataSections.FaceRegions);
                    }
                }

                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Restores each face to the person id it held before the merge; faces with no person id
        /// keep their current link, but their photo's metadata is still flagged.
        /// </summary>
        private async Task UpdateFaceLinks(IEntityChangeTracker changeTracker, TrackedFace[] trackedFaces)
        {
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                foreach (var t in trackedFaces)
                {
                    if (t.PersonId != null)
                    {
                        var person = await PeopleService.FindAsync(t.PersonId.Value);

                        var face = await FaceService.FindAsync(t.Id);

                        face.PersonId = person.Id;                  // Link the Face back to the Person it belonged to before the merge.

                        await FaceService.UpdateAsync(face);

                        changeTracker.AddModifiedFace(face);
                    }

                    if (t.NordetiaImageId != null)
                    {
                        changeTracker.AddImageWithDirtyMetadata(t.NordetiaImageId.Value, MetadataSections.FaceRegions);
                    }
                }

                await dbContextScope.SaveChangesAsync();
            }
        }
    }
}
