/*
 * Converts face-region coordinates stored as fractions of the image into pixel rectangles, or into
 * a four-value fractional array. MwgArea values are read as a center point plus a size, so each
 * conversion subtracts half the size to reach the top-left corner. MicrosoftImageRegion values are
 * read as a top-left corner, and some orientation codes swap them between axes. Pixel results are
 * truncated to int, not rounded.
 */
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Nordetia.Core.Imaging.Metadata
{
    public static class MetadataExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rectangle ToRectangle(this MwgArea area, Size imageDimensions)
        {
            var relativeRegionCenterX = area.X * imageDimensions.Width;
            var relativeRegionCenterY = area.Y * imageDimensions.Height;
            var relativeRegionWidth = area.W * imageDimensions.Width;
            var relativeRegionHeight = area.H * imageDimensions.Height;
            // Example: X=0.5 and W=0.2 on a 1000-pixel-wide image give center 500 and width 200,
            // so left = 500 - 100 = 400. Casting to int drops any fraction toward zero.
            return new Rectangle((int)(relativeRegionCenterX - (relativeRegionWidth / 2.0d)), (int)(relativeRegionCenterY - (relativeRegionHeight / 2.0d)), (int)relativeRegionWidth, (int)relativeRegionHeight);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double[] ToMicrosoftFaceRectangle(this MwgArea area, ExifOrientation orientation)
        {
            // For LeftBottom the axes trade places in the corner offset, and the position is
            // measured from the opposite edge (1 minus). W and H are returned unswapped. Other
            // orientations only move from center to top-left.
            return orientation == ExifOrientation.LeftBottom
                ? new[] { (1D - area.X - area.H/2.0D), (1D - area.Y - area.W/2.0D), area.W, area.H }
                : new[] { (area.X - area.W / 2.0d), (area.Y - area.H / 2.0d), area.W, area.H };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rectangle ToRectangle(this MicrosoftImageRegion imageRegion, Size imageDimensions, int exifOrientation)
        {
            double relativeRegionTop = imageRegion.Top * imageDimensions.Height;
            double relativeRegionLeft = imageRegion.Left * imageDimensions.Width;
            double relativeRegionWidth = imageRegion.Width * imageDimensions.Width;
            double relativeRegionHeight = imageRegion.Height * imageDimensions.Height;

            // Codes 3 and 4 keep the unrotated values. Codes 5 and 6 swap Top and Left and scale
            // each by the other dimension. Codes 7 and 8 also shift back by the region size. Any
            // other code falls through with the unrotated values, and width and height are never
            // swapped.
            switch (exifOrientation)
            {
                case 3:
                case 4:
                    break;
                case 5:
                case 6:
                    relativeRegionLeft = imageRegion.Top * imageDimensions.Width;
                    relativeRegionTop = imageRegion.Left * imageDimensions.Height;
                    break;
                case 7:
                case 8:
                    // Example: Top=0.5 on width 800 with a region width of 100 gives left = 400 -
                    // 100 = 300.
                    relativeRegionLeft = imageRegion.Top * imageDimensions.Width - relativeRegionWidth;
                    relativeRegionTop = imageRegion.Left * imageDimensions.Height - relativeRegionHeight;
                    break;
            }
            return new Rectangle((int)relativeRegionLeft, (int)relativeRegionTop, (int)relativeRegionWidth, (int)relativeRegionHeight);
        }
    }
}
