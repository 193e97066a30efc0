/*
 * Bundles an image record, its file path and an image file into one item whose values are set only
 * by the constructor.
 */
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public class PhotoDetailsPaneItemViewModel
    {
        public NordetiaImage NordetiaImage { get; private set; }
        public string FilePath { get; private set; }
        public ImageFile ImageFile { get; private set; }

        /// <summary>
        /// Stores each argument as given, without null checks, so any property may be null.
        /// </summary>
        public PhotoDetailsPaneItemViewModel(NordetiaImage nordetiaImage, string filePath, ImageFile imageFile)
        {
            NordetiaImage = nordetiaImage;
            FilePath = filePath;
            ImageFile = imageFile;
        }
    }
}
