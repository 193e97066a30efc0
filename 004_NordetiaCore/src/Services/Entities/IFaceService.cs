using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using System.Collections.Generic;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Face data access, including deleted and SavedForLater faces and the one-shot duplicate
    /// repair.
    /// </summary>
    public interface IFaceService : IEntityService<Face>
    {
        /// <summary>
        /// Get a face based on its ExternalFaceId
        /// </summary>
        /// <param name="externalId"></param>
        /// <returns></returns>
        Task<Face> GetFaceWithExternalIdAsync(string externalId);
        Face GetFaceWithExternalId(string externalId);
        Task<Face> GetFaceDetails(long faceId);
        Task<ICollection<Face>> GetFacesByNordetiaImage(long nordetiaImageId, bool includePeople = false);
        Task<ICollection<Face>> GetFacesByPerson(long personId);
        Task<ICollection<Face>> GetDeletedFacesByPerson(long personId);
        /// <summary>
        /// A null imageId leaves the image unspecified; how that filters is up to the
        /// implementation.
        /// </summary>
        Task<ICollection<Face>> GetFacesOfPersonByImage(long personId, long? imageId);
        Task<Face> GetFaceByThumbnail(long thumbnailId);
        /// <summary>
        /// Matches a deleted face by image, external id and exact rectangle, so a face found again
        /// at the same spot can be restored instead of duplicated.
        /// </summary>
        Task<Face> FindDeletedFace(long nordetiaImageId, string externalId, int x, int y, int width, int height);
        TrackedFace CreateTrackedFaceEntity(Face entity);

        /// <summary>
        /// Returns how many faces associated with the specified personId are Known (ie. have a PersonId set),
        /// and are not in the SuggestionCandidateDenyList (ie. still available as candidates for autosuggestions).
        /// </summary>
        /// <param name="personId"></param>
        /// <returns></returns>
        int GetCountOfSuggestionCandidateFacesByPerson(long? personId);

        /// <summary>
        /// Returns a count of faces (or, if a personId is specified, a count of faces for that person) that are eligible for
        /// inclusion in a Recognition Template. These will be faces which: 
        /// aren't deleted; aren't SavedForLater; are available as SuggestionCandidates for Autosuggestions
        /// </summary>
        /// <param name="personId"></param>
        /// <returns></returns>
        int GetCountOfActiveFaces(long? personId = null);
        /// <summary>
        /// Returns the ids of faces with no person assigned.
        /// </summary>
        Task<long[]> GetAllUnknownFaceIds();

        /// <summary>
        /// Returns the ID of all faces (across all persons) that are marked SavedForLater
        /// </summary>
        /// <returns></returns>
        Task<long[]> GetAllSavedForLaterFaceIds();

        /// <summary>
        /// Returns true if the duplicate-face dedup migration has already run on this database.
        /// </summary>
        Task<bool> IsDuplicateFaceRepairCompletedAsync();

        /// <summary>
        /// One-shot data repair. Detects groups of Face rows that share the same
        /// (NordetiaImageFileId, X, Y, Width, Height) — the symptom of an earlier ProcessFace bug
        /// that let one physical face get represented by multiple Face rows — and merges each
        /// group down to a single canonical row (the lowest Id, which is the one the metadata
        /// reconciler will adopt). Re-points Suggestions, deletes losers, removes the faces
        /// from the native nordetia_native recognition DB (which cascades embeddings + templates),
        /// and clears each affected person's ThumbnailId for lazy regeneration.
        /// Idempotent: short-circuits on subsequent launches via the gate flag.
        /// </summary>
        Task<long[]> RepairDuplicateFacesAsync(CancellationToken cancellationToken = default);
    }
}
