/*
 * Parent of the photo viewer info tab: supplies image count and files, and is told which
 * MetadataSections changed on an image.
 */
using System.Collections.Generic;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.PhotoViewer
{
    public interface IPhotoViewerInfoTabParent
    {
        int ImagesCount { get; }
        IList<ImageFile> ImageFiles { get; }
        void NotifyMetadataChanged(NordetiaImage image, MetadataSections sections);
    }
}
