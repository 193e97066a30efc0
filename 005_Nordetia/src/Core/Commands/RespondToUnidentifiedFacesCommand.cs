/*
 * Applies a user's answers about unidentified faces: faces to delete, faces to save for later, and
 * faces to assign to named people. Execute runs three passes over the faces inside one database
 * scope, creating people where needed and recording every touched person, face, suggestion and
 * image in the shared entity change tracker. It saves and publishes those changes first. Only then
 * does it push the new assignments to the face template service and remove deleted or
 * saved-for-later faces from the face recognition service. The private helpers feed the tracker
 * and two per-instance collections that Execute reads later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.Entities.Interfaces;
using NLog;
using MvvmCross;

namespace Nordetia.Core.Commands
{
    /// <summary>
    /// Not undoable: CanUndo always yields false and Undo does nothing, while Redo simply runs
    /// Execute again on the same instance.
    /// </summary>
    public class RespondToUnidentifiedFacesCommand : UndoableCommand
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private IFaceTemplateService _faceTemplateService;
        /// <summary>
        /// Maps a person name to the external ids of faces newly assigned to that person. It is
        /// filled only for faces with a non-empty external id, and read after the database save to
        /// update face templates.
        /// </summary>
        private readonly IDictionary<string, IList<string>> _faceExternalIdDictionary = new Dictionary<string, IList<string>>();
        /// <summary>
        /// Supplied by the caller as person name to local face ids. The first id in each list
        /// provides the thumbnail when that person has to be created.
        /// </summary>
        private readonly IDictionary<string, IList<long>> _personAssignedFacesDictionary;
        /// <summary>
        /// Ids of previous face owners the tracker helper has already recorded, so each such person
        /// is fetched and tracked once per command instance.
        /// </summary>
        private readonly ISet<long> _unsavedDummyPersons = new HashSet<long>();
        private readonly ISuggestionService _suggestionService;

        private long[] _deletedFaceIds;
        private long[] _savedForLaterFaceIds;

        public RespondToUnidentifiedFacesCommand(long[] deletedFaceIds, long[] savedForLaterFaceIds, IDictionary<string, IList<long>> personAssignedFacesDictionary)
        {
            _deletedFaceIds = deletedFaceIds;
            _savedForLaterFaceIds = savedForLaterFaceIds;
            _personAssignedFacesDictionary = personAssignedFacesDictionary;
            _suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            _faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
        }

        public override Task<bool> CanUndo()
        {
            return Task.FromResult(false);
        }

        public override async Task Execute()
        {
            Log.Debug("Execute");
            if (Log.IsDebugEnabled)
            {
                Log.Debug("Execute: deletedFaceIds: " + string.Join(",", _deletedFaceIds) + ", personAssignedFacesDictionary: " + string.Join(",", _personAssignedFacesDictionary.Keys));
            }

            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            var faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            var faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();

            // External Ids
            List<string> changedExternalIds = new List<string>();
            List<string> deletedExternalIds = new List<string>();

            // Every database update below goes through this scope and is committed only by the
            // SaveChangesAsync call at its end. An early return therefore leaves the whole batch
            // unsaved.
            using (var dbScope = DbContextScopeFactory.Create())
            {
                // A deleted face is detached from its person, flagged deleted and cleared of both
                // the saved-for-later and suggestion-candidate flags.
                foreach (var faceId in _deletedFaceIds)
                {
                    var face = await faceService.FindAsync(faceId);
                    if (face == null)
                    {
                        Log.Warn("face {0} not existing", faceId);
                        continue;
                    }

                    var personId = face.PersonId;
                    if (personId.HasValue)
                    {
                        // The previous owner is tracked as a possible orphan before the link is
                        // cleared, while its id is still readable.
                        await AddPersonAndDocumentToTrackerAddPersonIdToOrphans(entityChangeTracker, peopleService, personId.Value);
                    }

                    face.PersonId = null;

                    face.SuggestionCandidate = false;
                    face.Deleted = true;
                    face.SavedForLater = false;
                    await faceService.UpdateAsync(face);
                    entityChangeTracker.AddModifiedFace(face);
                    if (!string.IsNullOrEmpty(face.ExternalId))
                    {
                        deletedExternalIds.Add(face.ExternalId);
                    }
                }

                // Saved-for-later faces lose their person link only if they had one. Their
                // external ids also go into the list that is removed from the recognition service.
                foreach (var faceId in _savedForLaterFaceIds)
                {
                    var face = await faceService.FindAsync(faceId);
                    if (face == null)
                    {
                        Log.Warn("face {0} not existing", faceId);
                        continue;
                    }

                    face.SavedForLater = true;
                    face.SuggestionCandidate = false;
                    if (face.PersonId.HasValue)
                    {
                        await AddPersonAndDocumentToTrackerAddPersonIdToOrphans(entityChangeTracker, peopleService, face.PersonId.Value);
                        face.PersonId = null;
                    }

                    await faceService.UpdateAsync(face);
                    entityChangeTracker.AddModifiedFace(face);
                    if (!string.IsNullOrEmpty(face.ExternalId))
                    {
                        deletedExternalIds.Add(face.ExternalId);
                    }
                }

                // assigned faces
                foreach (var personName in _personAssignedFacesDictionary.Keys)
                {
                    // People are matched by name. A missing person is created with the thumbnail
                    // of the first face in its list, then added and tracked as new.
                    var person = await peopleService.GetPersonWithNameAsync(personName);
                    if (person == null)
                    {
                        // person does not exist => create person
                        var faceId = _personAssignedFacesDictionary[personName].FirstOrDefault();
                        var face = await faceService.FindAsync(faceId);
                        if (face?.ThumbnailId != null)
                        {
                            person = peopleService.CreateNewIdentifiedPerson(personName, face.ThumbnailId.Value);
                        }
                        else
                        {
                            // If that first face is not found or has no thumbnail, the tracker is
                            // cleared and the method returns before SaveChangesAsync. None of the
                            // changes from the earlier passes are then saved, and no remote calls
                            // are made.
                            Log.Error("thumbnail missing ");
                            entityChangeTracker.ResetChanges();
                            return;
                        }
                        await peopleService.AddAsync(person);
                        entityChangeTracker.AddNewPerson(person);
                    }
                    else
                    {
                        entityChangeTracker.AddModifiedPerson(person);
                    }

                    // assign person to face
                    foreach (var faceId in _personAssignedFacesDictionary[personName])
                    {
                        var face = await faceService.FindAsync(faceId);
                        if (face == null)
                        {
                            Log.Warn("face {0} not existing", faceId);
                            continue;
                        }
                        // A face that already belongs to someone has that earlier owner tracked as
                        // a possible orphan before it is reassigned.
                        if (face.PersonId.HasValue)
                        {
                            await AddPersonAndDocumentToTrackerAddPersonIdToOrphans(entityChangeTracker, peopleService, face.PersonId.Value);
                        }
                        face.Person = person;
                        face.SavedForLater = false;
                        entityChangeTracker.AddModifiedFace(face);
                        await faceService.UpdateAsync(face);
                        entityChangeTracker.AddModifiedPerson(person);
                        // The image holding the face has its face-regions metadata marked dirty,
                        // because the region now names a different person.
                        AddImageWithDirtyMetadata(entityChangeTracker, face.NordetiaImageId);

                        // delete suggestions
                        if (!string.IsNullOrEmpty(face.ExternalId))
                        {
                            var suggestions = await _suggestionService.GetSuggestionsForFace(face.Id);
                            foreach (var suggestion in suggestions)
                            {
                                entityChangeTracker.AddModifiedPerson(suggestion.Person);
                                entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);
                                await this._suggestionService.DeleteAsync(suggestion);
                                entityChangeTracker.DeleteSuggestion(suggestion);
                            }
                            AddPersonAssignedFaceToExternalIdDictionary(person.Name, face.ExternalId);
                        }
                        changedExternalIds.Add(face.ExternalId);
                    }
                }
                
                // Committing before publishing means the data provider receives only changes that
                // are already persisted.
                await dbScope.SaveChangesAsync();
            }

            // The reset after publishing keeps these changes from being published again by
            // whatever uses the tracker next.
            await entityChangeTracker.PublishChangesToDataProvider();
            entityChangeTracker.ResetChanges();

            // update person assigned faces
            if (_faceExternalIdDictionary.Any())
            {
                // For each person, every stored external id is resolved to a face and turned into
                // a tracked face entity. These are sent to the template service with reScan false.
                // If the person can no longer be found by name, that call is skipped, but the ids
                // are still added to the monitor list.
                foreach (var personName in _faceExternalIdDictionary.Keys)
                {
                    var externalIds = new List<TrackedFace>();

                    var knownFaceExternalIds = _faceExternalIdDictionary[personName].ToArray();
                    foreach (var externalId in knownFaceExternalIds)
                    {
                        var face = faceService.GetFaceWithExternalId(externalId);
                        externalIds.Add(faceService.CreateTrackedFaceEntity(face));
                    }

                    var person = await peopleService.GetPersonWithNameAsync(personName);
                    if (person != null)
                    {
                        await this._faceTemplateService.SetSubjectForFaces(externalIds.ToArray(), person, reScan: false);
                    }
                    this.AddExternalFacesToMonitorList(knownFaceExternalIds);
                }
            }

            // delete external ids
            if (deletedExternalIds.Count > 0)
            {
                // Distinct matters because a face id given in both the deleted and saved-for-later
                // arrays adds its external id twice. For example, ids "a", "a", "b" become one
                // call with "a" and "b".
                await faceRecognitionService.DeleteFaces(deletedExternalIds.Distinct().ToArray());
            }
        }

        public override Task Redo()
        {
            return Execute();
        }

        public override Task Undo()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Records a person who is losing a face as modified, as an orphan candidate and as a
        /// modified tracked person. For example, two faces of person 7 in one run fetch person 7
        /// only once, because the second call finds 7 already in _unsavedDummyPersons.
        /// </summary>
        private async Task AddPersonAndDocumentToTrackerAddPersonIdToOrphans(IEntityChangeTracker entityChangeTracker, IPeopleService peopleService, long? dummyPersonId)
        {
            if (dummyPersonId.HasValue && !_unsavedDummyPersons.Contains(dummyPersonId.Value))
            {
                var dummyPerson = await peopleService.FindAsync(dummyPersonId.Value);
                entityChangeTracker.AddModifiedPerson(dummyPerson);
                entityChangeTracker.AddOrphanedPersonId(dummyPerson.Id);
                entityChangeTracker.AddModifiedTrackedPerson(dummyPerson);
                _unsavedDummyPersons.Add(dummyPersonId.Value);
            }
        }

        /// <summary>
        /// Does nothing for faces not tied to an image. Otherwise it flags only the FaceRegions
        /// metadata section of that image.
        /// </summary>
        private static void AddImageWithDirtyMetadata(IEntityChangeTracker entityChangeTracker, long? nordetiaImageId)
        {
            if (nordetiaImageId.HasValue)
            {
                entityChangeTracker.AddImageWithDirtyMetadata(nordetiaImageId.Value, MetadataSections.FaceRegions);
            }
        }

        /// <summary>
        /// Gets or creates the person's list and appends the id. A repeated id is kept twice.
        /// </summary>
        private void AddPersonAssignedFaceToExternalIdDictionary(string person, string faceExtId)
        {
            if (!_faceExternalIdDictionary.TryGetValue(person, out var faceIdList))
            {
                faceIdList = new List<string>();
                _faceExternalIdDictionary.Add(person, faceIdList);
            }
            faceIdList.Add(faceExtId);
        }
    }
}
