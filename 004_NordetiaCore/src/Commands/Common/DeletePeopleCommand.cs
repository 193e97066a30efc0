/*
 * Removes people as one undoable command, optionally deleting their faces as well. Execute
 * snapshots each person and each of their faces from NordetiaDataProvider and deletes the person's
 * suggestions. It then either deletes the faces or unlinks them, saves once, and updates the
 * recognition API. Undo re-adds the people from those snapshots, restores or relinks the faces,
 * and resets the remote subject of suitable faces. The snapshot lists are filled only by Execute,
 * so Undo depends on a prior Execute, and Redo clears them first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository;
using Nordetia.Repository.Enums;
using Zejji.Entity;


namespace Nordetia.Core.Commands.Common {
    public class DeletePeopleCommand : BaseUndoableImagingCommand 
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        private ISuggestionService suggestionService;
        private IFaceTemplateService faceTemplateService;
        private IRecentlyUsedPeopleService recentlyUsedPeopleService = Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();
		/// <summary>
		/// The only input kept from the constructor; Execute resolves these ids each time it runs.
		/// </summary>
		private long[] peopleIds;
        private bool deleteFaces = false;

        /// <summary>
        /// Snapshots filled only during Execute; Undo rebuilds people and faces from them.
        /// </summary>
        private List<TrackedPerson> peopleToDelete = new List<TrackedPerson>();
        private List<TrackedFace> affectedFaces = new List<TrackedFace>();


        public DeletePeopleCommand(long[] peopleIds, bool deleteFaces) 
        {
            suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();

			this.peopleIds = peopleIds;
            this.deleteFaces = deleteFaces;
        }

        public override async Task Execute() 
        {
            logger.Debug("Execute() Begin");

            if (logger.IsDebugEnabled)
            {
                logger.Debug(
                    "Delete Faces=> {0}; PeopleIds => {1}",
                    deleteFaces,
                    string.Join(",", peopleIds));
            }

            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (IDbContextScope dbcontextScope = DbContextScopeFactory.Create())
            {
                foreach (long personId in peopleIds)
                {
                    // The database row is what the tracker receives; the provider snapshot, taken
                    // before any change, is what Undo restores.
                    Repository.Models.Person person = await PeopleService.FindAsync(personId);

                    // Indexing the data provider throws if the person is not present there.
                    TrackedPerson trackedPerson = NordetiaDataProvider.People[personId];
                    peopleToDelete.Add(trackedPerson);
                    entityChangeTracker.AddModifiedPerson(person);
                    entityChangeTracker.AddOrphanedPersonId(personId);

                    // Every suggestion involving the person is removed before their faces are
                    // touched.
                    ICollection<Repository.Models.Suggestion> associatedSuggestions = await suggestionService.GetAllSuggestionsForPerson(personId);
                    foreach (Repository.Models.Suggestion suggestion in associatedSuggestions)
                    {
                        await suggestionService.DeleteAsync(suggestion, false);
                        entityChangeTracker.DeleteSuggestion(suggestion);
                    }

                    ICollection<Repository.Models.Face> associatedFaces = await FaceService.GetFacesByPerson(personId);
                    foreach (Repository.Models.Face face in associatedFaces)
                    {
                        // save the associated faces prior to modifying them
                        affectedFaces.Add(NordetiaDataProvider.Faces[face.Id]);

                        // With deleteFaces the face rows are removed; otherwise they stay but lose
                        // their person and suggestion candidacy.
                        if (deleteFaces)
                        {
                            await FaceService.DeleteAsync(face, false);
                            entityChangeTracker.DeleteFace(face);
                        }
                        else
                        {
                            face.PersonId = null;
                            face.SuggestionCandidate = false;
                            await FaceService.UpdateAsync(face, false);
                            entityChangeTracker.AddModifiedFace(face);
                        }

                        entityChangeTracker.AddImageWithDirtyMetadata((long)face.NordetiaImageId, MetadataSections.FaceRegions);
                    }

                    // The person is also dropped from the recently used list.
                    recentlyUsedPeopleService.RemovePerson(trackedPerson.Id);
                }

                // One save commits the changes for all listed people together.
                await dbcontextScope.SaveChangesAsync();
            }

            // Affected images are taken from the snapshots collected above, so they cover every
            // face of every deleted person.
            SetAffectedImages(affectedFaces.Select(f => (long)f.NordetiaImageId).Distinct().ToArray());

            // Remote handling depends on the mode: deleted faces are removed from the API, while
            // unlinked faces have their subject reset and are added to the monitor list.
            TrackedFace[] apiTrackedFaces = GetApiTrackedFaces(affectedFaces);
            if (apiTrackedFaces.Any())
            {
                if (deleteFaces)
                {
                    string[] externalFaceIds = apiTrackedFaces.Select(f => f.ExternalId).ToArray();
                    await FaceRecognitionService.DeleteFaces(externalFaceIds);
                }
                else
                {
                   string[] externalFaceIds = apiTrackedFaces.Select(f => f.ExternalId).ToArray();
                   await FaceRecognitionService.ResetSubject(externalFaceIds);
                   AddExternalFacesToMonitorList(externalFaceIds);
                }
            }

            await entityChangeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            // Both lists are cleared because Execute appends to them; otherwise Undo would restore
            // people and faces twice.
            peopleToDelete.Clear();
            affectedFaces.Clear();

            // simply re-execute execute again since the logic is the same
            return Execute();
        }

        public override async Task Undo()
        {
            logger.Debug("Undo()");

            if (logger.IsDebugEnabled)
            {
                logger.Debug(
                    "PeopleIds => {0}", 
                    string.Join(",", peopleIds));
            }

            IEntityChangeTracker entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // Computed from the snapshots before any database work; only these faces get a remote
            // subject restored below.
            TrackedFace[] apiTrackedFaces = GetApiTrackedFaces(affectedFaces);
            TrackedFace[] nonApiTrackedFaces = GetFacesNotApiTracked(affectedFaces);

            // Only faces meeting this suggestion quality score have their subject set back
            // remotely.
            float minFaceQuality = SettingsService.GetSettings().MinimumSuggestionFaceQualityScore;

            using (IDbContextScope dbcontextScope = DbContextScopeFactory.Create())
            {
                // People are added before the faces so that restored faces can refer to them.
                foreach (TrackedPerson trackedPerson in peopleToDelete)
                {
                    Repository.Models.Person person = trackedPerson.ToPerson();
                    await PeopleService.AddAsync(person, false);
                    entityChangeTracker.AddNewPerson(person);
                }

                foreach (TrackedFace trackedFace in affectedFaces)
                {
                    Repository.Models.Face face;
                    if (deleteFaces)
                    {
                        face = trackedFace.ToFace();
                        face.Deleted = false;
                        face.SuggestionCandidate = false;
                        FaceService.Add(face);
                        entityChangeTracker.AddNewFace(face);
                    }
                    else
                    {
                        face = FaceService.Find(trackedFace.Id);
                        // The person id comes back from the snapshot, while suggestion candidacy
                        // stays off, as Execute left it.
                        face.PersonId = trackedFace.PersonId;
                        face.SuggestionCandidate = false;

                        FaceService.Update(face);

                        entityChangeTracker.AddModifiedFace(face);
                    }

                    // The null check matters because NordetiaImageId may be missing on a face
                    // rebuilt from its snapshot.
                    if (face.NordetiaImageId != null)
                        entityChangeTracker.AddImageWithDirtyMetadata((long)face.NordetiaImageId, MetadataSections.FaceRegions);
                }

                await dbcontextScope.SaveChangesAsync();
            }

            // Faces are grouped by their original person: snapshots A and B for person 5 and C for
            // person 8 give the ids [5, 8], and the loop for 5 handles A and B.
            if (apiTrackedFaces.Any())
            {
                long[] affectedPersonIds = apiTrackedFaces.Where(f => f.PersonId != null).Select(f => (long)f.PersonId).Distinct().ToArray();

                foreach (long personId in affectedPersonIds)
                {
                    // Looks up the deleted person's snapshot with this id; its Id becomes the
                    // restored subject.
                    TrackedPerson originalPerson = peopleToDelete.Where(p => p.Id == personId).FirstOrDefault();
                    TrackedFace[] trackedFaces = apiTrackedFaces.Where(f => f.PersonId != null && f.PersonId == personId).ToArray();
                    string[] personFaceIds = trackedFaces.Select(f => f.ExternalId).ToArray();
                    // Only faces passing the quality threshold get their subject restored, but all
                    // of the person's faces are added to the monitor list.
                    TrackedFace[] facesToRestoreSubject = trackedFaces.Where(f => f.IsSuitableForRecognition(minFaceQuality)).ToArray();

                    if (facesToRestoreSubject.Any())
                        await faceTemplateService.SetSubjectForFaces(facesToRestoreSubject, originalPerson.Id, false);
    
                    AddExternalFacesToMonitorList(personFaceIds);
                }
            }

            await entityChangeTracker.PublishChangesToDataProvider();
        }
    }
}
