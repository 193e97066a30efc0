/*
 * Opens the photo viewer for an image file on disk. It checks the path and the file, then, inside
 * a database context scope, resolves the owning library and the matching image record through
 * services from the MvvmCross IoC container. It then navigates to PhotoViewerViewModel with that
 * record's image files. Every failed check logs at Info level and returns without navigating or
 * throwing.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Zejji.Entity;

using MvvmCross;
using MvvmCross.Navigation;

using Nordetia.Core.Services;
using Nordetia.Core.Services.App;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Nordetia.ViewModels;

namespace Nordetia.Windows.Tray.Services
{
    public class NavigationUtilitiesService : DataAwareServiceBase, INavigationUtilitiesService
    {
        public NavigationUtilitiesService(IDbContextScopeFactory dbContextScopeFactory) : base(dbContextScopeFactory, nameof(NavigationUtilitiesService))
        {
        }

        public async Task DisplayImageFileInPhotoViewer(string filePath)
        {
            Logger.Debug($"\nDisplayImageFileInPhotoViewer ------------------- filePath:{filePath}");

            if (string.IsNullOrEmpty(filePath))
            {
                Logger.Info("NavigationUtilitiesService.DisplayImageFileInPhotoViewer no image to display: ");
                return;
            }

            if (!File.Exists(filePath))
            {
                Logger.Info("NavigationUtilitiesService.DisplayImageFileInPhotoViewer no image! ");
                return;
            }

            // The navigation is awaited inside this using block, so the scope stays open until
            // navigation completes.
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                var library = Mvx.IoCProvider.Resolve<ILibraryService>().FindLibraryFromPath(filePath);
                if (library == null)
                {
                    Logger.Info("NavigationUtilitiesService.DisplayImageFileInPhotoViewer no library! ");
                    return;
                }

                var nordetiaImage = Mvx.IoCProvider.Resolve<INordetiaImageService>().GetNordetiaImage(library, filePath);
                if (nordetiaImage == null)
                {
                    Logger.Info("NavigationUtilitiesService.DisplayImageFileInPhotoViewer no library! ");
                    return;
                }

                var imageFilesSelectedNordetiaImages = nordetiaImage.ImageFiles;
                // ToList copies the record's image files into a new list for the view model
                // parameters.
                var imageViewerViewModelParams = new PhotoViewerViewModelParams
                {
                    ImageFiles = imageFilesSelectedNordetiaImages.ToList()
                };

                await Mvx.IoCProvider.Resolve<IMvxNavigationService>().Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(imageViewerViewModelParams);
            }

        }
    }
}
