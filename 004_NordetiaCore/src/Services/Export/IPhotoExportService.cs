/*
 * Declares how to choose an export folder, check a folder with an integer result, and export image
 * files by id with cancellation support.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Export
{
    public interface IPhotoExportService
    {
        int CanExportToDestination(string destinationFolder);
        string ChooseDestinationFolder();
        Task ExportPhotos(string destinationFolder, long[] imageFileIds, CancellationToken token);
    }
}
