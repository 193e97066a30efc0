/*
 * Holds one region area: a position and size as doubles, plus a unit string. MetadataExtensions
 * reads X and Y as the center and W and H as the extent, scaling all four by image dimensions, so
 * the values act as fractions of the image. Setters store values as given, with no range or sign
 * checks.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Nordetia.Core.Imaging.Metadata
{
    public class MwgArea
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _unit;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _w;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _h;
        /// <summary>
        /// X and Y are the area's center, not its corner, since MetadataExtensions subtracts half
        /// of W and H from them.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _x;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private double _y;

        public string Unit
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _unit;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _unit = value;
        }

        /// <summary>
        /// Area Width
        /// </summary>
        public double W
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _w;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _w = value;
        }

        /// <summary>
        /// Area Height
        /// </summary>
        public double H
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _h;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _h = value;
        }

        /// <summary>
        /// Area X Position
        /// </summary>
        public double X
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _x;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _x = value;
        }

        /// <summary>
        /// Area Y Position
        /// </summary>
        public double Y
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _y;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _y = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MwgArea()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MwgArea(double w, double h, double x, double y, string unit)
        {
            W = w;
            H = h;
            X = x;
            Y = y;
            Unit = unit;
        }
    }
}
