/*
 * Declares an asynchronous call that opens an image file path in a photo viewer.
 */
using System.Threading.Tasks;

namespace Nordetia.Core.Services.App
{
    public interface INavigationUtilitiesService
    {
        Task DisplayImageFileInPhotoViewer(string filePath);
    }
}
