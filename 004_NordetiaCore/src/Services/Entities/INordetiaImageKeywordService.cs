/*
 * Entity service for NordetiaImageKeyword links between images and keywords. It offers lookups by
 * image, by image and keyword ids, or by keyword, and factories that wrap an entity as a
 * TrackedNordetiaImageKeyword.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.DataStore;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public interface INordetiaImageKeywordService : IEntityService<NordetiaImageKeyword>
    {
        Task<List<NordetiaImageKeyword>> GetByNordetiaImage(long nordetiaImageId);
        Task<NordetiaImageKeyword> GetByIds(long nordetiaImageId, long keywordId);
        Task<List<NordetiaImageKeyword>> GetImagesAssociatedWithKeyword(long keywordId);
        TrackedNordetiaImageKeyword CreateTrackedNordetiaImageKeywordEntity(NordetiaImageKeyword entity);
        /// <summary>
        /// This overload takes a caller-supplied INordetiaDataProviderService to build the tracked
        /// entity against.
        /// </summary>
        TrackedNordetiaImageKeyword CreateTrackedNordetiaImageKeywordEntity(NordetiaImageKeyword entity, INordetiaDataProviderService nordetiaDataProvider);
    }
}
