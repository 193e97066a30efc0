/*
 * Carries the values an info tab view model is opened with: the parent it reports to, the edit-all
 * and batch tagging flags, and the images it works on. All of them are set once in the
 * constructor.
 */
using System.Collections.Generic;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.PhotoViewer
{
    public class PhotoViewerInfoTabViewModelParams
    {
        public IPhotoViewerInfoTabParent Parent { get; private set; }
        public bool EditAllMode { get; private set; }
        public bool BatchTaggingMode { get; private set; }
        public List<NordetiaImage> Images { get; private set; }

        public PhotoViewerInfoTabViewModelParams(IPhotoViewerInfoTabParent parent, bool editAllMode, bool batchTagMode, List<NordetiaImage> images)
        {
            Parent = parent;
            EditAllMode = editAllMode;
            BatchTaggingMode = batchTagMode;
            // The caller's list is stored by reference, so later changes the caller makes to it
            // are visible here.
            Images = images;
        }
    }
}
