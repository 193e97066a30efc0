using System.Drawing;

namespace Nordetia.Core.Utility
{
    /// <summary>
    /// Plane geometry helpers for face and region rectangles.
    /// </summary>
    public static class Geometry
    {
        /// <summary>
        /// Integer division rounds the centre down for odd sizes; for example, Left 0, Width 5
        /// gives X 2.
        /// </summary>
        public static Point GetCenter(Rectangle rect)
        {
            return new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        }
    }
}
