/*
 * Contract an info tab uses to reach its photo viewer host: the image count and files, loading
 * every image, and reporting which metadata sections of an image changed.
 */
using MvvmCross.Plugin.Messenger;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.PhotoViewer {
    public interface IPhotoViewerInfoTabParent {

        int ImagesCount { get; }

        IList<ImageFile> ImageFiles { get; }

        Task<List<NordetiaImage>> LoadAllNordetiaImagesAsync();

        void NotifyMetadataChanged(NordetiaImage image, MetadataSections sections);
    }
}
