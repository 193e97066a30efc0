using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Rules;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;


namespace Nordetia.Core.Commands.Common
{
    public class DeleteFacesCommand : BaseUndoableImagingCommand
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        // keep track of any unidentified people that had faces deleted, so that we can possibly
        // update their representative faces afterwards if it was one of the deleted faces
        private Dictionary<long, TrackedPerson> _tracedPeople;
        private List<TrackedFace> _tracedFaces;
        // keep track of all the identified people that had their representative face deleted
        // so that we can select a different representative face afterwards
        private List<long> _peopleWithDeletedRepresentativeFaceIds;
        private readonly ISuggestionService _suggestionService;
        private readonly IFaceRecognitionService _faceRecognitionService;
        private readonly ILicenseManagerService _licenseManagerService;

        #region Constructor

        /// <summary>
        /// The faces are captured from the data provider here, at construction, so Undo can rebuild
        /// them from these snapshots after Execute has removed or altered the stored rows.
        /// </summary>
        public DeleteFacesCommand(long[] faceIds) : base()
        {
            _tracedFaces = new List<TrackedFace>();
            _peopleWithDeletedRepresentativeFaceIds = new List<long>();
            _suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            _faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            _licenseManagerService = Mvx.IoCProvider.Resolve<ILicenseManagerService>();

            _tracedPeople = new Dictionary<long, TrackedPerson>();
            GetTracedFacesFromDataProvider(faceIds);
        }

        #endregion

        #region Public methods

        public override async Task Execute()
        {
            Logger.Debug($"Executing {nameof(DeleteFacesCommand)}");

            // When the licence caps the number of identified people and the count is already over
            // the cap, Execute returns before any change, so nothing is deleted and no
            // representative faces are tracked.
            bool hasIncreasedPeopleCount = _licenseManagerService.HasPeopleCountConstraint() &&
                _licenseManagerService.AmountOfIdPeople() > _licenseManagerService.MaxIdPeopleAllowed;

            if (hasIncreasedPeopleCount)
            {
                Logger.Warn($"People count exceeded. People count: {_licenseManagerService.AmountOfIdPeople()}");
                return;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Deleting faces with ids: " + string.Join(", ", this._tracedFaces.Select(m => m.Id).ToArray()) + ", with external ids: " + string.Join(", ", this._tracedFaces.Select(m => m.PersonId.HasValue ? m.PersonId.Value.ToString() : "unidentified")));
            }

            // Setup the entity change tracker
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();

            // first delete all the people and faces of this sample body
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                IEnumerator<TrackedFace> enumerator = _tracedFaces.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    TrackedFace trackedFace = enumerator.Current;
                    Face deletedFace = await FaceService.GetFaceDetails(trackedFace.Id);

                    // delete all suggestions
                    var suggestions = await _suggestionService.GetSuggestionsForFace(deletedFace.Id);
                    foreach (var suggestion in suggestions)
                    {
                        entityChangeTracker.AddModifiedPerson(suggestion.Person);
                        entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);
                        if (!_tracedPeople.ContainsKey(suggestion.Person.Id))
                        {
                            // The person is captured before any suggestion or face link is
                            // removed, so Undo can recreate the person with the same name, cluster
                            // and thumbnail. An entry added by an earlier face is kept rather than
                            // overwritten.
                            _tracedPeople.Add(suggestion.Person.Id, NordetiaDataProvider.People[suggestion.Person.Id]);
                        }
                        await _suggestionService.DeleteAsync(suggestion);
                        entityChangeTracker.DeleteSuggestion(suggestion);
                    }

                    // check if this face is linked to a named person.
                    // if so, delete the association with that person and possibly update that person's
                    // thumbnail to reflect the change of available faces
                    if (deletedFace.PersonId != null)
                    {
                        long associatedPersonId = deletedFace.PersonId.Value;
                        Person associatedPerson = PeopleService.Find(associatedPersonId);
                        entityChangeTracker.AddModifiedPerson(associatedPerson);
                        entityChangeTracker.AddOrphanedPersonId(associatedPerson.Id);
                        if (!_tracedPeople.ContainsKey(associatedPerson.Id))
                        {
                            _tracedPeople.Add(associatedPerson.Id, NordetiaDataProvider.People[associatedPerson.Id]);
                        }

                        // keep track of identified people that had their representative face deleted so that we can
                        // select a new representative face afterwards again. Do that afterwards instead of here already
                        // because we can't guarantee that all faces are deleted at this point.
                        long? representativeFaceId = associatedPerson.ThumbnailId;
                        long? deletedFaceId = trackedFace.ThumbnailId;
                        // The person's representative face is matched against the deleted face's
                        // thumbnail id, not its face id. A missing value on either side means no
                        // replacement is scheduled.
                        if (representativeFaceId.HasValue && deletedFaceId.HasValue && representativeFaceId.Value == deletedFaceId.Value)
                        {
                            // A person is only listed here and gets a new thumbnail later, in a
                            // separate scope, once every face in this command has been processed.
                            _peopleWithDeletedRepresentativeFaceIds.Add(deletedFace.PersonId.Value);
                        }
                    }

                    // delete, or just de-associate depending on the face's source
                    if (deletedFace.Source == FaceSource.Manual)
                    {
                        // Manual faces are removed outright, and Undo inserts them again from the
                        // snapshot. Detected faces below are only flagged, so Undo can clear the
                        // flag on the same row.
                        await FaceService.DeleteAsync(deletedFace);
                        entityChangeTracker.DeleteFace(deletedFace);
                    }
                    else
                    {
                        deletedFace.Deleted = true;
                        // Clearing the person link and the suggestion flag keeps a soft-deleted
                        // face out of the person's faces and out of new suggestions.
                        deletedFace.PersonId = null;
                        deletedFace.SuggestionCandidate = false;
                        await FaceService.UpdateAsync(deletedFace);
                        entityChangeTracker.AddModifiedFace(deletedFace);
                    }

                    // Mark image as dirty to resync metadata changes
                    entityChangeTracker.AddImageWithDirtyMetadata(deletedFace.NordetiaImageId.Value, MetadataSections.FaceRegions);
                }

                // All face and suggestion changes are saved together, so a failure here leaves the
                // database without a partial deletion.
                await dbContextScope.SaveChangesAsync();
            }

            // Check if there actually was a representative face that got deleted
            // and update people's representative face if there is such a person
            if (_peopleWithDeletedRepresentativeFaceIds.Any()) {
                // This runs in a second scope after the first one is saved, so UpdateThumbnail
                // picks from the faces that are left and cannot choose one that was just deleted.
                using (var dbContextScope = DbContextScopeFactory.Create())
                {
                    foreach (long personId in _peopleWithDeletedRepresentativeFaceIds)
                    {
                        await PeopleService.UpdateThumbnail(personId);
                        // just perform an update on the data context
                        Person p = await PeopleService.FindAsync(personId);
                        entityChangeTracker.UpdateModifiedPerson(p);
                    }

                    await dbContextScope.SaveChangesAsync();
                }
            }

            // Process changes before committing to api to ensure api does not commit changes if the database transaction fails
            await entityChangeTracker.PublishChangesToDataProvider();

            //api commit:
            var apitrackedFaces = GetApiTrackedFaces(this._tracedFaces);

            if (apitrackedFaces.Any())
            {
                await FaceRecognitionService.DeleteFaces(apitrackedFaces.Select(m => m.ExternalId).ToArray());
            }
        }

        public override async Task Redo()
        {
            // Execute appends to this list. Clearing it first means a redo does not process the
            // same people twice.
            _peopleWithDeletedRepresentativeFaceIds.Clear();
            await Execute();
        }

        public async override Task Undo()
        {
            Logger.Debug($"Undoing {nameof(DeleteFacesCommand)}");

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Deleting faces with ids: " + string.Join(", ", this._tracedFaces.Select(m => m.Id).ToArray()) + ", with external ids: " + string.Join(", ", this._tracedFaces.Select(m => m.PersonId.HasValue ? m.PersonId.Value.ToString() : "unidentified")));
            }

            //setup float
            float minimumSuggestionScore = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            float minimumSubmitScore = SettingsService.GetSettings().MinimumSubmitFaceQualityScore;

            // Setup the entity change tracker
            var entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                // This set makes sure each person is registered only once with the change tracker,
                // as new or as modified, even when several restored faces belong to them.
                ISet<Person> insertedPeople = new HashSet<Person>();
                IEnumerator<TrackedFace> faceEnumerator = _tracedFaces.GetEnumerator();
                while (faceEnumerator.MoveNext())
                {
                    TrackedFace trackedFace = faceEnumerator.Current;
                    Face unDeletedNordetiaApiFace = trackedFace.ToFace();

                    if (trackedFace.PersonId != null)
                    {
                        // This lookup expects Execute to have run first, because it captures every
                        // linked person. A face whose person was never captured makes the indexer
                        // throw.
                        TrackedPerson trackedPerson = _tracedPeople[trackedFace.PersonId.Value];
                        Person associatedPerson = PeopleService.Find(trackedPerson.Id);
                        if (associatedPerson == null)
                        {
                            if (trackedPerson.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                            {
                                associatedPerson = PeopleService.CreateNewUnidentifiedPerson(trackedPerson.ExternalClusterId);
                            }
                            else
                            {
                                // Recreating an identified person takes the captured thumbnail id.
                                // A snapshot without one gives a person without a thumbnail.
                                associatedPerson = PeopleService.CreateNewIdentifiedPerson(trackedPerson.Name, trackedPerson.ThumbnailId);
                            }

                            //need to update _tracedPeople entry to match Id of newly added associatedPerson, otherwise NordetiaApiFace addition will FK violate on PersonId
                            associatedPerson.Id = trackedFace.PersonId.Value;
                            await PeopleService.AddAsync(associatedPerson);

                            // refresh the tracked person entry
                            _tracedPeople[trackedFace.PersonId.Value] = PeopleService.CreateTrackedPersonEntity(associatedPerson);

                            //Track the creation of a new person:
                            entityChangeTracker.AddNewPerson(associatedPerson);
                            insertedPeople.Add(associatedPerson);
                        }
                        else if (!insertedPeople.Contains(associatedPerson))
                        {
                            entityChangeTracker.AddModifiedPerson(associatedPerson);
                            insertedPeople.Add(associatedPerson);
                        }
                        unDeletedNordetiaApiFace.Person = associatedPerson;
                    }

                    // check if we need to undelete or restore an existing one
                    if (unDeletedNordetiaApiFace.Source == FaceSource.Manual)
                    {
                        await FaceService.AddAsync(unDeletedNordetiaApiFace);
                        entityChangeTracker.AddNewFace(unDeletedNordetiaApiFace);
                    }
                    else
                    {
                        //undelete the existing face
                        if (unDeletedNordetiaApiFace.Person != null)
                        {
                            entityChangeTracker.AddModifiedPerson(unDeletedNordetiaApiFace.Person);
                            // The cast relies on PersonId being set whenever Person is set on the
                            // snapshot face. It throws if PersonId is null.
                            entityChangeTracker.AddOrphanedPersonId((long)unDeletedNordetiaApiFace.PersonId);
                        }
                        unDeletedNordetiaApiFace.Deleted = false;

                        await FaceService.UpdateAsync(unDeletedNordetiaApiFace);
                        entityChangeTracker.AddModifiedFace(unDeletedNordetiaApiFace);
                    }

                    // Only faces that meet the submit quality score are enrolled again and
                    // monitored. Faces below it are restored in the database only.
                    if (trackedFace.IsSuitableForRecognition(minimumSubmitScore))
                    {
                        //recreate facerecognition enrollment for this face
                        await _faceRecognitionService.AddFaces(new[] { trackedFace.ExternalId });
                        AddExternalFacesToMonitorList(new[] { trackedFace.ExternalId });
                    }

                    // Mark image as dirty to resync metadata changes
                    entityChangeTracker.AddImageWithDirtyMetadata(unDeletedNordetiaApiFace.NordetiaImageId.Value, MetadataSections.FaceRegions);
                }

                // Restored people must be saved before the thumbnail pass below, which loads them
                // with FindAsync.
                await dbContextScope.SaveChangesAsync();
            }

            // Update representative faces of people whose faces got deleted
            if (_peopleWithDeletedRepresentativeFaceIds.Any())
            {
                using (var dbContextScope = DbContextScopeFactory.Create())
                {
                    foreach (long personId in _peopleWithDeletedRepresentativeFaceIds)
                    {
                        Person p = await PeopleService.FindAsync(personId);
                        TrackedPerson trackedPerson = _tracedPeople[personId];
                        long? trackedPersonThumbnailId = trackedPerson.ThumbnailId;
                        long? personThumbnailId = p.ThumbnailId;
                        // The captured thumbnail is only put back when both ids exist and differ.
                        // If Execute already chose the same face, or either id is missing, the
                        // person is left unchanged.
                        if (trackedPersonThumbnailId.HasValue && personThumbnailId.HasValue && trackedPersonThumbnailId.Value != personThumbnailId.Value)
                        {
                            p.ThumbnailId = trackedPersonThumbnailId.Value;
                            await PeopleService.UpdateAsync(p);
                            entityChangeTracker.UpdateModifiedPerson(p);
                        }
                    }

                    await dbContextScope.SaveChangesAsync();
                }
            }


            // Publish the tracked changes to the data provider
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        public override async Task<bool> CanUndo()
        {
            // Undo is always offered, with no check of state or licence.
            return await Task.FromResult(true);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Every id must exist in the data provider's face map, or the indexer throws. Every face
        /// must also have an image id, or Value throws.
        /// </summary>
        private void GetTracedFacesFromDataProvider(long[] ids)
        {
            foreach (long id in ids)
            {
                _tracedFaces.Add(NordetiaDataProvider.Faces[id]);
            }

            // Distinct lists an image with several deleted faces only once among the affected
            // images.
            IEnumerable<long> imageIds = _tracedFaces.Select(f => f.NordetiaImageId.Value).Distinct();
            SetAffectedImages(imageIds.ToArray());
        }

        #endregion
    }
}
