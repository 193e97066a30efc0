using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Person suggestions for faces and auto-assignment from photo metadata.
    /// </summary>
    public interface ISuggestionService : IEntityService<Suggestion>
    {
        /// <summary>
        /// Retrieves all the suggestions for all faces that have been suggested to be that
        /// specified person.
        /// </summary>
        /// <param name="personId"></param>
        /// <returns></returns>
        Task<List<Suggestion>> GetAllSuggestionsForPerson(long personId);
        /// <summary>
        /// Suggestions for a single face, or for every face on one image.
        /// </summary>
        Task<List<Suggestion>> GetSuggestionsForFace(long faceId);
        Task<List<Suggestion>> GetSuggestionsForImage(long nordetiaImageId);
        /// <summary>
        /// For every Suggestion that references both a Person and a Face (i.e. a fully-resolved
        /// direction-pair candidate from the new matching path), applies the Person and clears the
        /// Suggestion row when the metadata mapper says the photo's XMP-mwg-rs MRSName already
        /// equals the folder-guessed Person's name. Idempotent: rows whose Suggestion no longer
        /// exists or whose Person/Face has been deleted are skipped, and identity is also enforced
        /// defensively in PersonFaceFilter so a misfire here cannot wipe a valid suggestion.
        /// Returns the number of faces auto-assigned.
        /// </summary>
        Task<int> AutoAssignFromMetadataAsync(double minimumSimilarity = 0.65);
    }
}
