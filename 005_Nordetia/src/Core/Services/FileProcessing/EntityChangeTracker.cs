/*
 * Buffers pending changes to people, suggestions, faces, keywords, image keywords, orphaned person
 * ids and images with dirty metadata, then replays them onto the in-memory data provider in one
 * pass. Callers record changes through the add, modify and delete methods, call
 * PublishChangesToDataProvider to apply them, and call ResetChanges to empty the buffers, because
 * publishing reads the buffers but never clears them. The publish runs on a thread-pool thread
 * under the provider's lock. It removes deletions first, then adds, then applies updates, then
 * deletes orphaned people and marks dirty image metadata in the database, and finally raises an
 * event. After that, a people-count licence constraint is refreshed when people changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using NLog;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Enums;

namespace Nordetia.Core.Services.FileProcessing
{
    /// <summary>
    /// Holds one batch of pending changes. The buffers keep their contents across publishes until
    /// ResetChanges empties them, so publishing twice without a reset replays the same batch.
    /// </summary>
    public class EntityChangeTracker : IEntityChangeTracker
    {
        /// <summary>
        /// One logger shared by every instance. Most publish messages are guarded by IsDebugEnabled
        /// or IsTraceEnabled, so their arguments are only built when that level is on.
        /// </summary>
        private static ILogger Logger = LogManager.GetCurrentClassLogger();

        // dependencies
        private IDbContextScopeFactory dbContextScopeFactory;
        private INordetiaDataProviderService nordetiaDataProvider;
        private IPeopleService peopleService;
        private ISuggestionService suggestionService;
        private IFaceRecognitionService faceRecognitionService;
        private INordetiaImageKeywordService nordetiaImageKeywordService;
        private IApplicationManagerService applicationManagerService;
        private IFaceService faceService;
        private INordetiaImageService nordetiaImageService;
        private IRecentlyUsedPeopleService recentlyUsedPeopleService;
        private readonly IJobQueue jobQueue;
        private readonly ILicenseManagerService _licenseManagerService;

        // persons
        private HashSet<Repository.Models.Person> addedPersons = new HashSet<Repository.Models.Person>();
        /// <summary>
        /// Keyed by person Id. AddModifiedPerson keeps the first instance registered for an Id,
        /// while UpdateModifiedPerson replaces it with the latest one.
        /// </summary>
        private Dictionary<long, Repository.Models.Person> modifiedPersons = new Dictionary<long, Repository.Models.Person>();
        /// <summary>
        /// Only the keys are read when publishing. Each key makes the publish reload every tracked
        /// face whose PersonId matches it.
        /// </summary>
        private Dictionary<long, Repository.Models.Person> m_ModifiedAndTrackedPeople = new Dictionary<long, Repository.Models.Person>();
        /// <summary>
        /// Holds ids rather than entities, because the store removal needs only the key.
        /// </summary>
        private HashSet<long> deletedPersonIds = new HashSet<long>();

        // suggestions
        private HashSet<Repository.Models.Suggestion> addedSuggestions = new HashSet<Repository.Models.Suggestion>();
        /// <summary>
        /// Suggestion deletions are recorded by Id and applied before any additions during the
        /// publish.
        /// </summary>
        private HashSet<long> deletedSuggestionIds = new HashSet<long>();

        // faces
        private HashSet<Repository.Models.Face> addedFaces = new HashSet<Repository.Models.Face>();
        private Dictionary<long, Repository.Models.Face> modifiedFaces = new Dictionary<long, Repository.Models.Face>();
        /// <summary>
        /// Replaced wholesale by AddSavedForLaterFaces rather than merged. Because it is typed as
        /// IEnumerable, it holds whatever sequence the caller passed, and that sequence is
        /// enumerated only at publish time, possibly several times.
        /// </summary>
        private IEnumerable<long> m_SaveForLaterFaceIdsToAdd = new HashSet<long>();
        private IEnumerable<long> m_SaveForLaterFaceIdsToDelete = new HashSet<long>();
        /// <summary>
        /// Face deletions run before person deletions in the publish, so a person's faces leave the
        /// store first.
        /// </summary>
        private HashSet<long> deletedFaceIds = new HashSet<long>();

        // keywords
        private HashSet<long> deletedKeywordIds = new HashSet<long>();
        /// <summary>
        /// Duplicate detection relies on the Keyword type's own equality, not on its Id.
        /// </summary>
        private HashSet<Repository.Models.Keyword> addedKeywords = new HashSet<Repository.Models.Keyword>();

        // image keywords
        private HashSet<Repository.Models.NordetiaImageKeyword> addedImageKeywords = new HashSet<Repository.Models.NordetiaImageKeyword>();
        /// <summary>
        /// Filled only with non-null image keywords, because DeleteImageKeyword ignores null
        /// arguments.
        /// </summary>
        private HashSet<long> deletedImageKeywordIds = new HashSet<long>();

        // orphaned people
        private HashSet<long> orphanedPersonIds = new HashSet<long>();

        // Dictionary<nordetiaImageId><Repository.Enums.MetadataSections>
        private Dictionary<long, MetadataSections> m_internalNordetiaImagesWithDirtyMetadata = new Dictionary<long, MetadataSections>();

        /// <summary>
        /// Creates the entity change tracker
        /// </summary>
        /// <param name="dbContextScopeFactory"></param>
        /// <param name="nordetiaDataProvider"></param>
        /// <param name="peopleService"></param>
        /// <param name="suggestionService"></param>
        /// <param name="faceRecognitionService"></param>
        /// <param name="nordetiaImageKeywordService"></param>
        /// <param name="applicationManagerService"></param>
        /// <param name="faceService"></param>
        /// <param name="nordetiaImageService"></param>
        /// <param name="recentlyUsedPeopleService"></param>
        /// <param name="jobQueue"></param>
        /// <param name="licenseManagerService"></param>
        public EntityChangeTracker(
            IDbContextScopeFactory dbContextScopeFactory,
            INordetiaDataProviderService nordetiaDataProvider,
            IPeopleService peopleService,
            ISuggestionService suggestionService,
            IFaceRecognitionService faceRecognitionService,
            INordetiaImageKeywordService nordetiaImageKeywordService,
            IApplicationManagerService applicationManagerService,
            IFaceService faceService,
            INordetiaImageService nordetiaImageService,
            IRecentlyUsedPeopleService recentlyUsedPeopleService,
            IJobQueue jobQueue,
            ILicenseManagerService licenseManagerService)
        {
            // The constructor only stores its dependencies. Nothing is loaded or contacted until a
            // publish runs.
            this.dbContextScopeFactory = dbContextScopeFactory;
            this.nordetiaDataProvider = nordetiaDataProvider;
            this.peopleService = peopleService;
            this.suggestionService = suggestionService;
            this.faceRecognitionService = faceRecognitionService;
            this.nordetiaImageKeywordService = nordetiaImageKeywordService;
            this.applicationManagerService = applicationManagerService;
            this.faceService = faceService;
            this.nordetiaImageService = nordetiaImageService;
            this.recentlyUsedPeopleService = recentlyUsedPeopleService;
            this.jobQueue = jobQueue;
            this._licenseManagerService = licenseManagerService;
        }

        /// <summary>
        /// A person that is already in the set is skipped. The check uses the Person type's
        /// equality rather than its Id.
        /// </summary>
        public void AddNewPerson(Repository.Models.Person person)
        {
            if (!addedPersons.Contains(person))
            {
                addedPersons.Add(person);
            }
        }

        /// <summary>
        /// The first registration for an Id wins, and later calls with the same Id are ignored even
        /// if they pass a newer instance. Use UpdateModifiedPerson to replace an earlier
        /// registration.
        /// </summary>
        public void AddModifiedPerson(Repository.Models.Person person)
        {                                              
            if (modifiedPersons.ContainsKey(person.Id) == false)
            {
                modifiedPersons.Add(person.Id, person);
            }
        }

        /// <summary>
        /// Last write wins. For example, calling this with instance A for Id 7 and then with
        /// instance B for Id 7 leaves B, and only B's state is published.
        /// </summary>
        public void UpdateModifiedPerson(Repository.Models.Person person)
        {
            if (modifiedPersons.ContainsKey(person.Id))
            {
                modifiedPersons.Remove(person.Id);
            }
            
            modifiedPersons.Add(person.Id, person);
        }

        /// <summary>
        /// Only the Id is kept. At publish time the person is removed only if the store still
        /// contains that Id, and unknown ids are skipped silently.
        /// </summary>
        public void DeletePerson(Repository.Models.Person person)
        {
            if (!deletedPersonIds.Contains(person.Id))
            {
                deletedPersonIds.Add(person.Id);
            }
        }

        /// <summary>
        /// The first registration for an Id wins. Only the Id matters later, since the publish
        /// reads the keys alone.
        /// </summary>
        public void AddModifiedTrackedPerson(Repository.Models.Person person)
        {
            if (m_ModifiedAndTrackedPeople.ContainsKey(person.Id) == false)
            {
                m_ModifiedAndTrackedPeople.Add(person.Id, person);
            }
        }

        // suggestions
        public void AddNewSuggestion(Repository.Models.Suggestion suggestion)
        {
            // Duplicate suggestions are detected by the Suggestion type's equality, not by Id.
            if (!addedSuggestions.Contains(suggestion))
            {
                addedSuggestions.Add(suggestion);
            }
        }

        /// <summary>
        /// Records the Id for removal from the store. Deleting the database row is not done here.
        /// </summary>
        public void DeleteSuggestion(Repository.Models.Suggestion suggestion)
        {
            if (!deletedSuggestionIds.Contains(suggestion.Id))
            {
                deletedSuggestionIds.Add(suggestion.Id);
            }
        }

        // faces
        public void AddNewFace(Repository.Models.Face face)
        {
            // Faces added here are put into the store at publish only if their Id is not already
            // present.
            if (addedFaces.Contains(face) == false)
            {
                addedFaces.Add(face);
            }
        }

        /// <summary>
        /// The first registration for a face Id wins. No method replaces a registered modified
        /// face.
        /// </summary>
        public void AddModifiedFace(Repository.Models.Face face)
        {
            if (modifiedFaces.ContainsKey(face.Id) == false)
            {
                modifiedFaces.Add(face.Id, face);
            }
        }

        /// <summary>
        /// Replaces any earlier sequence instead of appending to it. If this is called twice, only
        /// the second set of ids is published.
        /// </summary>
        public void AddSavedForLaterFaces(IEnumerable<long> faceIds)
        {
            m_SaveForLaterFaceIdsToAdd = faceIds;
        }

        /// <summary>
        /// Replaces any earlier sequence. These ids are removed from the store at publish time with
        /// no existence check.
        /// </summary>
        public void DeleteSavedForLaterFaces(IEnumerable<long> faceIds)
        {
            m_SaveForLaterFaceIdsToDelete = faceIds;
        }

        /// <summary>
        /// Records the face Id. The store removal is skipped at publish if the Id is no longer
        /// tracked.
        /// </summary>
        public void DeleteFace(Repository.Models.Face face)
        {
            if (!deletedFaceIds.Contains(face.Id))
            {
                deletedFaceIds.Add(face.Id);
            }
        }

        // keywords
        public void AddNewKeyword(Repository.Models.Keyword keyword)
        {
            // A duplicate is judged by the Keyword type's equality. Keyword additions are
            // published in one range call.
            if (addedKeywords.Contains(keyword) == false)
            {
                addedKeywords.Add(keyword);
            }
        }

        public void DeleteKeyword(Repository.Models.Keyword keyword)
        {
            // Only the Id is recorded. Removal is applied after person deletions and before any
            // additions.
            if (deletedKeywordIds.Contains(keyword.Id) == false)
            {
                deletedKeywordIds.Add(keyword.Id);
            }
        }

        /// <summary>
        /// These ids are only candidates. DeleteOrphanedPeople deletes a person only when its
        /// tracked FacesCount is zero at publish time.
        /// </summary>
        public void AddOrphanedPersonId(long personId)
        {
            if (orphanedPersonIds.Contains(personId) == false)
            {
                orphanedPersonIds.Add(personId);
            }
        }

        // image keywords
        public void AddNewImageKeyword(Repository.Models.NordetiaImageKeyword imageKeyword)
        {
            // Image keywords added here go into the store through one range call, with no check
            // for ids already present.
            if (addedImageKeywords.Contains(imageKeyword) == false)
            {
                addedImageKeywords.Add(imageKeyword);
            }
        }

        public void DeleteImageKeyword(Repository.Models.NordetiaImageKeyword imageKeyword)
        {
            // A null image keyword is ignored here, whereas the other delete methods dereference
            // their argument directly.
            if (imageKeyword != null && deletedImageKeywordIds.Contains(imageKeyword.Id) == false)
            {
                deletedImageKeywordIds.Add(imageKeyword.Id);
            }
        }


        /// <summary>
        /// Pending sections for the same image are merged with a bitwise OR. For example,
        /// registering image 12 with section A and then with section B stores A|B, so no earlier
        /// section is lost.
        /// </summary>
        public void AddImageWithDirtyMetadata(long nordetiaImageId, MetadataSections metadataSections)
        {
            if (m_internalNordetiaImagesWithDirtyMetadata.ContainsKey(nordetiaImageId) == false)
            {
                m_internalNordetiaImagesWithDirtyMetadata.Add(nordetiaImageId, metadataSections);
            }
            else
            {
                // merge the new metadata sections with the existing metadata sections
                MetadataSections metadataSectionsForIttpImageId = m_internalNordetiaImagesWithDirtyMetadata[nordetiaImageId];
                // The OR is commutative, so the order of registrations does not change the merged
                // value.
                m_internalNordetiaImagesWithDirtyMetadata[nordetiaImageId] = metadataSections | metadataSectionsForIttpImageId;
            }
        }

        /// <summary>
        /// Logs per-buffer counts when debug logging is on, awaits the synchronous publish on the
        /// thread pool, and then refreshes the licence constraint. Buffers are left filled; callers
        /// empty them with ResetChanges.
        /// </summary>
        public async Task PublishChangesToDataProvider()
        {
            // The whole block of count messages is skipped unless debug logging is on. Empty
            // buffers produce no line.
            if (Logger.IsDebugEnabled)
            {
                if (addedPersons.Any())
                    Logger.Debug("PublishChangesToDataProvider : addedPersons.Count = {0}",
                        addedPersons.Count);
                if (modifiedPersons.Any())
                    Logger.Debug("PublishChangesToDataProvider : modifiedPersons.Count = {0}",
                        modifiedPersons.Count);
                if (m_ModifiedAndTrackedPeople.Any())
                    Logger.Debug("PublishChangesToDataProvider : m_ModifiedAndTrackedPeople.Count = {0}",
                        m_ModifiedAndTrackedPeople.Count);
                if (deletedPersonIds.Any())
                    Logger.Debug("PublishChangesToDataProvider : deletedPersons.Count = {0}",
                        deletedPersonIds.Count);
                
                if (addedSuggestions.Any()) 
                    Logger.Debug("PublishChangesToDataProvider : addedSuggestions.Count = {0}",
                        addedSuggestions.Count);
                if (deletedSuggestionIds.Any())
                    Logger.Debug("PublishChangesToDataProvider : deletedSuggestionIds.Count = {0}",
                        deletedSuggestionIds.Count);

                if (addedFaces.Any())
                    Logger.Debug("PublishChangesToDataProvider : addedFaces.Count = {0}",
                        addedFaces.Count);
                if (modifiedFaces.Any())
                    Logger.Debug("PublishChangesToDataProvider : modifiedFaces.Count = {0}",
                        modifiedFaces.Count);
                if (deletedFaceIds.Any())
                    Logger.Debug("PublishChangesToDataProvider : deletedFaceIds.Count = {0}",
                        deletedFaceIds.Count);

                if (addedKeywords.Any())
                    Logger.Debug("PublishChangesToDataProvider : addedKeywords.Count = {0}",
                        addedKeywords.Count);
                if (deletedKeywordIds.Any())
                    Logger.Debug("PublishChangesToDataProvider : deletedKeywordIds.Count = {0}",
                        deletedKeywordIds.Count);

                if (orphanedPersonIds.Any())
                    Logger.Debug("PublishChangesToDataProvider : orphanedPersonIds.Count = {0}",
                        orphanedPersonIds.Count);

                if (addedImageKeywords.Any())
                    Logger.Debug("PublishChangesToDataProvider : addedImageKeywords.Count = {0}",
                        addedImageKeywords.Count);
                if (deletedImageKeywordIds.Any())
                    Logger.Debug("PublishChangesToDataProvider : deletedImageKeywordIds.Count = {0}",
                        deletedImageKeywordIds.Count);

                if (m_internalNordetiaImagesWithDirtyMetadata.Any())
                    Logger.Debug("PublishChangesToDataProvider : m_imagesWithDirtyMetadata.Count = {0}",
                        m_internalNordetiaImagesWithDirtyMetadata.Count);


                // Count() is used here because the field is an IEnumerable. That call enumerates
                // the caller-supplied sequence once more.
                if (m_SaveForLaterFaceIdsToAdd.Any())
                    Logger.Debug("PublishChangesToDataProvider : m_SaveForLaterFaceIdsToAdd.Count = {0}",
                        m_SaveForLaterFaceIdsToAdd.Count());
                if (m_SaveForLaterFaceIdsToDelete.Any())
                    Logger.Debug("PublishChangesToDataProvider : m_SaveForLaterFaceIdsToDelete.Count = {0}",
                        m_SaveForLaterFaceIdsToDelete.Count());
            }

            // Runs the lock-holding, partly blocking publish on a thread-pool thread. Any
            // exception it throws is rethrown at this await, and in that case the licence update
            // below does not run.
            await Task.Run(DoPublishChangesToDataProvider);

            // Checked only after the publish finishes. The counts come from the still-filled
            // buffers. Tracked-person refreshes and orphan deletions do not trigger the update, so
            // a batch with only orphaned ids leaves the constraint untouched.
            if (_licenseManagerService.HasPeopleCountConstraint() && (
                addedPersons.Count > 0 || modifiedPersons.Count > 0 ||
                deletedPersonIds.Count > 0)) {
                    _licenseManagerService.UpdatePeopleCountConstraint();
                }
        }


        /// <summary>
        /// Applies the batch in a fixed order under the provider's Locker. Deletions of
        /// suggestions, faces, people, keywords and image keywords come first. Then people, faces,
        /// suggestions, keywords and image keywords are added. Then modified faces and people are
        /// written, faces of tracked people are refreshed, saved-for-later faces are applied,
        /// orphans are removed and dirty metadata is saved. The published event is raised after the
        /// lock is released.
        /// </summary>
        void DoPublishChangesToDataProvider()
        {
            // apply the changes we've tracked to the nordetiaDataProvider

            // remove data from nordetia store
            lock (nordetiaDataProvider.Locker)
            {
                // suggestions
                foreach (long suggestionId in deletedSuggestionIds)
                {
                    // The remove delegate indexes the store by this Id, so the Contains guard
                    // keeps unknown ids away from it.
                    if (nordetiaDataProvider.Suggestions.Contains(suggestionId))
                    {
                        // The suggestion is read here only to supply values for the debug message.
                        var suggestion = nordetiaDataProvider.Suggestions[suggestionId];
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("PublishChangesToDataProvider: [{0}] suggestionId = [{0}] personId = [{1}] faceId = [{2}]", suggestion.Id, suggestion.PersonId, suggestion.FaceId);
                        }
                        // DoRemove receives a pair built from the current store entry for the Id,
                        // so the entry must exist, which the guard above ensures.
                        nordetiaDataProvider.Suggestions.DoRemove(i => 
                            new KeyValuePair<long, Core.Models.TrackedSuggestion>(
                                suggestionId,
                                i[suggestionId])
                        );
                    }
                }

                // faces
                foreach (long faceId in deletedFaceIds)
                {
                    // Skips face ids that are no longer tracked, for the same reason as the
                    // suggestion loop.
                    if (nordetiaDataProvider.Faces.Contains(faceId))
                    {
                        nordetiaDataProvider.Faces.DoRemove(i => 
                            new KeyValuePair<long, Core.Models.TrackedFace>(
                                faceId,
                                i[faceId])
                        );
                    }
                }

                // people (done after faces because of application logic)
                foreach (long personId in deletedPersonIds)
                {
                    // Same guard as above. A person that is both deleted and modified in one batch
                    // is removed here but written again later by the modified-people pass.
                    if (nordetiaDataProvider.People.Contains(personId))
                    {
                        nordetiaDataProvider.People.DoRemove(i => 
                            new KeyValuePair<long, Core.Models.TrackedPerson>(
                                personId,
                                i[personId])
                        );
                    }
                }

                // keywords
                foreach (long keywordId in deletedKeywordIds)
                {
                    // Unknown keyword ids are skipped.
                    if (nordetiaDataProvider.Keywords.Contains(keywordId))
                    {
                        nordetiaDataProvider.Keywords.DoRemove(i => 
                            new KeyValuePair<long, Core.Models.TrackedKeyword>(
                                keywordId,
                                i[keywordId])
                        );
                    }
                }

                // image keywords
                foreach (long imageKeywordId in deletedImageKeywordIds)
                {
                    // Unknown image-keyword ids are skipped.
                    if (nordetiaDataProvider.ImageKeywords.Contains(imageKeywordId))
                    {
                        nordetiaDataProvider.ImageKeywords.DoRemove(i => 
                            new KeyValuePair<long, Core.Models.TrackedNordetiaImageKeyword>(
                                imageKeywordId,
                                i[imageKeywordId])
                        );
                    }
                }

                // add data to nordetia store
                // persons
                foreach (Repository.Models.Person addedPerson in addedPersons)
                {
                    // A negative Id is only reported when trace logging is enabled, and the person
                    // is still processed afterwards.
                    if (Logger.IsTraceEnabled && addedPerson.Id < 0)
                    {
                        Logger.Warn($"addedPersons has an entity with an unexpected -0 ID {addedPerson.Id}");
                    }

                    // An Id that is already tracked is not overwritten here. Changes to an
                    // existing person reach the store only through the modified-people pass.
                    if (!nordetiaDataProvider.People.Contains(addedPerson.Id))
                    {
                        nordetiaDataProvider.People.DoAdd(i =>
                            new KeyValuePair<long, Core.Models.TrackedPerson>(
                                addedPerson.Id,
                                peopleService.CreateTrackedPersonEntity(addedPerson))
                        );

                        if (Logger.IsTraceEnabled)
                        {
                            Logger.Trace($"Add tracked person entity for id {addedPerson.Id}");
                        }

                    }
                }

                // faces
                if (addedFaces.Any())
                {
                    foreach (Repository.Models.Face addedFace in addedFaces)
                    {
                        // Existing tracked faces are kept as they are. A face that was both added
                        // and modified gets the modified state later in this method.
                        if (!nordetiaDataProvider.Faces.Contains(addedFace.Id))
                        {
                            nordetiaDataProvider.Faces.DoAdd(i =>
                                new KeyValuePair<long, Core.Models.TrackedFace>(
                                    addedFace.Id,
                                    faceService.CreateTrackedFaceEntity(addedFace))
                            );
                        }

                        // This message is written even when the face was already present and the
                        // add was skipped.
                        if (Logger.IsTraceEnabled)
                        {
                            Logger.Trace($"Add tracked face entity for id {addedFace.Id}");
                        }
                    }
                }

                // suggestions
                if (addedSuggestions.Any()) {
                    // Each suggestion is logged one by one only under trace logging.
                    if (Logger.IsTraceEnabled)
                    {
                        foreach(var suggestion in addedSuggestions)
                        {
                            Logger.Trace($"Add new tracked suggestion with id {suggestion.Id} for personid {suggestion.PersonId} and faceId {suggestion.FaceId}");
                        }
                    }
                    // More than five suggestions go in one DoAddRange call, and five or fewer go
                    // in one DoAdd call each. For example, six suggestions mean one range call and
                    // three mean three single calls. Neither path checks for ids that are already
                    // tracked.
                    if (addedSuggestions.Count > 5) {
                        nordetiaDataProvider.Suggestions.DoAddRange(a => addedSuggestions.Select(b =>
                            new KeyValuePair<long, Core.Models.TrackedSuggestion>(
                                b.Id,
                                Core.Models.TrackedSuggestion.FromSuggestion(b)
                            )));
                    } else {
                        foreach (var addedSuggestion in addedSuggestions)
                        {
                            nordetiaDataProvider.Suggestions.DoAdd(i => 
                                new KeyValuePair<long, Core.Models.TrackedSuggestion>(
                                    addedSuggestion.Id,
                                    Core.Models.TrackedSuggestion.FromSuggestion(addedSuggestion))
                                );
                        }
                    }
                }

                // keywords
                if (addedKeywords.Any())
                {
                    // All keywords are added in one range call, with no check for ids already in
                    // the store.
                    nordetiaDataProvider.Keywords.DoAddRange(
                        a => addedKeywords.Select(b =>
                            new KeyValuePair<long, Core.Models.TrackedKeyword>(
                                b.Id, 
                                Core.Models.TrackedKeyword.FromKeyword(b)
                            )));
                }

                // image keywords
                if (addedImageKeywords.Any())
                {
                    // Tracked image keywords are built by the image keyword service inside the
                    // projection, so it runs once per entry as the store enumerates it.
                    nordetiaDataProvider.ImageKeywords.DoAddRange(i => addedImageKeywords.Select(p =>
                        new KeyValuePair<long, Core.Models.TrackedNordetiaImageKeyword>(
                            p.Id,
                            nordetiaImageKeywordService.CreateTrackedNordetiaImageKeywordEntity(p)
                            )));
                }

                // faces
                if (modifiedFaces.Any())
                {
                    // Tracked faces are built from the modified models and replace the existing
                    // store entries. A face that is not tracked is logged and dropped. Because
                    // this pass runs after the adds, it overrides the state of a face that was
                    // added in the same batch.
                    foreach (var face in modifiedFaces.Values.Select(i => faceService.CreateTrackedFaceEntity(i)))
                    {
                        if (Logger.IsTraceEnabled)
                        {
                            Logger.Trace($"Apply face {face.Id} changes to tracked faces");
                        }
                        // Unlike the people pass below, faces are only updated if they are already
                        // tracked.
                        if (nordetiaDataProvider.Faces.ContainsKey(face.Id))
                        {
                            nordetiaDataProvider.Faces.DoSetItem(i => 
                                new KeyValuePair<long, Core.Models.TrackedFace>(
                                    face.Id,
                                    face)
                            );
                        }
                        else {
                            Logger.Warn($"Since the face ({face.Id}) isn't tracked it is not possible to update nordetiaDataProvider.Faces with face ({face.Id})");
                        }
                    }
                }

                // people
                if (modifiedPersons.Any())
                {
                    // Lazy projection, so CreateTrackedPersonEntity runs once per item during the
                    // loop below.
                    var newTrackedObjectsForModifications = modifiedPersons.Values.Select(i => peopleService.CreateTrackedPersonEntity(i));
                    foreach (var trackedPerson in newTrackedObjectsForModifications)
                    {
                        if (Logger.IsTraceEnabled)
                        {
                            Logger.Trace($"Apply person {trackedPerson.Id} changes to tracked people");
                        }

                        // Written with no presence check, unlike modified faces.
                        nordetiaDataProvider.People.DoSetItem(i => 
                            new KeyValuePair<long, Core.Models.TrackedPerson>(
                                trackedPerson.Id,
                                trackedPerson)
                        );
                    }
                }

                // people: recently used
                if (m_ModifiedAndTrackedPeople.Any())
                {
                    // For each registered person Id, every tracked face that points at that person
                    // is reloaded from the face service and its store entry is replaced, so the
                    // faces reflect the person's current data.
                    foreach (var person in m_ModifiedAndTrackedPeople.Keys)
                    {
                        // Lazy filter over the store's face values, evaluated while the loop below
                        // runs.
                        var facesForPerson = nordetiaDataProvider.Faces.Values.Where(i => i.PersonId == person);
                        foreach (var face in facesForPerson)
                        {
                            // Blocks on the async lookup while the provider lock is held. The
                            // reloaded model is then converted into a fresh tracked face.
                            var dbFace = faceService.GetFaceDetails(face.Id).Result;
                            var trackedFace = faceService.CreateTrackedFaceEntity(dbFace);
                            nordetiaDataProvider.Faces.DoSetItem(i => 
                                new KeyValuePair<long, Core.Models.TrackedFace>(
                                    trackedFace.Id,
                                    trackedFace)
                            );
                        }
                    }
                }


                // Removing the ids first and then adding them again replaces any existing tracked
                // entries for those ids with fresh ones built from faceService.Find. This also
                // adds ids that were not tracked before.
                if (m_SaveForLaterFaceIdsToAdd.Any())
                {
                    // The identity projection passes the caller's ids through unchanged. The same
                    // sequence is enumerated again by the add below.
                    nordetiaDataProvider.Faces.RemoveRange(m_SaveForLaterFaceIdsToAdd.Select(d => d));
                    nordetiaDataProvider.Faces.DoAddRange(i =>
                        m_SaveForLaterFaceIdsToAdd.Select(j => 
                            new KeyValuePair<long, Core.Models.TrackedFace>(
                                j, 
                                faceService.CreateTrackedFaceEntity(faceService.Find(j)))));
                }    

                // Removes the ids with no existence check, after the re-add above, so an id
                // present in both sequences ends up removed.
                if (m_SaveForLaterFaceIdsToDelete.Any())
                {
                    nordetiaDataProvider.Faces.RemoveRange(m_SaveForLaterFaceIdsToDelete.Select(i => i));
                }   

                // Runs after all additions and updates, so a person's FacesCount already reflects
                // this batch when deciding whether to delete them.
                if (orphanedPersonIds.Any())
                {
                    DeleteOrphanedPeople();
                }
                // Loads each dirty image within one database scope, increments its MetadataVersion
                // and ORs in the pending sections, saves once, and then queues a low-priority job
                // for those image ids. For example, image 12 at version 3 with stored sections A
                // and pending B ends at version 4 with A|B.
                if(m_internalNordetiaImagesWithDirtyMetadata.Any())
                {
                    using (IDbContextScope scope = dbContextScopeFactory.Create())
                    {
                        foreach (long nordetiaImageId in m_internalNordetiaImagesWithDirtyMetadata.Keys)
                        {
                            Repository.Models.NordetiaImage nordetiaImage = nordetiaImageService.Find(nordetiaImageId);
                            // The version is incremented once per publish, however many sections
                            // were merged for the image.
                            nordetiaImage.MetadataVersion++;
                            nordetiaImage.DirtyMetadataSections |= m_internalNordetiaImagesWithDirtyMetadata[nordetiaImageId];
                            nordetiaImageService.Update(nordetiaImage);
                        }
                        // One save commits every image update. If it throws, the job below is not
                        // queued.
                        scope.SaveChanges();
                    }
                    // Keys are copied to an array, so clearing the dictionary later through
                    // ResetChanges does not change what the job receives.
                    jobQueue.EnqueueJob(new UpdateDirtyImagesMetadataJob(m_internalNordetiaImagesWithDirtyMetadata.Keys.ToArray(), JobPriority.Low));
                }
            }

            // Raised outside the lock, with this tracker as the argument. Its buffers still hold
            // the published batch at that point.
            applicationManagerService.RaiseEntityChangesPublished(this);

            // Logged unconditionally at debug level once the lock is released and the event has
            // been raised.
            Logger.Debug("PublishChangesToDataProvider : Done publishing changes");
        }

        /// <summary>
        /// Removes orphaned tracked people that no longer have faces
        /// </summary>
        private void DeleteOrphanedPeople()
        {
            // Called while the provider lock is held. Every database delete in the loop shares
            // this one scope and is committed by the single SaveChanges at the end.
            using (IDbContextScope scope = dbContextScopeFactory.Create())
            {                  
                foreach (long orphanedPersonId in orphanedPersonIds)
                {
                    // An orphaned Id that is no longer tracked is only logged and skipped.
                    if (nordetiaDataProvider.People.Contains(orphanedPersonId))
                    {
                        var person = nordetiaDataProvider.People[orphanedPersonId];
                        // A person who regained faces during this batch is kept. Only a tracked
                        // FacesCount of zero leads to deletion.
                        if (person.FacesCount == 0)
                        {
                            Logger.Debug("Orphored Person Id = [{0}] Name = [{1}] ExternalId = [{2}] Suggestions = [{3}]", person.Id, person.Name, person.ExternalClusterId, person.SuggestionsCount);
                            // Suggestions are deleted through the suggestion service and then
                            // removed from the store one by one.
                            if (person.SuggestionsCount > 0)
                            {
                                // Blocks on the async query while the lock and the scope are held.
                                var suggestions = suggestionService.GetAllSuggestionsForPerson(person.Id).Result;
                                foreach (Repository.Models.Suggestion suggestion in suggestions) 
                                {
                                    suggestionService.Delete(suggestion);

                                    // it will have actually been deleted in the delete above 
                                    // instruction need to remove the tracked suggestion as well
                                    if (nordetiaDataProvider.Suggestions.Contains(suggestion.Id))
                                    {
                                        nordetiaDataProvider.Suggestions.DoRemove(i =>
                                            new KeyValuePair<long, Core.Models.TrackedSuggestion>(
                                                suggestion.Id,
                                                i[suggestion.Id])
                                        );
                                    }
                                }
                           }
                            // Re-read through the people service. If that lookup returns null, the
                            // database delete and the subject removal are skipped, but the store
                            // entry and the recently-used entry are still removed below.
                            var _person = peopleService.Find(person.Id);
                            if (_person != null)
                            {
                                if (Logger.IsTraceEnabled)
                                {
                                    Logger.Trace("Deleting person_id {0}", person.Id);    
                                }

                                // Blocks until the face updates and store writes have finished,
                                // while the provider lock and the scope are held; any exception
                                // it throws surfaces here.
                                FanOutDeleteMatchedMoments(_person.Id).Wait();

                                // The face dissociation above has finished before this point,
                                // because its task is waited on.
                                Logger.Trace("Deleting from people table");
                                // Deletes through the service inside the shared scope, so it is
                                // only committed by the SaveChanges at the end of this method.
                                peopleService.Delete(_person);

                                // remove training from the face recognition service
                                if (_person.IdentificationStatus == Repository.Models.PersonIdentificationStatus.Identified && !string.IsNullOrEmpty(_person.Name)) {
                                    // Only identified people with a non-empty name have their
                                    // subject removed, by name, and the call blocks until it
                                    // completes.
                                    faceRecognitionService.DeleteSubjects(new []{ _person.Name }).Wait();
                                }
                            }
                            else
                            {
                                Logger.Debug($"Couldn't get person with id of '{person.Id}'");
                            }

                            // The store entry is removed whether or not the database row was
                            // found.
                            if (nordetiaDataProvider.People.Contains(orphanedPersonId))
                            {
                                if (Logger.IsTraceEnabled)
                                {
                                    Logger.Trace($"Removing orphaned tracked person with id {orphanedPersonId}");
                                }

                                nordetiaDataProvider.People.DoRemove(i => 
                                    new KeyValuePair<long, Core.Models.TrackedPerson>(
                                        orphanedPersonId, 
                                        i[orphanedPersonId])
                                );
                            }
                            // Runs for every person deleted on this path, including one that the
                            // people service could not find.
                            recentlyUsedPeopleService.RemovePerson(person.Id);
                        } else {
                            // Reached when the tracked person still has at least one face, so
                            // nothing is deleted.
                            Logger.Debug($"Cancelling delete of person {person.Id} with otherwise have been deleted because FacesCount={person.FacesCount} AND SuggestionsCount={person.SuggestionsCount}");
                        }
                    }
                    else
                    {
                        // Orphaned ids with no tracked person are not deleted from the database
                        // either.
                        Logger.Debug($"NordetiaDataProvider doesn't containt person id '{orphanedPersonId}'");
                    }
                }

                // Commits every people and suggestion delete in this scope at once, after the loop
                // has finished.
                scope.SaveChanges();
            }
        }

        /// <summary>
        /// Empties every buffer so the next batch starts fresh. Publishing does not do this itself.
        /// </summary>
        public void ResetChanges()
        {
            addedPersons.Clear();
            modifiedPersons.Clear();
            m_ModifiedAndTrackedPeople.Clear();
            deletedPersonIds.Clear();

            addedSuggestions.Clear();
            deletedSuggestionIds.Clear();

            addedFaces.Clear();
            modifiedFaces.Clear();
            deletedFaceIds.Clear();

            addedKeywords.Clear();
            deletedKeywordIds.Clear();

            orphanedPersonIds.Clear();
            addedImageKeywords.Clear();

            deletedImageKeywordIds.Clear();

            m_internalNordetiaImagesWithDirtyMetadata.Clear();

            // These two fields are replaced with new empty sets rather than cleared, because an
            // IEnumerable has no Clear and the fields may reference a sequence that the caller
            // owns.
            m_SaveForLaterFaceIdsToAdd = new HashSet<long>();
            m_SaveForLaterFaceIdsToDelete = new HashSet<long>();
        }

        /// <summary>
        /// Dissociates the person's deleted faces from the person and updates the tracked faces
        /// </summary>
        /// <param name="personId"></param>
        private async Task FanOutDeleteMatchedMoments(long personId)
        {
            // get faces we've deleted
            var faces = await this.faceService.GetDeletedFacesByPerson(personId);

            // Nothing is written when the person has no deleted faces.
            if (faces.Any())
            {
                Logger.Debug($"Dissociating {faces.Count} moments with personId={personId} that are to be delete from people");

                // remove the persons ids from the effected faces
                foreach (var face in faces)
                {
                    // Each face loses its person link and is saved individually before any tracked
                    // entries are rebuilt.
                    face.PersonId = null;
                    await faceService.UpdateAsync(face, false);
                }

                // Lazy projection: tracked entities are built from the updated models with
                // PersonId null as the loop runs, and they replace the existing store entries.
                var trackedFacesToAddBackIntoNordetiaDataProvider = faces.Select(this.faceService.CreateTrackedFaceEntity);
                // update the tracked faces with the new values
                foreach (var face in trackedFacesToAddBackIntoNordetiaDataProvider)
                {
                    // Writes to the store without taking the provider's lock itself; the caller
                    // holds it while this runs.
                    this.nordetiaDataProvider.Faces.DoSetItem(i => 
                        new KeyValuePair<long, Core.Models.TrackedFace>(
                            face.Id,
                            face)
                    );            
                }
            }
        }
    }
}
