/*
 * Merges several people into one destination person, and can reverse the merge. Execute transfers
 * group memberships, deletes the sources' suggestions and snapshots each source person and its
 * faces in a first database scope. ExecuteMergeOnAllFaces then reassigns the faces to the
 * destination in a second scope, recording each displaced person. The changes gathered in the
 * entity change tracker are published to the data provider at the end, and external
 * face-recognition subjects are merged when API-tracked faces are involved. Undo recreates any
 * deleted source person with its old Id from the snapshots, then puts each face back on the person
 * id its tracked entry holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Zejji.Entity;
using Nordetia.Core.Commands.Common;

namespace Nordetia.Core.Commands.Entity
{
    public class MergePeopleCommand: BaseUndoableImagingCommand
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private long[] sourcePeopleIds;
        private long destinationPersonId;

        //List of TrackedFace entities that have changed
        private List<TrackedFace> affectedFaces = new List<TrackedFace>();
        /// <summary>
        /// Snapshots of the source people taken before the merge. Undo rebuilds deleted people from
        /// these, using their Id, name, thumbnail id, cluster id and identification status.
        /// </summary>
        private List<TrackedPerson> affectedSourcePeople = new List<TrackedPerson>();

        // List of people who had their face picked away from them.
        private List<TrackedPerson> displacedPeople = new List<TrackedPerson>();

        IRecentlyUsedPeopleService recentlyUsedPeopleService;
        ISuggestionService suggestionService;
        IFaceTemplateService faceTemplateService;

        public MergePeopleCommand(long[] sourcePeopleIds, long destinationPersonId) : base()
        {
            recentlyUsedPeopleService = MvvmCross.Mvx.IoCProvider.Resolve<IRecentlyUsedPeopleService>();
            suggestionService = MvvmCross.Mvx.IoCProvider.Resolve<ISuggestionService>();
            faceTemplateService = MvvmCross.Mvx.IoCProvider.Resolve<IFaceTemplateService>();
            this.sourcePeopleIds = sourcePeopleIds;
            this.destinationPersonId = destinationPersonId;
        }

        public async override Task Execute()
        {
            logger.Debug("Execute() Begin");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("MergePeopleCommand: sourcePeopleIds => {0}, destinationPersonName => {1}", sourcePeopleIds.ToString(), destinationPersonId);
            }

            // An empty id list returns before any scope is opened. This also keeps
            // destinationPerson from staying null for the code after the loop.
            if (!sourcePeopleIds.Any())
            {
                logger.Debug("MergePeopleCommand: No source people provided for merge");
                return;
            }

            var entityChangeTracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            var personGroupService = MvvmCross.Mvx.IoCProvider.Resolve<IPersonGroupService>();

            Person destinationPerson = null;

            using (IDbContextScope dbContext = DbContextScopeFactory.Create())
            {
                
                // Fold the absorbed people's group memberships into the target before the people
                // themselves are deleted, so no membership row is left dangling.
                await personGroupService.TransferMembershipsAsync(sourcePeopleIds, destinationPersonId);

                // Get the people with faces that need updating
                foreach (var sourcePersonId in sourcePeopleIds)
                {
                    // The snapshot is taken before this person's faces or suggestions change, so
                    // Undo sees the person as it was.
                    var sourcePerson = await PeopleService.FindAsync(sourcePersonId);
                    affectedSourcePeople.Add(PeopleService.CreateTrackedPersonEntity(sourcePerson));

                    entityChangeTracker.AddOrphanedPersonId(sourcePerson.Id);

                    // Get all faces connected to this person
                    var associatedFaces = NordetiaDataProvider.Faces.Values.Where(f => f.PersonId == sourcePersonId);

                    // Get the suggestions
                    var associatedSuggestions = await suggestionService.GetAllSuggestionsForPerson(sourcePersonId);

                    //delete the suggestions
                    foreach (var suggestion in associatedSuggestions)
                    {
                        entityChangeTracker.DeleteSuggestion(suggestion);
                        // With immediateCommit false, the deletes wait for the scope's
                        // SaveChangesAsync after the loop.
                        await suggestionService.DeleteAsync(suggestion, immediateCommit: false);
                    }

                    // The Where query above is lazy and is only enumerated here. The faces read
                    // from NordetiaDataProvider are therefore the ones on this person at this
                    // point.
                    foreach (var associatedFace in associatedFaces)
                    {
                        affectedFaces.Add(associatedFace);
                    }

                    // The destination is looked up again and marked modified on every pass. Only
                    // the last lookup is kept for use after the scope.
                    destinationPerson = await PeopleService.FindAsync(destinationPersonId);
                    entityChangeTracker.AddModifiedPerson(destinationPerson);
                    recentlyUsedPeopleService.RemovePerson(sourcePerson.Id);
                }

                await dbContext.SaveChangesAsync();

                // Flag every group that holds the target or one of the merged people so the
                // changed memberships are published
                var sourceIdSet = sourcePeopleIds.ToArray();
                // Runs after the save, so the query sees the transferred memberships. For example,
                // sources [3, 4] and destination 9 flag every group with member 3, 4 or 9.
                var affectedGroups = await personGroupService.GetQueryable()
                    .Include(g => g.Members)
                    .Where(g => g.Members.Any(m => m.PersonId == destinationPersonId || sourceIdSet.Contains(m.PersonId)))
                    .ToListAsync();

                foreach (var group in affectedGroups)
                {
                    entityChangeTracker.AddModifiedGroup(group);
                }
            }

            // Mark the images of all faces as edited to ensure metadata gets updated
            SetAffectedImages(affectedFaces.Where(f => f.NordetiaImageId != null).Select(f => (long)f.NordetiaImageId).Distinct().ToArray());

            // Update the most recently used people to put the target person at the top of the list
            recentlyUsedPeopleService.AddPerson(destinationPerson.Id, destinationPerson.Name);

            // Runs after the first scope is disposed and opens its own scope. Faces are therefore
            // reassigned only once the people, suggestion and group changes are saved.
            await ExecuteMergeOnAllFaces(entityChangeTracker, affectedFaces.ToArray(), destinationPerson);

            var apiTrackedFaces = GetApiTrackedFaces(affectedFaces);

            if (apiTrackedFaces.Any())
            {
                // Only the source names and the destination name go to MergeSubjects. The external
                // ids are queued for monitoring afterwards.
                var externalFaceIds = apiTrackedFaces.Select(f => f.ExternalId).ToArray();
                await FaceRecognitionService.MergeSubjects(affectedSourcePeople.Select(p => p.Name).ToArray(), destinationPerson.Name);
                AddExternalFacesToMonitorList(externalFaceIds);
            }

            // Publishing last sends the person, group, face and image changes gathered across both
            // scopes in one step.
            await entityChangeTracker.PublishChangesToDataProvider();
        }

        public override Task Redo()
        {
            // The lists filled by the earlier Execute are cleared so that re-running it does not
            // record each face and person twice.
            affectedFaces.Clear();
            displacedPeople.Clear();
            affectedSourcePeople.Clear();
            return Execute();
        }

        public override async Task Undo()
        {
            var entityChangeTracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (IDbContextScope dbContext = DbContextScopeFactory.Create())
            {
                //Add the destination person to the list of modified people
                var destinationPerson = await PeopleService.FindAsync(destinationPersonId);
                // The destination is flagged as modified because it loses the faces that are moved
                // back.
                entityChangeTracker.AddModifiedPerson(destinationPerson);

                // Walks the source people, not their faces, so people who owned no faces are
                // recreated as well.
                foreach (var personId in affectedSourcePeople.Select(p => (long?)p.Id))
                {
                    if (personId.HasValue)
                    {
                        // Undo the merge
                        var person = PeopleService.Find((long)personId);

                        // If the person has been deleted, restore it
                        if (person == null)
                        {
                            // The snapshot is found because the loop's ids come from
                            // affectedSourcePeople itself.
                            var originalPerson = affectedSourcePeople.FirstOrDefault(p => p.Id == personId.Value);

                            // Unidentified people are rebuilt from their external cluster id, and
                            // identified ones from their name and thumbnail id.
                            if (originalPerson.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
                            {
                                person = PeopleService.CreateNewUnidentifiedPerson(originalPerson.ExternalClusterId);
                            }
                            else
                            {
                                person = PeopleService.CreateNewIdentifiedPerson(originalPerson.Name, originalPerson.ThumbnailId);
                            }

                            //Make sure the restored person maintains the same Id
                            person.Id = personId.Value;

                            // The person is added with the old Id and without an immediate commit.
                            // The scope's SaveChangesAsync below writes it before any face is
                            // pointed back at it.
                            await PeopleService.AddAsync(person, immediateCommit: false);
                            entityChangeTracker.AddNewPerson(person);
                        }
                        else
                        {
                            entityChangeTracker.AddModifiedPerson(person);
                        }
                    }
                }

                await dbContext.SaveChangesAsync();
            }

            // Runs after the people are saved, so each face's PersonId refers to a person that
            // exists again.
            await UndoMergeOnAllFaces(entityChangeTracker, affectedFaces.ToArray());

            var apiTrackedFaces = GetApiTrackedFaces(affectedFaces);

            if (apiTrackedFaces.Any())
            {
                foreach (var trackedFace in apiTrackedFaces)
                {
                    if (trackedFace.PersonId.HasValue)
                    {
                        // Faces are sent one at a time because each may return to a different
                        // person. Faces without a PersonId are skipped.
                        await faceTemplateService.SetSubjectForFaces(new TrackedFace[] { trackedFace }, trackedFace.PersonId.Value, overrideLimit: false);
                    }
                }
                AddExternalFacesToMonitorList(apiTrackedFaces.Select(f => f.ExternalId).ToArray());
            }

            await entityChangeTracker.PublishChangesToDataProvider();
        }

        private async Task ExecuteMergeOnAllFaces(IEntityChangeTracker changeTracker, TrackedFace[] trackedFaces, Person targetPerson)
        {
            logger.Debug("ExecuteMergeOnAllFaces({0} faces)", trackedFaces.Length);

            using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
            {
                var displacedPeopleIds = new HashSet<long>();

                foreach (var trackedFace in trackedFaces)
                {
                    var face = await FaceService.FindAsync(trackedFace.Id);

                    face.PersonId = targetPerson.Id;
                    await FaceService.UpdateAsync(face, immediateCommit: false);
                    changeTracker.AddModifiedFace(face);

                    // The cast cannot fail here, because every face in the list was chosen for
                    // having a PersonId equal to a source id.
                    long facePersonId = (long)trackedFace.PersonId;
                    // The HashSet makes sure each source person is recorded, flagged and marked
                    // orphaned only once, however many faces it had. For example, five faces of
                    // person 3 add one displaced entry.
                    if (!displacedPeopleIds.Contains(facePersonId))
                    {
                        displacedPeopleIds.Add(facePersonId);

                        var displacedPerson = PeopleService.Find(facePersonId);

                        displacedPeople.Add(PeopleService.CreateTrackedPersonEntity(displacedPerson));

                        changeTracker.AddModifiedPerson(displacedPerson);
                        changeTracker.AddOrphanedPersonId(displacedPerson.Id);
                    }

                    if (trackedFace.NordetiaImageId.HasValue)
                    {
                        // FaceRegions is marked dirty so that each image's face region metadata is
                        // rewritten for the new owner.
                        changeTracker.AddImageWithDirtyMetadata((long)trackedFace.NordetiaImageId, Repository.Enums.MetadataSections.FaceRegions);
                    }
                }

                // One save commits all the face reassignments of the merge together.
                await dbContextScope.SaveChangesAsync();
            }
        }

        private async Task UndoMergeOnAllFaces(IEntityChangeTracker changeTracker, TrackedFace[] trackedFaces)
        {
            // Set db values
            using (IDbContextScope dbContext = DbContextScopeFactory.Create())
            {
                foreach (var trackedFace in trackedFaces)
                {
                    if (trackedFace.PersonId.HasValue)
                    {
                        // The person is looked up only to take its Id. Faces without a stored
                        // PersonId are not updated, but their image is still flagged below.
                        var person = await PeopleService.FindAsync((long)trackedFace.PersonId);
                        var face = await FaceService.FindAsync(trackedFace.Id);
                        face.PersonId = person.Id;
                        await FaceService.UpdateAsync(face, immediateCommit: false);
                        changeTracker.AddModifiedFace(face);
                    }

                    if (trackedFace.NordetiaImageId.HasValue)
                    {
                        changeTracker.AddImageWithDirtyMetadata((long)trackedFace.NordetiaImageId, Repository.Enums.MetadataSections.FaceRegions);
                    }
                }

                await dbContext.SaveChangesAsync();
            }
        }
    }
}
