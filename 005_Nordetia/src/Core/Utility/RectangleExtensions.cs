using System;
using System.Drawing;

namespace Nordetia.Core.Utility
{
    internal static class RectangleExtensions
    {
        /// <summary>
        /// Computes the distance that separates to points
        /// </summary>
        /// <param name="first">First point</param>
        /// <param name="second">Second point</param>
        /// <returns>Distance between the points</returns>
        public static double DistanceBetween(Point first, Point second)
        {
            return Distance(first.X, first.Y, second.X, second.Y);
        }

        /// <summary>
        /// Computes the distance that separates to points
        /// </summary>
        /// <returns>Distance between the points</returns>
        public static double Distance(int x0, int y0, int x1, int y1)
        {
            var xDist = x1 - x0;
            var yDist = y1 - y0;
            // Squares are computed in int and can overflow for distances past about 46340 per
            // axis.
            return Math.Sqrt(xDist * xDist + yDist * yDist);
        }

        public static Point GetCenter(this Rectangle rect)
        {
            // Integer division rounds the center down for odd sizes; for example, Left 0, Width 5
            // gives X 2.
            return new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        }

        /// <summary>
        /// Center and size as fractions of the image, so imageSize must have non-zero width and
        /// height.
        /// </summary>
        public static ProportionalRegion ToProportionalRegion(this Rectangle rect, Size imageSize)
        {
            var center = rect.GetCenter();
            return new ProportionalRegion
            {
                Cx = (double) center.X/imageSize.Width,
                Cy = (double) center.Y/imageSize.Height,
                Width = (double) rect.Width/imageSize.Width,
                Height = (double) rect.Height/imageSize.Height
            };
        }

        public static Rectangle RotateRectangle(this Rectangle rect, Size imageSize, int rotate)
        {
			// Any multiple of 90 is accepted, including negatives; -90 keeps its sign after % and
			// matches no case.
			if (rotate == 0)
			{
				return rect;
			}
            if (rotate % 90 != 0)
            {
                throw new InvalidOperationException("rotate must be multiple of 90");
            }
            rotate = rotate%360;
            // We need to compute the new real rectangle because we want to rotate around the center of the imagem
            // If we had done it the other way, the new rectangle would refer to a complete different zone.
            var proportionalRegion = rect.ToProportionalRegion(imageSize);
            // The center is kept in place; only width and height swap for a quarter turn.
            var cx = (int)(proportionalRegion.Cx * imageSize.Width);
            var cy = (int)(proportionalRegion.Cy * imageSize.Height);
            var kx = 0;
            var ky = 0;
            switch (rotate)
            {
                case 90:
                case 270:
                    // For 90 or 270 the new width is the old height. Example: a 40x20 rect
                    // centered at (100, 50) becomes 20x40 at (90, 30).
                    kx = (int)(proportionalRegion.Height * imageSize.Height);
                    ky = (int)(proportionalRegion.Width * imageSize.Width);
                    break;
                case 0:
                case 180:
                    ky = (int)(proportionalRegion.Height * imageSize.Height);
                    kx = (int)(proportionalRegion.Width * imageSize.Width);
                    break;
            }
            // Casts truncate, so the result can be a pixel off from the input for odd sizes.
            return new Rectangle(cx - kx/2, cy - ky/2, kx, ky);
        }

    }
}
