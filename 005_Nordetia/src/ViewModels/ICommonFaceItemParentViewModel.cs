/*
 * Parent contract that loads a Thumbnail by id asynchronously.
 */
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public interface ICommonFaceItemParentViewModel
    {
        Task<Thumbnail> GetThumbnailAsync(long thumbnailId);
    }
}
