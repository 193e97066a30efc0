using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Person data access, lookups by name and cluster, and thumbnail selection.
    /// </summary>
    public interface IPeopleService : IEntityService<Person>
    {
        /// <summary>
        /// Paged form: skips offset people and returns at most limit.
        /// </summary>
        Task<List<Person>> GetPeopleWithSuggestions(int offset, int limit);
        Task<List<Person>> GetPeopleWithSuggestions();
        /// <summary>
        /// Returns at most limit people matching searchText.
        /// </summary>
        Task<List<Person>> GetPeopleByFilter(string searchText, int limit);
        /// <summary>
        /// A cluster string identifies an unidentified person built from grouped faces.
        /// </summary>
        Task<Person> GetPersonWithClusterAsync(string cluster);
        Person GetPersonWithCluster(string cluster);
        Task<Person> GetPersonWithNameAsync(string name);
        Person GetPersonWithName(string name);

        /// <summary>
        /// Finds a person by exact name match, falling back to similarity-based matching
        /// if configured to do so. This handles minor variations like extra spaces or
        /// slight typos when looking up people by name.
        /// </summary>
        /// <param name="name">The name to search for</param>
        /// <param name="useFuzzyMatching">If true, uses similarity matching as fallback when exact match fails</param>
        /// <param name="minimumSimilarity">Minimum similarity threshold (0.0-1.0) for fuzzy matching</param>
        /// <returns>The matching person, or null if no suitable match found</returns>
        Task<Person> GetPersonWithNameOrSimilarAsync(string name, bool useFuzzyMatching = true, double minimumSimilarity = 0.7);
        /// <summary>
        /// Updates the identification status of a person
        /// </summary>
        /// <param name="personId"></param>
        /// <param name="identificationStatus"></param>
        /// <returns></returns>
        Task UpdateIdentificationStatus(long personId, PersonIdentificationStatus identificationStatus);
        Task<int> GetCountOfPeopleWithSuggestions();
        Task<int> GetCountOfIdentifiedPeople();
        TrackedPerson CreateTrackedPersonEntity(Person entity);
        /// <summary>
        /// Creates an unidentified person for a cluster or a named person with a thumbnail or none; both
        /// return the entity without saving it.
        /// </summary>
        Person CreateNewUnidentifiedPerson(string clusterId);
        Person CreateNewIdentifiedPerson(string name, long? thumbnailId);
        /// <summary>
        /// Sets an explicit thumbnail, whereas the overload below picks one itself.
        /// </summary>
        Task UpdateThumbnail(long personId, long thumbnailId);

        /// <summary>
        /// Updates the thumbnail to the best handpicked face.
        /// Returns the ID of the selected thumbnail (i.e. face)
        /// </summary>
        /// <param name="personId"></param>
        /// <returns></returns>
        Task<long?> UpdateThumbnail(long personId);
        /// <summary>
        /// One-shot data migration: re-anchors each person's PrimaryThumbnailId to a Hero face.
        /// Idempotent — short-circuits on subsequent launches via the gate flag.
        /// </summary>
        Task<int> RepairInvalidPrimaryThumbnailsAsync();
    }
}
