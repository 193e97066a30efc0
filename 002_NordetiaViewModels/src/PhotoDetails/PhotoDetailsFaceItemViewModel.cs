/*
 * Places a tracked face's rectangle over a displayed photo. The constructor projects the face box,
 * which is stored by its center, through the EXIF orientation and keeps a top-left box in image
 * units. The four public coordinates are those values times Scalar, so a change of Scalar
 * re-raises all four and the rectangle follows the display size.
 */
using MvvmCross.ViewModels;
using Nordetia.Core.Imaging;
using Nordetia.Core.Models;

namespace Nordetia.ViewModels.PhotoDetails
{
    public class PhotoDetailsFaceItemViewModel : MvxViewModel
    {
        private double left;
        private double top;
        private double width;
        private double height;
        private double scalar;
        private bool isSelected;

        public TrackedFace TrackedFace { get; }

        /// <summary>
        /// For example, a left of 100 in image units and a Scalar of 0.5 put the rectangle at 50.
        /// </summary>
        public double Left => left * scalar;

        public double Top => top * scalar;

        public double Width => width * scalar;

        public double Height => height * scalar;

        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }

        public double Scalar
        {
            get => scalar;
            set
            {
                // SetProperty notifies only Scalar, so the derived coordinates are raised by hand,
                // even when the value did not change.
                SetProperty(ref scalar, value);
                RaisePropertyChanged(nameof(Left));
                RaisePropertyChanged(nameof(Top));
                RaisePropertyChanged(nameof(Width));
                RaisePropertyChanged(nameof(Height));
            }
        }

        public PhotoDetailsFaceItemViewModel(TrackedFace trackedFace, double sizeScalar, bool isSelected, int imageWidth, int imageHeight, int exifOrientation)
        {
            TrackedFace = trackedFace;

            // Project the stored center box through the current EXIF orientation so the on-screen
            // rectangle lands on the actual face.
            (double cx, double cy, double cw, double ch) = OrientedFaceRegion.ProjectCenter(trackedFace.X, trackedFace.Y, trackedFace.Width, trackedFace.Height, imageWidth, imageHeight, exifOrientation);

            // Convert the center-relative oriented box straight back to the needed top-left coordinate system.
            left = cx - (cw / 2);
            // For example, a center of 200 with a width of 80 gives a left edge of 160.
            top = cy - (ch / 2);
            width = cw;
            height = ch;
            this.scalar = sizeScalar;
            this.isSelected = isSelected;
        }
    }
}
