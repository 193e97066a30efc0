using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using System.Linq;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Image file data access and startup repairs for file paths and scan dates.
    /// </summary>
    public interface IImageFileService : IEntityService<ImageFile>
    {
        /// <summary>
        /// Returns a deferred query; the filter runs only when the result is enumerated.
        /// </summary>
        Task<IQueryable<ImageFile>> GetWithSearchCriteria(ImageFileSearchCriteria imageFileSearchCriteria);

        /// <summary>
        /// Backfills LastScanDate with DateUpdated for existing image files that don't have one set.
        /// Called during startup to handle images migrated from pre-LastScanDate versions.
        /// </summary>
        Task SetDefaultLastScanDate();

        /// <summary>
        /// Recalculates the ImageFile path properties for all images in a given library.
        /// </summary>
        /// <param name="libraryId"></param>
        /// <returns></returns>
        Task<int> FixImageFilePaths(long libraryId);
    }
}
