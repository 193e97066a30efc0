/*
 * Holds one sample image's display name and resolved path. ImageAvailable is true only for a
 * non-empty path. Setting ImagePath also raises a change notification for ImageAvailable, so
 * anything bound to it refreshes.
 */
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels
{
    public class ExtendedSampleImage : MvxViewModel
    {
        private string _imagePath;
        private string _imageFileName;

        public string ImagePath
        {
            get => _imagePath;
            set
            {
                SetProperty(ref _imagePath, value);
                RaisePropertyChanged(() => ImageAvailable);
            }
        }

        public string ImageFileName
        {
            get => _imageFileName;
            set => SetProperty(ref _imageFileName, value);
        }

        public bool ImageAvailable => !string.IsNullOrEmpty(ImagePath);
    }
}
