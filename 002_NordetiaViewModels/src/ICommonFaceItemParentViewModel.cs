using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels {
    /// <summary>
    /// Interface for the PhotoFaceResultItem/NamedFaceViewModel to work both in the
    /// identified faces grid/dashboard, and the search results.
    /// </summary>
    public interface ICommonFaceItemParentViewModel {

        /// <summary>
        /// Resolve the thumbnail for the face.
        /// </summary>
        Task<Thumbnail> GetThumbnailAsync(long thumbnailId);
    }
}
