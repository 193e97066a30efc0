/*
 * Gathers pending changes to people, faces, suggestions, keywords, groups, image-keyword links and
 * image metadata in per-kind sets and dictionaries, then applies them in one pass to the in-memory
 * collections of the data provider. The Add/Delete/Modified methods only record items; nothing
 * reaches the data provider until PublishChangesToDataProvider runs. That method holds the
 * provider's Locker on a thread-pool task and applies removals first, then additions, then
 * modifications. After that it refreshes faces, cleans up orphaned people, saves dirty image
 * metadata and queues a metadata job, and finally raises the published event and updates the
 * people-count licence constraint. Publishing does not clear the recorded changes, so callers pair
 * it with ResetChanges before the tracker is reused.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.FileProcessing
{
    public class EntityChangeTracker : IEntityChangeTracker
    {
        /// <summary>
        /// One logger is shared by all tracker instances because the field is static.
        /// </summary>
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        private IDbContextScopeFactory dbContextScopeFactory;

        /// <summary>
        /// Holds the in-memory collections and the Locker that PublishChangesToDataProvider and
        /// CleanupOrphanedPeople update.
        /// </summary>
        private INordetiaDataProviderService nordetiaDataProvider;

        // Services
        private IPeopleService peopleService;
        private IPersonGroupService personGroupService;
        private ISuggestionService suggestionService;
        private IFaceRecognitionService faceRecognitionService;
        private INordetiaImageKeywordService nordetiaImageKeywordService;
        private IApplicationManagerService applicationManagerService;
        private IFaceService faceService;
        private INordetiaImageService nordetiaImageService;
        private IRecentlyUsedPeopleService recentlyUsedPeopleService;
        private IJobQueue jobQueue;
        private readonly ILicenseManagerService licenseManagerService;

        /// <summary>
        /// New entities are keyed by the entity objects themselves, so duplicates are detected by
        /// the entity type's own equality, not by Id.
        /// </summary>
        private HashSet<Person> newPeople = new HashSet<Person>();
        /// <summary>
        /// Keyed by person Id, so registering the same Id again replaces the earlier instance and
        /// the last one is published.
        /// </summary>
        private Dictionary<long, Person> modifiedPeople = new Dictionary<long, Person>();
        /// <summary>
        /// Only the keys are read at publish time: every face in the provider whose PersonId
        /// matches a key is reloaded from the face service.
        /// </summary>
        private Dictionary<long, Person> modifiedTrackedPerson = new Dictionary<long, Person>();
        /// <summary>
        /// Deletions are recorded by Id only, so the entity instance passed to DeletePerson is not
        /// kept.
        /// </summary>
        private HashSet<long> deletedPeople = new HashSet<long>();

        private HashSet<Suggestion> newSuggestions = new HashSet<Suggestion>();
        private HashSet<long> deletedSuggestions = new HashSet<long>();

        private HashSet<Face> newFaces = new HashSet<Face>();
        /// <summary>
        /// Holds whatever sequence was last passed to AddSavedForLaterFaces; a later call replaces
        /// it instead of merging with it.
        /// </summary>
        private IEnumerable<long> savedForLaterFaces = new HashSet<long>();
        /// <summary>
        /// Replaced wholesale by DeleteSavedForLaterFaces, like the field above; its ids are
        /// removed from the provider's Faces without being reloaded.
        /// </summary>
        private IEnumerable<long> deletedSavedForLaterFaces = new HashSet<long>();

        private Dictionary<long, Face> modifiedFaces = new Dictionary<long, Face>();
        private HashSet<long> deletedFaces = new HashSet<long>();
        /// <summary>
        /// Ids in this set are removed from the provider's Faces at publish time, in the same way
        /// as deleted faces.
        /// </summary>
        private HashSet<long> restoredFaces = new HashSet<long>();

        private HashSet<Keyword> newKeywords = new HashSet<Keyword>();
        private HashSet<long> deletedKeywords = new HashSet<long>();
        /// <summary>
        /// These are only candidates: a person is deleted at publish time only if their tracked
        /// FacesCount is zero by then.
        /// </summary>
        private HashSet<long> orphanedPeopleIds = new HashSet<long>();

        private HashSet<PersonGroup> newGroups = new HashSet<PersonGroup>();
        private Dictionary<long, PersonGroup> modifiedGroups = new Dictionary<long, PersonGroup>();
        private HashSet<long> deletedGroups = new HashSet<long>();

        private HashSet<NordetiaImageKeyword> newImageKeywords = new HashSet<NordetiaImageKeyword>();
        private HashSet<long> deletedImageKeywords = new HashSet<long>();

        private struct ImageDirtyMetadata
        {
            public long NordetiaImageId { get; set; }
            public MetadataSections MetadataSections { get; set; }
        }
        /// <summary>
        /// Maps an image Id to the union of every MetadataSections value registered for it during
        /// the batch.
        /// </summary>
        private Dictionary<long, MetadataSections> modifiedImages = new Dictionary<long, MetadataSections>();

        public EntityChangeTracker(IDbContextScopeFactory dbContextScopeFactory, INordetiaDataProviderService nordetiaDataProvider,
            IPeopleService peopleService, IPersonGroupService personGroupService, ISuggestionService suggestionService,
            IFaceRecognitionService faceRecognitionService, INordetiaImageKeywordService nordetiaImageKeywordService, IApplicationManagerService applicationManagerService,
            IFaceService faceService, INordetiaImageService nordetiaImageService, IRecentlyUsedPeopleService recentlyUsedPeopleService, IJobQueue jobQueue,
            ILicenseManagerService licenseManagerService)
        {
            this.dbContextScopeFactory = dbContextScopeFactory;
            this.nordetiaDataProvider = nordetiaDataProvider;
            this.peopleService = peopleService;
            this.personGroupService = personGroupService;
            this.suggestionService = suggestionService;
            this.faceRecognitionService = faceRecognitionService;
            this.nordetiaImageKeywordService = nordetiaImageKeywordService;
            this.applicationManagerService = applicationManagerService;
            this.faceService = faceService;
            this.nordetiaImageService = nordetiaImageService;
            this.recentlyUsedPeopleService = recentlyUsedPeopleService;
            this.jobQueue = jobQueue;
            this.licenseManagerService = licenseManagerService;
        }

        public void AddNewPerson(Person person)
        {
            // Duplicates are detected by the Person object's own equality, so two distinct
            // instances with the same Id can both be recorded.
            if (!newPeople.Contains(person)) newPeople.Add(person);
        }

        public void AddModifiedPerson(Person person)
        {
             // Indexer assignment overwrites any earlier entry for this Id, so the last instance
             // registered wins.
             modifiedPeople[person.Id] = person;
        }

        public void UpdateModifiedPerson(Person person)
        {
            // Removing and then adding has the same effect as the indexer assignment in
            // AddModifiedPerson: the newest instance replaces any earlier one.
            if (modifiedPeople.ContainsKey(person.Id)) modifiedPeople.Remove(person.Id);
            modifiedPeople.Add(person.Id, person);
        }

        public void DeletePerson(Person person)
        {
            // Only the Id is recorded, so a null person throws here rather than being ignored.
            if (!deletedPeople.Contains(person.Id)) deletedPeople.Add(person.Id);
        }

        public void AddModifiedTrackedPerson(Person person)
        {
            // Unlike AddModifiedPerson, the first instance registered for an Id is kept and later
            // ones are dropped; only the Id matters at publish time.
            if (!modifiedTrackedPerson.ContainsKey(person.Id))
                modifiedTrackedPerson.Add(person.Id, person);
        }

        public void AddNewSuggestion(Suggestion suggestion)
        {
            if (!newSuggestions.Contains(suggestion)) newSuggestions.Add(suggestion);
        }

        public void DeleteSuggestion(Suggestion suggestion)
        {
            if (!deletedSuggestions.Contains(suggestion.Id)) deletedSuggestions.Add(suggestion.Id);
        }

        public void AddNewFace(Face face)
        {
            if (!newFaces.Contains(face)) newFaces.Add(face);
        }

        public void AddModifiedFace(Face face)
        {
            // Null faces and faces without a stored Id (zero or negative) are ignored. For a given
            // Id, the last instance registered is the one published.
            if (face == null || face.Id <= 0) return;

            modifiedFaces[face.Id] = face;
        }

        public void AddSavedForLaterFaces(IEnumerable<long> faceIds)
        {
            // Stores the caller's sequence reference, not a copy, so it is enumerated only when
            // PublishChangesToDataProvider reads it.
            savedForLaterFaces = faceIds;
        }

        public void DeleteSavedForLaterFaces(IEnumerable<long> faceIds)
        {
            deletedSavedForLaterFaces = faceIds;
        }

        public void DeleteFace(Face face)
        {
            // A null face is ignored; otherwise deletion is recorded by Id through the overload
            // below.
            if (face != null) DeleteFace(face.Id);
        }

        public void DeleteFace(long faceId)
        {
            if (!deletedFaces.Contains(faceId)) deletedFaces.Add(faceId);
        }

        public void AddNewKeyword(Keyword keyword)
        {
            if (!newKeywords.Contains(keyword)) newKeywords.Add(keyword);
        }

        public void DeleteKeyword(Keyword keyword)
        {
            if (!deletedKeywords.Contains(keyword.Id)) deletedKeywords.Add(keyword.Id);
        }

        public void AddOrphanedPersonId(long personId)
        {
            if (!orphanedPeopleIds.Contains(personId)) orphanedPeopleIds.Add(personId);
        }

        public void AddNewImageKeyword(NordetiaImageKeyword imageKeyword)
        {
            if (!newImageKeywords.Contains(imageKeyword))
                newImageKeywords.Add(imageKeyword);
        }

        public void DeleteImageKeyword(NordetiaImageKeyword imageKeyword)
        {
            if (imageKeyword != null && !deletedImageKeywords.Contains(imageKeyword.Id))
                deletedImageKeywords.Add(imageKeyword.Id);
        }

        public void AddNewGroup(PersonGroup group)
        {
            // Null groups are ignored, and duplicates are detected by the group object's own
            // equality.
            if (group != null && !newGroups.Contains(group)) newGroups.Add(group);
        }

        public void AddModifiedGroup(PersonGroup group)
        {
            // Null groups and groups without a stored Id (zero or negative) are ignored; for a
            // given Id the last instance registered is the one published.
            if (group == null || group.Id <= 0) return;

            modifiedGroups[group.Id] = group;
        }

        public void DeleteGroup(PersonGroup group)
        {
            if (group != null && !deletedGroups.Contains(group.Id)) deletedGroups.Add(group.Id);
        }

        public void AddImageWithDirtyMetadata(long nordetiaImageId, MetadataSections metadataSections)
        {
            // The first registration for an image stores its sections as given. Later
            // registrations OR into the stored value, so flagging sections A and then B leaves A|B
            // and no earlier flag is lost.
            if (!modifiedImages.ContainsKey(nordetiaImageId)) modifiedImages.Add(nordetiaImageId, metadataSections);
            else
            {
                MetadataSections previousDirtySections = modifiedImages[nordetiaImageId];
                modifiedImages[nordetiaImageId] = metadataSections | previousDirtySections;
            }
        }

        public async Task PublishChangesToDataProvider()
        {
            // Counts are built only when debug logging is on, which avoids the Count() enumeration
            // of the two saved-for-later sequences otherwise.
            if (logger.IsDebugEnabled)
            {
                if (newPeople.Any()) logger.Debug("Added {0} new People", newPeople.Count);
                if (modifiedPeople.Any()) logger.Debug("Modified {0} People", modifiedPeople.Count);
                if (modifiedTrackedPerson.Any()) logger.Debug("Modified Tracked {0} Person", modifiedTrackedPerson.Count);
                if (deletedPeople.Any()) logger.Debug("Deleted {0} People", deletedPeople.Count);
                if (newSuggestions.Any()) logger.Debug("Added {0} Suggestions", newSuggestions.Count);
                if (deletedSuggestions.Any()) logger.Debug("Deleted {0} Suggestions", deletedSuggestions.Count);
                if (newFaces.Any()) logger.Debug("Added {0} Faces", newFaces.Count);
                if (modifiedFaces.Any()) logger.Debug("Modified {0} Faces", modifiedFaces.Count);
                if (deletedFaces.Any()) logger.Debug("Deleted {0} Faces", deletedFaces.Count);
                if (restoredFaces.Any()) logger.Debug("Restored {0} Faces", restoredFaces.Count);
                if (newKeywords.Any()) logger.Debug("Added {0} Keywords", newKeywords.Count);
                if (deletedKeywords.Any()) logger.Debug("Deleted {0} Keywords", deletedKeywords.Count);
                if (orphanedPeopleIds.Any()) logger.Debug("Potential Orphans: {0}", orphanedPeopleIds.Count);
                if (newImageKeywords.Any()) logger.Debug("Added {0} ImageKeywords", newImageKeywords.Count);
                if (deletedImageKeywords.Any()) logger.Debug("Deleted {0} ImageKeywords", deletedImageKeywords.Count);
                if (newGroups.Any()) logger.Debug("Added {0} Groups", newGroups.Count);
                if (modifiedGroups.Any()) logger.Debug("Modified {0} Groups", modifiedGroups.Count);
                if (deletedGroups.Any()) logger.Debug("Deleted {0} Groups", deletedGroups.Count);
                if (modifiedImages.Any()) logger.Debug("Dirty Images: {0}", modifiedImages.Count);
                if (savedForLaterFaces.Any()) logger.Debug("Saved For Later {0} Faces", savedForLaterFaces.Count());
                if (deletedSavedForLaterFaces.Any()) logger.Debug("Deleted {0} Saved For Later Faces", deletedSavedForLaterFaces.Count());
            }

            await Task.Run(() =>
            {
                // Every change below runs while holding the provider's Locker, so other code that
                // locks the same object never sees a half-applied batch.
                lock (nordetiaDataProvider.Locker)
                {
                    // remove deleted suggestions first
                    foreach (long suggestionId in deletedSuggestions)
                    {
                        // The Contains check skips ids that are already gone, so
                        // items[suggestionId] inside DoRemove is reached only for an existing key.
                        if (nordetiaDataProvider.Suggestions.Contains(suggestionId))
                        {
                            var deletedSuggestion = nordetiaDataProvider.Suggestions[suggestionId];
                            logger.Debug("Removed Suggestion: Id=>{0}, PersonId=>{1}, FaceId=>{2}", deletedSuggestion.Id, deletedSuggestion.PersonId, deletedSuggestion.FaceId);
                            nordetiaDataProvider.Suggestions.DoRemove(items => new KeyValuePair<long, TrackedSuggestion>(suggestionId, items[suggestionId]));
                        }
                    }

                    // Suggestions that point at a face being deleted are removed even if they were
                    // never registered for deletion. For example, deleting face 7 removes a
                    // suggestion with FaceId 7 and lowers its person's SuggestionsCount by one.
                    if (deletedFaces.Count > 0)
                    {
                        var deletedFaceIds = new HashSet<long>(deletedFaces);
                        // ToList takes a snapshot of matching ids before any removal, so the loop
                        // below does not enumerate Suggestions while changing it.
                        List<long> orphanedByDeletedFace = nordetiaDataProvider.Suggestions.Values
                            .Where(e => deletedFaceIds.Contains(e.FaceId))
                            .Select(g => g.Id)
                            .ToList();

                        foreach (long suggestionId in orphanedByDeletedFace)
                        {
                            // Guards the items[suggestionId] lookup in case the id is already
                            // absent from Suggestions.
                            if (!nordetiaDataProvider.Suggestions.Contains(suggestionId)) continue;

                            var orphaned = nordetiaDataProvider.Suggestions[suggestionId];
                            logger.Warn("Removed Suggestion left behind after face delete: Id=>{0}, PersonId=>{1}, FaceId=>{2}",
                                orphaned.Id, orphaned.PersonId, orphaned.FaceId);
                            nordetiaDataProvider.Suggestions.DoRemove(items => new KeyValuePair<long, TrackedSuggestion>(suggestionId, items[suggestionId]));

                            if (nordetiaDataProvider.People.Contains(orphaned.PersonId))
                            {
                                var owningPerson = nordetiaDataProvider.People[orphaned.PersonId];
                                // The count is decremented only while positive, so it never goes
                                // below zero.
                                if (owningPerson.SuggestionsCount > 0) owningPerson.SuggestionsCount--;
                            }
                        }
                    }

                    // remove deleted faces..
                    foreach (long faceId in deletedFaces)
                    {
                        // This runs after the suggestion cleanup above, which scans Suggestions by
                        // FaceId and does not depend on the faces still being present.
                        if (nordetiaDataProvider.Faces.Contains(faceId))
                            nordetiaDataProvider.Faces.DoRemove(items => new KeyValuePair<long, TrackedFace>(faceId, items[faceId]));
                    }

                    foreach (long faceId in restoredFaces)
                    {
                        if (nordetiaDataProvider.Faces.Contains(faceId))
                            nordetiaDataProvider.Faces.DoRemove(items => new KeyValuePair<long, TrackedFace>(faceId, items[faceId]));
                    }

                    // remove deleted people..
                    foreach (long personId in deletedPeople)
                    {
                        if (nordetiaDataProvider.People.Contains(personId))
                            nordetiaDataProvider.People.DoRemove(items => new KeyValuePair<long, TrackedPerson>(personId, items[personId]));
                    }

                    // After the people are removed, their Ids are also stripped from every
                    // in-memory group's member list.
                    if (deletedPeople.Count > 0)
                    {
                        foreach (long personId in deletedPeople)
                        {
                            RemovePersonFromInMemoryGroups(personId);
                        }
                    }

                    // remove deleted groups..
                    foreach (long groupId in deletedGroups)
                    {
                        if (nordetiaDataProvider.Groups.Contains(groupId))
                            nordetiaDataProvider.Groups.DoRemove(items => new KeyValuePair<long, TrackedPersonGroup>(groupId, items[groupId]));
                    }

                    // remove deleted keywords..
                    foreach (long keywordId in deletedKeywords)
                    {
                        if (nordetiaDataProvider.Keywords.Contains(keywordId))
                            nordetiaDataProvider.Keywords.DoRemove(items => new KeyValuePair<long, TrackedKeyword>(keywordId, items[keywordId]));
                    }

                    // remove deleted NordetiaImageKeywords..
                    foreach (long imageKeywordId in deletedImageKeywords)
                    {
                        if (nordetiaDataProvider.ImageKeywords.Contains(imageKeywordId))
                            nordetiaDataProvider.ImageKeywords.DoRemove(items => new KeyValuePair<long, TrackedNordetiaImageKeyword>(imageKeywordId, items[imageKeywordId]));
                    }

                    // commit any new people to the data provider..
                    foreach (var newPerson in newPeople)
                    {
                        if (logger.IsTraceEnabled)
                        {
                            // The negative-Id warning is written only when trace logging is
                            // enabled, even though it is logged at warning level.
                            if (newPerson.Id < 0)
                            {
                                logger.Warn($"Appearing to add a new person with an Id of {newPerson.Id}!!");
                            }
                        }
                        // A person already present is left unchanged here; changes to existing
                        // people go through modifiedPeople further below.
                        if (!nordetiaDataProvider.People.Contains(newPerson.Id))
                        {
                            nordetiaDataProvider.People.DoAdd(items => new KeyValuePair<long, TrackedPerson>(newPerson.Id, peopleService.CreateTrackedPersonEntity(newPerson)));
                            if (logger.IsTraceEnabled)
                            {
                                logger.Trace($"Added new person with Id {newPerson.Id}");
                            }
                        }
                    }

                    // commit any new faces to the data provider..
                    if (newFaces.Any())
                    {
                        foreach (var newFaces in newFaces)
                        {
                            // An existing face is not replaced; the trace line below is still
                            // written for it.
                            if (!nordetiaDataProvider.Faces.Contains(newFaces.Id))
                                nordetiaDataProvider.Faces.DoAdd(items => new KeyValuePair<long, TrackedFace>(newFaces.Id, faceService.CreateTrackedFaceEntity(newFaces)));
                            if (logger.IsTraceEnabled)
                            {
                                logger.Trace($"Added new face with Id {newFaces.Id}");
                            }
                        }
                    }

                    // commit any suggestions to the data provider..
                    if (newSuggestions.Any())
                    {
                        if (logger.IsTraceEnabled)
                        {
                            foreach (var suggestion in newSuggestions)
                            {
                                logger.Trace("Added Suggestion: Id=>{0}, PersonId=>{1}, FaceId=>{2}", suggestion.Id, suggestion.PersonId, suggestion.FaceId);
                            }
                        }

                        // if adding multiple items, bulk add the entire suggestions collection in one operation…
                        if (newSuggestions.Count > 5)
                            nordetiaDataProvider.Suggestions.DoAddRange(items => newSuggestions.Select(h => new KeyValuePair<long, TrackedSuggestion>(h.Id, TrackedSuggestion.FromSuggestion(h))));
                        else
                        {
                            // otherwise just process individually..
                            foreach (var s in newSuggestions)
                            {
                                nordetiaDataProvider.Suggestions.DoAdd(items => new KeyValuePair<long, TrackedSuggestion>(s.Id, TrackedSuggestion.FromSuggestion(s)));
                            }
                        }
                    }

                    // New keywords are always added in one bulk call, without checking whether the
                    // Ids are already present.
                    if (newKeywords.Any())
                        nordetiaDataProvider.Keywords.DoAddRange(items => newKeywords.Select(k => new KeyValuePair<long, TrackedKeyword>(k.Id, TrackedKeyword.FromKeyword(k))));

                    // commit any groups to the data provider..
                    if (newGroups.Any())
                    {
                        foreach (var group in newGroups)
                        {
                            // Groups already in the provider are skipped here; modifiedGroups
                            // handles updates to existing groups.
                            if (!nordetiaDataProvider.Groups.Contains(group.Id))
                                nordetiaDataProvider.Groups.DoAdd(items => new KeyValuePair<long, TrackedPersonGroup>(group.Id, personGroupService.CreateTrackedPersonGroup(group)));
                        }
                    }

                    // Image-keyword links are always added in bulk, without an existence check.
                    if (newImageKeywords.Any())
                        nordetiaDataProvider.ImageKeywords.DoAddRange(items => newImageKeywords.Select(ik => new KeyValuePair<long, TrackedNordetiaImageKeyword>(ik.Id, nordetiaImageKeywordService.CreateTrackedNordetiaImageKeywordEntity(ik))));

                    // commit any modified faces…
                    // NOTE: if a Person is modified, we update all of their faces further below…
                    if (modifiedFaces.Any())
                    {
                        // Each registered Face is turned into a fresh TrackedFace, and the
                        // provider's entry is replaced only if that Id already exists. Faces that
                        // are missing are logged and not added.
                        foreach (Face updatedFace in modifiedFaces.Values)
                        {
                            TrackedFace updatedTrackedFace = faceService.CreateTrackedFaceEntity(updatedFace);

                            if (logger.IsTraceEnabled)
                            {
                                logger.Trace($"Updating Face with Id {updatedTrackedFace.Id}");
                            }

                            if (nordetiaDataProvider.Faces.ContainsKey(updatedTrackedFace.Id))
                            {
                                nordetiaDataProvider.Faces.DoSetItem(items => new KeyValuePair<long, TrackedFace>(updatedTrackedFace.Id, updatedTrackedFace));
                            }
                            else
                            {
                                logger.Warn($"Received request to modify Face with Id {updatedTrackedFace.Id} but it was not found in the Global Faces List! skipping update..");
                            }
                        }
                    }

                    // commit any modified people…
                    if (modifiedPeople.Any())
                    {
                        // Select is lazy, so each TrackedPerson is created only as the loop
                        // reaches it.
                        var updatedTrackedPeople = modifiedPeople.Values.Select(p => peopleService.CreateTrackedPersonEntity(p));

                        foreach (TrackedPerson modifiedTrackedPerson in updatedTrackedPeople)
                        {
                            if (logger.IsTraceEnabled)
                            {
                                logger.Trace($"Updating person with Id {modifiedTrackedPerson.Id}");
                            }

                            // Will overwrite whether or not it already exists..
                            nordetiaDataProvider.People.DoSetItem(items =>
                            new KeyValuePair<long, TrackedPerson>(modifiedTrackedPerson.Id, modifiedTrackedPerson));
                        }
                    }

                    if (modifiedGroups.Any())
                    {
                        // Groups are upserted: an existing Id is replaced and a missing one is
                        // added, unlike modified faces, which are skipped when missing.
                        foreach (PersonGroup updatedGroup in modifiedGroups.Values)
                        {
                            TrackedPersonGroup updatedTrackedGroup = personGroupService.CreateTrackedPersonGroup(updatedGroup);
                            if (nordetiaDataProvider.Groups.Contains(updatedTrackedGroup.Id))
                                nordetiaDataProvider.Groups.DoSetItem(items => new KeyValuePair<long, TrackedPersonGroup>(updatedTrackedGroup.Id, updatedTrackedGroup));
                            else nordetiaDataProvider.Groups.DoAdd(items => new KeyValuePair<long, TrackedPersonGroup>(updatedTrackedGroup.Id, updatedTrackedGroup));
                        }
                    }

                    // if a person record has been marked as modified, we need to update all of their associated faces…
                    // so that services that consume face data can get the correct information..
                    if (modifiedTrackedPerson.Any())
                    {
                        // This runs after the modified faces above, so a face belonging to a
                        // tracked person ends up with the version reloaded by GetFaceDetails,
                        // blocking on its result inside the lock.
                        foreach (long personId in modifiedTrackedPerson.Keys)
                        {
                            var facesForPerson =
                            nordetiaDataProvider.Faces.Values.Where(f => f.PersonId == personId);
                            foreach (var faceForPerson in facesForPerson)
                            {
                                Face updatedFace = faceService.GetFaceDetails(faceForPerson.Id).Result;
                                TrackedFace updatedTrackedFace = faceService.CreateTrackedFaceEntity(updatedFace);

                                nordetiaDataProvider.Faces.DoSetItem(items =>
                                    new KeyValuePair<long, TrackedFace>(updatedTrackedFace.Id, updatedTrackedFace));
                            }
                        }
                    }

                    if (savedForLaterFaces.Any())
                    {
                        // Every listed face is first dropped from the provider, then re-read
                        // through Find inside a read-only scope that joins any existing one. An id
                        // whose face is not found stays removed: for ids {3, 9} with 9 missing,
                        // only face 3 is added back.
                        using (dbContextScopeFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
                        {
                            // remove faces in Id list identified as SavedForLaterFaces
                            long[] savedForLaterFacesIds = savedForLaterFaces.ToArray();
                            // ToArray fixes the stored sequence once, so the removal and the
                            // reload loop use the same ids.
                            nordetiaDataProvider.Faces.RemoveRange(savedForLaterFacesIds);

                            var refreshedFaces = new List<KeyValuePair<long, TrackedFace>>(savedForLaterFacesIds.Length);
                            foreach (long savedForLaterFaceId in savedForLaterFacesIds)
                            {
                                Face savedForLaterFaceDatabaseVersion = faceService.Find(savedForLaterFaceId);
                                if (savedForLaterFaceDatabaseVersion == null)
                                {
                                    logger.Warn("Saved-for-later face Id {0} was not found when publishing changes; skipping in-memory refresh.", savedForLaterFaceId);
                                    continue;
                                }

                                refreshedFaces.Add(new KeyValuePair<long, TrackedFace>(
                                    savedForLaterFaceId,
                                    faceService.CreateTrackedFaceEntity(savedForLaterFaceDatabaseVersion)));
                            }

                            // The bulk add is skipped when no face could be reloaded.
                            if (refreshedFaces.Count > 0)
                                nordetiaDataProvider.Faces.DoAddRange(_ => refreshedFaces);
                        }
                    }

                    if (deletedSavedForLaterFaces.Any())
                    {
                        // These ids are only removed and, unlike the saved-for-later set, are not
                        // reloaded from the database.
                        nordetiaDataProvider.Faces.RemoveRange(deletedSavedForLaterFaces.Select(f => f));
                    }

                    if (orphanedPeopleIds.Any())
                    {
                        // Orphan cleanup runs after the people updates above, so it reads the
                        // FacesCount of any person entity replaced in this same publish.
                        CleanupOrphanedPeople();
                    }

                    // meta processing for dirtied images..
                    if (modifiedImages.Any())
                    {
                        // A new scope is forced so that all image updates in this batch are saved
                        // together by the single SaveChanges call below.
                        using (IDbContextScope dbContext = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
                        {
                            // update the data repository and tracked images..
                            foreach (long imageKey in modifiedImages.Keys)
                            {
                                // An image that no longer exists is skipped so the rest of the
                                // batch still runs.
                                NordetiaImage modifiedImage = nordetiaImageService.Find(imageKey);
                                // An image that can no longer be found is skipped, but its Id is
                                // still passed to the job queued below, because the job is built
                                // from every key.
                                if (modifiedImage == null)
                                {
                                    logger.Warn("Dirty image Id {0} was not found when publishing changes; skipping metadata update.", imageKey);
                                    continue;
                                }
                                // The version goes up once per publish. The batch's sections are
                                // ORed onto the image's stored dirty sections, so sections still
                                // waiting from an earlier batch stay flagged.
                                modifiedImage.MetadataVersion++;
                                modifiedImage.DirtyMetadataSections |= modifiedImages[imageKey];
                                // A previous write failure is cleared so the queued job tries the
                                // image again with the updated sections.
                                ClearMetadataWriteFailureForRetry(modifiedImage);
                                nordetiaImageService.Update(modifiedImage);
                            }

                            // SaveChanges is wrapped in SqliteBusyRetry so a busy SQLite database
                            // gets retried before the publish fails.
                            SqliteBusyRetry.Run(() => dbContext.SaveChanges(), logger, "PublishChanges dirty metadata SaveChanges", 5);
                        }

                        // enqueue a job for processing image files asynchronously..
                        jobQueue.EnqueueJob(
                            new UpdateDirtyImagesMetadataJob(modifiedImages.Keys.ToArray(), JobPriority.Low));
                    }
                }

                // The event is raised after the lock is released but still on the background task,
                // so listeners see the whole batch applied; an exception thrown inside the lock
                // skips it.
                applicationManagerService.RaiseEntityChangesPublished(this);
                logger.Debug("PublishChangesToDataProvider() completed publishing changes.");
            });

            // update people count constraint..
            if (licenseManagerService.HasPeopleCountConstraint() && ((newPeople.Count > 0 || modifiedPeople.Count > 0) || deletedPeople.Count > 0))
                licenseManagerService.UpdatePeopleCountConstraint();
        }

        /// <summary>
        /// Deletes each orphan candidate that is still in the provider with no faces, in the
        /// database and in memory, inside one new scope that is saved once at the end. For each
        /// such person it removes their suggestions, clears PersonId on their deleted faces,
        /// deletes the person, and drops them from groups and recently used people. Names of
        /// unidentified people are collected and their face-recognition subjects are deleted only
        /// after the save.
        /// </summary>
        private void CleanupOrphanedPeople()
        {
            List<string> subjectNamesToDelete = new List<string>();

            using (IDbContextScope dbContextScope = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                foreach (long orphanedPersonId in orphanedPeopleIds)
                {
                    if (nordetiaDataProvider.People.Contains(orphanedPersonId))
                    {
                        TrackedPerson orphanedTrackedPerson = nordetiaDataProvider.People[orphanedPersonId];

                        // A candidate that still has faces is kept and only logged; this is the
                        // only test that decides whether an orphan is deleted.
                        if (orphanedTrackedPerson.FacesCount == 0)
                        {
                            logger.Debug(
                                "Deleting orphaned person with Id {0}; Name: {1}; ClusterId: {2}. It had {3} suggestions, which will also be removed",
                                orphanedTrackedPerson.Id, orphanedTrackedPerson.Name, orphanedTrackedPerson.ExternalClusterId, orphanedTrackedPerson.SuggestionsCount);

                            // Remove any suggestions associated with the orphan.
                            if (orphanedTrackedPerson.SuggestionsCount > 0)
                            {
                                // Suggestions are looked up only when the tracked count is
                                // positive, so a tracked count of zero skips this step even if the
                                // database still holds some.
                                List<Suggestion> orphanSuggestions = suggestionService.GetAllSuggestionsForPerson(orphanedTrackedPerson.Id).Result;
                                foreach (Suggestion suggestion in orphanSuggestions)
                                {
                                    suggestionService.Delete(suggestion);

                                    // Update the DataProvider records too…
                                    if (nordetiaDataProvider.Suggestions.Contains(suggestion.Id))
                                    {
                                        // The in-memory copy is removed only if present, so the
                                        // items[...] lookup never sees a missing key.
                                        nordetiaDataProvider.Suggestions.DoRemove(items => new KeyValuePair<long, TrackedSuggestion>(suggestion.Id, items[suggestion.Id]));
                                    }
                                }
                            }

                            // Update the database and inform the DataProvider that the records have been deleted..
                            Person orphanedPerson = peopleService.Find(orphanedTrackedPerson.Id);
                            if (orphanedPerson != null)
                            {
                                if (logger.IsTraceEnabled)
                                {
                                    logger.Trace($"Loaded person with Id {orphanedTrackedPerson.Id} from Db");
                                }

                                // PersonId is cleared on the person's deleted faces before the
                                // person is deleted.
                                CheckAndResetPersonId(orphanedPerson.Id);
                                logger.Trace("Deleting person.");
                                peopleService.Delete(orphanedPerson);

                                // Only unidentified people with a non-empty name add their name to
                                // the subject-deletion list; identified people keep their
                                // subjects.
                                if (orphanedPerson.IdentificationStatus == PersonIdentificationStatus.NotIdentified &&
                                    !string.IsNullOrEmpty(orphanedPerson.Name))
                                {
                                    subjectNamesToDelete.Add(orphanedPerson.Name);
                                }
                            }
                            else
                            {
                                logger.Debug($"Unable to load a person with Id {orphanedTrackedPerson.Id}");
                            }

                            // remove the orphan from the data provider as well if it hasn't been notified already..
                            if (nordetiaDataProvider.People.Contains(orphanedPersonId))
                            {
                                if (logger.IsTraceEnabled)
                                {
                                    logger.Trace($"Removing orphaned person {orphanedPersonId} from data provider");
                                }

                                nordetiaDataProvider.People.DoRemove(items => new KeyValuePair<long, TrackedPerson>(orphanedPersonId, items[orphanedPersonId]));
                            }

                            // also remove the person from any groups in the data store..
                            RemovePersonFromInMemoryGroups(orphanedPersonId);

                            // remove this person from the current list of recently used people, if they are there..
                            recentlyUsedPeopleService.RemovePerson(orphanedTrackedPerson.Id);
                        }
                        else
                        {
                            logger.Debug("DataProvider record for Orphaned Person {0} has {1} faces and {2} suggestions", orphanedTrackedPerson.Id, orphanedTrackedPerson.FacesCount, orphanedTrackedPerson.SuggestionsCount);
                        }
                    }
                    else logger.Debug("Orphaned PersonId {0} wasn't in People list!?", orphanedPersonId);
                }

                // All deletions in this scope are saved together here and retried through
                // SqliteBusyRetry if SQLite is busy.
                SqliteBusyRetry.Run(() => dbContextScope.SaveChanges(), logger, "CleanupOrphanedPeople SaveChanges", 5);
            }

            // remove out-of-cluster subject names that were previously auto-generated..
            foreach (string subjectName in subjectNamesToDelete)
            {
                faceRecognitionService.DeleteSubjects(new string[] { subjectName }).Wait();
            }
        }

        /// <summary>
        /// Every group in the provider is visited, and Remove is called on each group's member list
        /// whether or not the person belongs to it.
        /// </summary>
        private void RemovePersonFromInMemoryGroups(long personId)
        {
            foreach (TrackedPersonGroup group in nordetiaDataProvider.Groups.Values)
                group.MemberPersonIds.Remove(personId);
        }

        /// <summary>
        /// Loads the faces already marked deleted for a person, sets their PersonId to null, saves
        /// each one through UpdateAsync and waits for it. The provider's Faces entries are then
        /// overwritten with tracked versions built from the updated faces. Nothing happens when the
        /// person has no deleted faces.
        /// </summary>
        private void CheckAndResetPersonId(long personId)
        {
            ICollection<Face> deletedFacesForPerson = faceService.GetDeletedFacesByPerson(personId).Result;
            if (deletedFacesForPerson.Any())
            {
                logger.Debug($"clearing {deletedFacesForPerson.Count} deleted faces for personId {personId}");
                // reset person id across all of the persons DELETED faces..
                foreach (Face face in deletedFacesForPerson)
                {
                    face.PersonId = null;
                    faceService.UpdateAsync(face, false).Wait();
                }

                // The tracked entities are built after every update has finished, so they carry
                // the cleared PersonId.
                foreach (var updatedTrackedFace in deletedFacesForPerson.Select(f => faceService.CreateTrackedFaceEntity(f)))
                {
                    nordetiaDataProvider.Faces.DoSetItem(items => 
                        new KeyValuePair<long, TrackedFace>(updatedTrackedFace.Id, updatedTrackedFace));
                }
            }
        }

        /// <summary>
        /// Empties every pending change so the next batch starts fresh;
        /// PublishChangesToDataProvider does not do this itself.
        /// </summary>
        public void ResetChanges()
        {
            newPeople.Clear();
            modifiedPeople.Clear();
            modifiedTrackedPerson.Clear();
            deletedPeople.Clear();

            newSuggestions.Clear();
            deletedSuggestions.Clear();

            newFaces.Clear();
            modifiedFaces.Clear();
            deletedFaces.Clear();

            newKeywords.Clear();
            deletedKeywords.Clear();

            orphanedPeopleIds.Clear();

            newImageKeywords.Clear();
            deletedImageKeywords.Clear();

            newGroups.Clear();
            modifiedGroups.Clear();
            deletedGroups.Clear();

            modifiedImages.Clear();

            // The saved-for-later fields get new empty sets instead of Clear because they hold
            // whatever sequence a caller passed in.
            savedForLaterFaces = new HashSet<long>();
            deletedSavedForLaterFaces = new HashSet<long>();
        }

        /// <summary>
        /// Does nothing for a null image or one without a recorded write failure; otherwise it
        /// resets every failure field so the metadata job treats the image as not failed.
        /// </summary>
        private static void ClearMetadataWriteFailureForRetry(NordetiaImage nordetiaImage)
        {
            if (nordetiaImage == null || !nordetiaImage.MetadataWriteFailed) return;

            nordetiaImage.MetadataWriteFailed = false;
            nordetiaImage.MetadataWriteFailureCategory = null;
            nordetiaImage.MetadataWriteFailureMessage = null;
            nordetiaImage.MetadataWriteFailedOn = null;
            nordetiaImage.MetadataWriteFailedSections = MetadataSections.None;
            nordetiaImage.MetadataWriteFailureSourceLastWriteTimeUtc = null;
        }
    }
}
