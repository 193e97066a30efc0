using System.Collections.Generic;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Contains all the parameters passed into the Photo Viewer view model's initialization parameters property.
    /// </summary>
    public class PhotoViewerViewModelParams
    {
        /// <summary>
        /// For the sake of simplicity and perf, it's just easier to set the ImageFileToDisplay and EditAllMode
        /// from the ImageFiles collection.
        /// 
        /// See IPhotoViewerViewModel.InitializationParams for a fuller explanation.
        /// </summary>
        public IList<ImageFile> ImageFiles { get; set; }

        /// <summary>
        /// See IPhotoViewerViewModel.InitializationParams for an explanation of this property.
        /// </summary>
        public long? ImageFileToDisplay { get; set; }

        /// <summary>
        /// See IPhotoViewerViewModel.InitializationParams for an explanation of this property.
        /// </summary>
        public bool EditAllMode { get; set; }

        /// <summary>
        /// See IPhotoViewerViewModel.InitializationParams for an explanation of this property.
        /// </summary>
        public Dictionary<long, long> SelectedFaceIds { get; set; }
    }
}
