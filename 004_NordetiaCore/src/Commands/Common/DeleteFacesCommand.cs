/*
 * Deletes a set of faces as one undoable command and puts them back on Undo. At construction it
 * snapshots the faces from NordetiaDataProvider. Execute removes each face's suggestions, unlinks
 * the face from its person, and either removes the face or flags it as deleted, all in one
 * database scope. A second scope then picks new main thumbnails for people who lost theirs.
 * Changes are published through the entity change tracker, and API-tracked faces are deleted
 * remotely. Undo rebuilds faces from the snapshots and uses the person snapshots Execute recorded,
 * so it must follow an Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Zejji.Entity;


namespace Nordetia.Core.Commands.Common {
    public class DeleteFacesCommand : BaseUndoableImagingCommand 
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Snapshots taken when the command is built; Execute only reads their ids, and Undo
        /// rebuilds the faces from them, so they must not change between the two.
        /// </summary>
        private List<TrackedFace> trackedFaces = new List<TrackedFace>();
        /// <summary>
        /// Filled by Execute with the data provider's snapshot of every person linked to a deleted
        /// face or to one of its suggestions, keyed by person id. Undo reads it to recreate missing
        /// people and to restore thumbnails.
        /// </summary>
        private Dictionary<long, TrackedPerson> affectedSourcePeople;
        /// <summary>
        /// Ids of people whose main thumbnail pointed at a deleted face; Execute gives each a new
        /// thumbnail and Undo tries to restore the old one.
        /// </summary>
        private List<long> affectedPeopleRequiringMainFace = new List<long>();

        private ISuggestionService suggestionService;
        private IFaceRecognitionService faceRecognitionService;
        private readonly ILicenseManagerService licenseManagerService;

        public DeleteFacesCommand(long[] faceIds) 
        {
            suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            licenseManagerService = Mvx.IoCProvider.Resolve<ILicenseManagerService>();
            affectedSourcePeople = new Dictionary<long, TrackedPerson>();

            // Loading here fixes the face set at creation time, so Execute, Undo and Redo all act
            // on the same faces.
            LoadAffectedEntities(faceIds);
        }

        public override async Task Execute() 
        {
            logger.Debug("Execute() Begin");

            // Reached when every requested id was missing from the data provider, or none were
            // given.
            if (!trackedFaces.Any())
            {
                logger.Debug("Execute() no faces left to delete.");
                return;
            }

            // The check is strictly greater-than: with a maximum of 100, a count of 100 proceeds
            // and 101 stops the command with no changes made.
            if (licenseManagerService.HasPeopleCountConstraint() && licenseManagerService.AmountOfIdPeople() > licenseManagerService.MaxIdPeopleAllowed)
            {
                logger.Warn($"Attempted to Delete Face(s) failed due to max allowed limit reached with {licenseManagerService.AmountOfIdPeople()} people");
                return;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug(
                    "FaceIds => {0}, AssociatedPeopleIds => {1}",
                    string.Join(",", trackedFaces.Select(s => s.Id).ToArray()),
                    string.Join(",", trackedFaces.Select(s => s.PersonId.HasValue ? s.PersonId.Value.ToString() : "None" )));
            }

            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            ISettingsService settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();

            using (IDbContextScope dbcontextScope = DbContextScopeFactory.Create())
            {
                foreach (TrackedFace trackedFace in trackedFaces)
                {
                    // Each face is reloaded from the database; the snapshot supplies only the id.
                    Repository.Models.Face face = await FaceService.GetFaceDetails(trackedFace.Id);

                    // Suggestions are removed before the face itself, and each suggested person is
                    // marked modified and orphaned so the tracker re-evaluates them.
                    ICollection<Repository.Models.Suggestion> suggestions = await suggestionService.GetSuggestionsForFace(face.Id);
                    foreach (Repository.Models.Suggestion suggestion in suggestions)
                    {
                        entityChangeTracker.AddModifiedPerson(suggestion.Person);
                        entityChangeTracker.AddOrphanedPersonId(suggestion.Person.Id);

                        // Only the first snapshot per person is kept; the dictionary is not
                        // cleared on Redo, so earlier entries survive.
                        if (!affectedSourcePeople.ContainsKey(suggestion.Person.Id))
                            affectedSourcePeople.Add(suggestion.Person.Id, NordetiaDataProvider.People[suggestion.Person.Id]);

                        await suggestionService.DeleteAsync(suggestion, false);
                        entityChangeTracker.DeleteSuggestion(suggestion);
                    }

                    if (face.PersonId != null)
                    {
                        long affectedPersonId = (long)face.PersonId;
                        Repository.Models.Person person = PeopleService.Find(affectedPersonId);

                        entityChangeTracker.AddModifiedPerson(person);
                        entityChangeTracker.AddOrphanedPersonId(person.Id);

                        if (!affectedSourcePeople.ContainsKey(person.Id))
                            affectedSourcePeople.Add(person.Id, NordetiaDataProvider.People[person.Id]);

                        // check if we are deleting a face associated with a person's main thumbnail
                        if (person.ThumbnailId != null && trackedFace.ThumbnailId != null && person.ThumbnailId.Value == trackedFace.ThumbnailId.Value)
                        {
                            // Only recorded here; the replacement thumbnail is chosen in the
                            // second scope after this one saves.
                            affectedPeopleRequiringMainFace.Add((long)face.PersonId);
                        }
                    }

                    // Manual faces are removed outright; any other face stays as a row marked
                    // Deleted, with no person and no suggestion candidacy, so Undo can simply
                    // clear the flag.
                    if (face.Source == Repository.Models.FaceSource.Manual)
                    {
                        await FaceService.DeleteAsync(face, false);
                        entityChangeTracker.DeleteFace(face);
                    }
                    else
                    {
                        face.Deleted = true;
                        face.PersonId = null;
                        face.SuggestionCandidate = false;
                        await FaceService.UpdateAsync(face, false);
                        entityChangeTracker.AddModifiedFace(face);
                    }

                    // The cast assumes every face has an image id; a null value would throw
                    // InvalidOperationException.
                    entityChangeTracker.AddImageWithDirtyMetadata((long)face.NordetiaImageId, MetadataSections.FaceRegions);
                }

                // One save commits the suggestion, person and face changes of all faces together.
                await dbcontextScope.SaveChangesAsync();
            }

			// we need to rerun the update person thumbnail logic outside of the above transaction, otherwise, the
			//   sub-find method will not have current access to the database
			if (affectedPeopleRequiringMainFace.Any())
			{
				using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
				{
					foreach (long affectedPersonId in affectedPeopleRequiringMainFace)
					{
						// The person is re-read after UpdateThumbnail so the tracker receives the
						// row with its new thumbnail.
						await PeopleService.UpdateThumbnail(affectedPersonId);

                        Repository.Models.Person updatedAffectedPerson = await PeopleService.FindAsync(affectedPersonId);
                        entityChangeTracker.UpdateModifiedPerson(updatedAffectedPerson);
                    }

					await dbContextScope.SaveChangesAsync();
				}
			}

            // Publishing waits until both scopes have saved, so the data provider sees committed
            // state.
            await entityChangeTracker.PublishChangesToDataProvider();

            // Only faces the recognition API tracks are removed remotely, by external id, and only
            // after local changes are saved and published.
            TrackedFace[] apiTrackedFaces = GetApiTrackedFaces(trackedFaces);
            if (apiTrackedFaces.Any())
            {
                string[] externalFaceIds = apiTrackedFaces.Select(f => f.ExternalId).ToArray();
                await FaceRecognitionService.DeleteFaces(externalFaceIds);
            }
        }

        public override Task Redo()
        {
            // Execute appends to this list without clearing it, so it is reset here to avoid
            // repeating ids; the face snapshots are kept.
            affectedPeopleRequiringMainFace.Clear();

            return Execute();
        }

        public override async Task Undo()
        {
            logger.Debug("Undo()");

            if (logger.IsDebugEnabled)
            {
                logger.Debug(
                    "FaceIds => {0}, AssociatedPeopleIds => {1}",
                    string.Join(",", trackedFaces.Select(s => s.Id).ToArray()),
                    string.Join(",", trackedFaces.Select(s => s.PersonId.HasValue ? s.PersonId.Value.ToString() : "None")));
            }

            float minFaceQuality = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;
            // Threshold that decides which restored faces are resubmitted to the recognition
            // service.
            float minSubmitQuality = SettingsService.GetSettings().MinimumSubmitFaceQualityScore;

            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (IDbContextScope dbcontextScope = DbContextScopeFactory.Create())
            {
                // Ensures a person already in the database is registered as modified only once per
                // Undo, even when several restored faces belong to them.
                ISet<Repository.Models.Person> peopleSubmittedForTracking = new HashSet<Repository.Models.Person>();

                foreach (TrackedFace trackedFace in trackedFaces)
                {
                    // The face is rebuilt from its pre-deletion snapshot, so it keeps its original
                    // id, source and person id.
                    Repository.Models.Face face = trackedFace.ToFace();

                    if (trackedFace.PersonId != null)
                    {
                        // Throws KeyNotFoundException if Execute never recorded this person.
                        TrackedPerson originalPerson = affectedSourcePeople[(long)trackedFace.PersonId];

                        Repository.Models.Person person = PeopleService.Find(originalPerson.Id);
                        // A null result means the person no longer exists, so it is recreated from
                        // the snapshot as unidentified or identified.
                        if (person == null)
                        {
                            if (originalPerson.IdentificationStatus == Repository.Models.PersonIdentificationStatus.NotIdentified)
                                person = PeopleService.CreateNewUnidentifiedPerson(originalPerson.ExternalClusterId);
                            else
                                // A person who had no thumbnail comes back without one.
                                person = PeopleService.CreateNewIdentifiedPerson(originalPerson.Name, originalPerson.ThumbnailId);

                            // Reusing the original id lets the snapshot's PersonId and the entries
                            // in affectedPeopleRequiringMainFace match the recreated row.
                            person.Id = trackedFace.PersonId.Value;
                            await PeopleService.AddAsync(person, false);

                            // The entry is replaced so the thumbnail restore below compares
                            // against the recreated person.
                            affectedSourcePeople[trackedFace.PersonId.Value] = PeopleService.CreateTrackedPersonEntity(person);

                            entityChangeTracker.AddNewPerson(person);
                            peopleSubmittedForTracking.Add(person);
                        }
                        else
                        {
                            if (!peopleSubmittedForTracking.Contains(person))
                            {
                                entityChangeTracker.AddModifiedPerson(person);
                                peopleSubmittedForTracking.Add(person);
                            }
                        }
                        face.Person = person;
                    }

                    // Mirrors Execute: manual faces were removed and are added again, while other
                    // faces only had their Deleted flag set.
                    if (face.Source == Repository.Models.FaceSource.Manual)
                    {
                        await FaceService.AddAsync(face, false);
                        entityChangeTracker.AddNewFace(face);
                    }
                    else
                    {
                        if (face.Person != null)
                        {
                            entityChangeTracker.AddModifiedPerson(face.Person);
                            entityChangeTracker.AddOrphanedPersonId((long)face.PersonId);
                        }
                        
                        face.Deleted = false;
                        await FaceService.UpdateAsync(face, false);
                        entityChangeTracker.AddModifiedFace(face);
                    }

                    // Faces meeting the submit quality score are sent back to the recognition
                    // service one at a time and added to the monitor list.
                    if (trackedFace.IsSuitableForRecognition(minSubmitQuality))
                    {
                        await faceRecognitionService.AddFaces(new string[] { trackedFace.ExternalId });
                        AddExternalFacesToMonitorList(new string[] { trackedFace.ExternalId });
                    }

                    entityChangeTracker.AddImageWithDirtyMetadata((long)face.NordetiaImageId, MetadataSections.FaceRegions);
                }

                await dbcontextScope.SaveChangesAsync();
            }

			// Restores each thumbnail that Execute replaced: if the snapshot held thumbnail 7 and
			// the current row has 9, it is set back to 7. It is skipped when either value is null
			// or both are equal.
			if (affectedPeopleRequiringMainFace.Any())
			{
				using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
				{
					foreach (long affectedPersonId in affectedPeopleRequiringMainFace)
					{
                        Repository.Models.Person updatedPerson = await PeopleService.FindAsync(affectedPersonId);
                        if (affectedSourcePeople[affectedPersonId].ThumbnailId != null && updatedPerson.ThumbnailId != null && affectedSourcePeople[affectedPersonId].ThumbnailId.Value != updatedPerson.ThumbnailId.Value)
                        {
                            updatedPerson.ThumbnailId = affectedSourcePeople[affectedPersonId].ThumbnailId.Value;
                            await PeopleService.UpdateAsync(updatedPerson, false);
                            entityChangeTracker.UpdateModifiedPerson(updatedPerson);
                        }
					}

					await dbContextScope.SaveChangesAsync();
				}
			}

            await entityChangeTracker.PublishChangesToDataProvider();
        }

        /// <summary>
        /// Undo is always allowed.
        /// </summary>
        public override async Task<bool> CanUndo()
        {
            return await Task.FromResult(true);
        }

        /// <summary>
        /// A null array loads nothing and leaves the affected images unset. Ids missing from the
        /// data provider are skipped with a warning, and a repeated id is added once per
        /// occurrence. Affected images are the distinct image ids of the loaded faces.
        /// </summary>
        private void LoadAffectedEntities(long[] faceIds)
        {
            if (faceIds != null)
            {
                foreach (long faceId in faceIds)
                {
                    if (!NordetiaDataProvider.Faces.TryGetValue(faceId, out TrackedFace face) || face is null)
                    {
                        logger.Warn("DeleteFacesCommand skipping face {0}; it is no longer in the face list.", faceId);
                        continue;
                    }

                    trackedFaces.Add(face);
                }

                IEnumerable<long> affectedImageIds = trackedFaces.Select(s => (long)s.NordetiaImageId).Distinct();
                SetAffectedImages(affectedImageIds.ToArray());
            }
        }
    }
}
