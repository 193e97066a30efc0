/*
 * Bundles what a photo viewer info tab receives: its parent, an edit-all flag, a batch tagging
 * flag and the images. The properties are set only in the constructor.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.PhotoViewer
{
    public class PhotoViewerInfoTabViewModelParams
    {

        public IPhotoViewerInfoTabParent Parent { get; private set; }
        public bool EditAllMode { get; private set; }
        public bool BatchTaggingMode { get; private set; }
        /// <summary>
        /// This holds the caller's list itself, so later changes the caller makes to the list are
        /// seen here.
        /// </summary>
        public List<NordetiaImage> Images { get; private set; }

        public PhotoViewerInfoTabViewModelParams(IPhotoViewerInfoTabParent parent, bool editAllMode, bool batchTagMode, List<NordetiaImage> images)
        {
            Parent = parent;

            EditAllMode = editAllMode;

            // The constructor argument batchTagMode is stored as BatchTaggingMode.
            BatchTaggingMode = batchTagMode;

            Images = images;
        }
    }
}
