using System;
using System.Collections.Generic;
using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Core.Imaging
{
    /// <summary>
    /// Converts a face region from fractions of the image size into pixel centre coordinates and a
    /// pixel size, chosen by the image's EXIF orientation.
    /// </summary>
    public class ExifRegion
    {
		public ExifOrientation Orientation { get; }
        /// <summary>
        /// Left, Top, Width and Height on this region are read as fractions of the image, from 0 to
        /// 1.
        /// </summary>
        private MicrosoftImageRegion _region;

        /// <summary>
        /// Represents the rotated width of the image where this region is located, 
        /// </summary>
        public int _parentWidth;

        /// <summary>
        /// Represents the rotated height of the image where this region is located, 
        /// </summary>
        public int _parentHeight;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }

	    public float Left { get; private set; }
		public float Top { get; private set; }

        public string Name { get; private set; }

        //Initializers
        private static readonly Dictionary<ExifOrientation, Action<ExifRegion>> orientationIntializers =
            new Dictionary<ExifOrientation, Action<ExifRegion>>
            {
                {ExifOrientation.TopLeft,     t => t.InitTopLeft()},
                {ExifOrientation.TopRight,    t => t.InitTopRight()},
                {ExifOrientation.BottomRight, t => t.InitBottomRight()},
                {ExifOrientation.BottomLeft,  t => t.InitBottomLeft()},
                {ExifOrientation.LeftTop,     t => t.InitLeftTop()},
                {ExifOrientation.RightBottom, t => t.InitRightBottom()},
                {ExifOrientation.LeftBottom,  t => t.InitLeftBottom()},
                {ExifOrientation.RightTop,    t => t.InitRightTop()}
            };


	    /// <summary>
	    /// The argument order is height first, then width, which is the opposite of how the fields
	    /// are declared.
	    /// </summary>
	    public ExifRegion(string name, MicrosoftImageRegion region, int imageHeight, int imageWidth, ExifOrientation orientation)
        {
            Name = name;
            _region = region;

            _parentWidth = imageWidth;
            _parentHeight = imageHeight;

            Orientation = orientation;

            // This check only fails for orientations missing from the table, since the constructor
            // of ExifOrientation cannot create new ones.
            if (!orientationIntializers.ContainsKey(orientation))
            {
                throw new ArgumentException("Unsupported image orientation");
            }
            orientationIntializers[orientation].Invoke(this);
        }


		/// <summary>
		/// Initializes the fields of the face region for an image whose original exif 
		/// orientation value was 1 (horizontal normal). See ExifOrientations for more details.
		/// </summary>
		private void InitTopLeft()
		{
			//width and height flipped because image was rotated
			Height = (int)(_region.Height * _parentWidth);
			// Each size is a fraction of one parent dimension; for example, Width 0.1 times parent
			// height 3000 gives 300 pixels.
			Width = (int)(_region.Width * _parentHeight);
			// X is the centre of the region, not its left edge; for example, Left 0.2 and Width
			// 0.1 with parent height 1000 give (0.2 + 0.05) * 1000 = 250.
			X = (int)((_region.Left + _region.Width / 2) * _parentHeight);
			Y = (int)((_region.Top + _region.Height / 2) * _parentWidth);
		}


		/// <summary>
		/// Initializes the fields of the face region for an image whose original exif 
		/// orientation value was 2. See ExifOrientations for more details.
		/// </summary>
		private void InitTopRight()
        {
            //width and height flipped because image was rotated
            Height = (int)(_region.Height * _parentWidth);
            Width = (int)(_region.Width * _parentHeight);
            X = (int)((_region.Left + _region.Width / 2) * _parentHeight);
            // Here the vertical centre is taken from the far edge, (1 - Top) - Height / 2; for
            // example, Top 0.2 and Height 0.1 give 0.75.
            Y = (int)(((1-_region.Top) - _region.Height / 2) * _parentWidth);
        }


		/// <summary>
		/// Initializes the fields of the face region for an image whose original exif 
		/// orientation value was 3. See ExifOrientations for more details.
		/// </summary>
		private void InitBottomRight()
		{
			//width and height flipped because image was rotated
			Height = (int)(_region.Height * _parentWidth);
			Width = (int)(_region.Width * _parentHeight);
			// The horizontal centre is also mirrored here; for example, Left 0.2 and Width 0.1
			// give 0.75 of the parent height.
			X = (int)(((1-_region.Left) - _region.Width / 2) * _parentHeight);
			Y = (int)(((1-_region.Top) - _region.Height / 2) * _parentWidth);
		}


		/// <summary>
		/// Initializes the fields of the face region for an image whose original exif 
		/// orientation value was 4. See ExifOrientations for more details.
		/// </summary>
		private void InitBottomLeft()
		{
			//width and height flipped because image was rotated
			Height = (int)(_region.Height * _parentWidth);
			Width = (int)(_region.Width * _parentHeight);
			X = (int)(((1-_region.Left) - _region.Width / 2) * _parentHeight);
			Y = (int)((_region.Top + _region.Height / 2) * _parentWidth);
		}


		/// <summary>
		/// Initializes the fields of the face region for an image whose original exif 
		/// orientation value was 5. See ExifOrientations for more details.
		/// </summary>
		private void InitLeftTop()
		{
			//width and height flipped because image was rotated
			Height = (int)(_region.Height * _parentHeight);
			Width = (int)(_region.Width * _parentWidth);
			// In this case, half the width is added to Left, giving the horizontal centre.
			X = (int)((_region.Left + _region.Width / 2) * _parentHeight);
			Y = (int)(((1-_region.Top) - _region.Height / 2) * _parentWidth);
		}


		/// <summary>
		/// Initializes the fields of the face region for an image whose original exif 
		/// orientation value was 6. See ExifOrientations for more details.
		/// </summary>
		private void InitRightTop()
        {
            // In this case, the region's width feeds Height and its height feeds Width, swapping
            // the axes.
            Height = (int)(_region.Width * _parentHeight);
            Width = (int)(_region.Height * _parentWidth);
            X = (int)(((1-_region.Left) - _region.Width / 2) * _parentHeight);
            Y = (int)(((1-_region.Top) - _region.Height / 2) * _parentWidth);
        }


        /// <summary>
        /// Get x-coordinate and y-coordinate rotate image to left
        /// </summary>
        private void InitRightBottom()
		{
			//width and height flipped
			Height = (int)(_region.Width * _parentHeight);
			Width = (int)(_region.Height * _parentWidth);

			// Half the width is added to Left here, without mirroring the axis.
			X = (int)((_region.Left + _region.Width / 2) * _parentHeight);

			Y = (int)(((1-_region.Top) - _region.Height / 2) * _parentWidth);
		}


        /// <summary>
        /// Initializes the fields of the face region for an image whose original exif 
        /// orientation value was 8. See ExifOrientations for more details.
        /// </summary>
        private void InitLeftBottom()
        {
            // The sizes here use the parent dimensions on the same axis, unlike the first four
            // orientations.
            Height = (int)(_region.Height * _parentHeight);
            Width = (int)(_region.Width * _parentWidth);
            X = (int)(((1-_region.Left) - _region.Width / 2) * _parentHeight);
            Y = (int)(((1-_region.Top) - _region.Height / 2) * _parentWidth);
        }
    }
}
