/*
 * Places one detected face box over a displayed photo and tracks whether that face is selected. It
 * converts the face rectangle from image coordinates to screen coordinates by multiplying each
 * edge value by a shared scale factor.
 */
using MvvmCross.ViewModels;
using System.Drawing;
using Nordetia.Core.Models;

namespace Nordetia.ViewModels.PhotoDetails
{
    public class PhotoDetailsFaceItemViewModel : MvxViewModel
    {
        public TrackedFace TrackedFace { get; }

        /// <summary>
        /// The X location on the screen to position this face at
        /// </summary>
        public double Left => TrackedFaceX * Scalar;

        /// <summary>
        /// The Y location on the screen to position this face at
        /// </summary>
        public double Top => TrackedFaceY * Scalar;

        public double Width => TrackedFaceWidth * Scalar;
        public double Height => TrackedFaceHeight * Scalar;

        /// <summary>
        /// The rectangle is copied once as doubles in the constructor, and the screen values are
        /// recomputed from it on every read. For example, X 200 with Scalar 0.25 gives Left 50.
        /// </summary>
        private double TrackedFaceX;
        private double TrackedFaceY;
        private double TrackedFaceWidth;
        private double TrackedFaceHeight;
        private double _scalar;

        public PhotoDetailsFaceItemViewModel(TrackedFace trackedFace, double sizeScalar, bool isSelected)
        {
            TrackedFace = trackedFace;
            Rectangle faceRect = trackedFace.ToRectangle();
            TrackedFaceX = faceRect.X;
            TrackedFaceY = faceRect.Y;
            TrackedFaceWidth = faceRect.Width;
            TrackedFaceHeight = faceRect.Height;
            _scalar = sizeScalar;
            _isSelected = isSelected;
        }

        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value, nameof(IsSelected)); }
        }


        public double Scalar
        {
            get { return _scalar; }
            set
            {
                // Left, Top, Width and Height have no backing fields of their own, so their change
                // notifications are raised here by hand. Without them, bound overlays would not
                // move or resize when the scale changes.
                SetProperty(ref _scalar, value, nameof(Scalar));
                RaisePropertyChanged(nameof(Top));
                RaisePropertyChanged(nameof(Left));
                RaisePropertyChanged(nameof(Width));
                RaisePropertyChanged(nameof(Height));
            }
        }
    }
}
