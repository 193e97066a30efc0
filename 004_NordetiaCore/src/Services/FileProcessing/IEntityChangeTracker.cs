/*
 * Collects pending entity changes: new, modified and deleted people, faces, suggestions, keywords,
 * image keywords and groups. It also collects images with dirty metadata sections and faces saved
 * for later. PublishChangesToDataProvider pushes the collected set to the data provider, and
 * ResetChanges discards it, so a unit of work records its changes and then either publishes or
 * resets them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;
using Nordetia.Repository.Enums;

namespace Nordetia.Core.Services.FileProcessing
{
    public interface IEntityChangeTracker
    {
        void AddNewPerson(Person person);
        void AddModifiedPerson(Person person);
        void AddModifiedTrackedPerson(Person person);
        void UpdateModifiedPerson(Person person);
        void DeletePerson(Person person);
        void AddNewSuggestion(Suggestion suggestion);
        void DeleteSuggestion(Suggestion suggestion);
        void AddNewFace(Face face);
        void AddModifiedFace(Face face);
        void DeleteFace(Face face);
        /// <summary>
        /// An overload by id, for when only the face's key is at hand rather than the entity.
        /// </summary>
        void DeleteFace(long faceId);
        void AddNewKeyword(Keyword keyword);
        void DeleteKeyword(Keyword keyword);
        void AddOrphanedPersonId(long personId);
        void AddNewImageKeyword(NordetiaImageKeyword imageKeyword);
        void DeleteImageKeyword(NordetiaImageKeyword imageKeyword);

        void AddNewGroup(PersonGroup group);
        void AddModifiedGroup(PersonGroup group);
        void DeleteGroup(PersonGroup group);
        /// <summary>
        /// Records, by image id, which MetadataSections of that image are dirty.
        /// </summary>
        void AddImageWithDirtyMetadata(long nordetiaImageId, MetadataSections metadataSections);
        void AddSavedForLaterFaces(IEnumerable<long> faceIds);
        void DeleteSavedForLaterFaces(IEnumerable<long> faceIds);
        Task PublishChangesToDataProvider();
        void ResetChanges();
    }
}
