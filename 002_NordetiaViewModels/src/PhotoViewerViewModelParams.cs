/*
 * Groups the inputs handed to a photo viewer view model: the image files, an optional starting
 * image id and face-editing options.
 */
using System.Collections.Generic;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class PhotoViewerViewModelParams
    {
        /// <summary>
        /// A null list or a null id both mean the value was not supplied.
        /// </summary>
        public IList<ImageFile> ImageFiles { get; set; } = null;
        public long? ImageFileToDisplay { get; set; } = null;
        public bool EditAllMode { get; set; }
        public Dictionary<long, long> SelectedFaceIds { get; set; }
        public long? OpenManualFaceEditForFaceId { get; set; }
    }
}
