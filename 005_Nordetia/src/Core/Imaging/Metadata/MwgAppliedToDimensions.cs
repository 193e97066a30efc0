/*
 * Stores the pixel width, height and unit string that a set of MWG regions was measured against.
 * IsValid reports whether both dimensions are nonzero.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Nordetia.Core.Imaging.Metadata
{
    public class MwgAppliedToDimensions
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _height;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private uint _width;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _unit;

        public uint Height
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _height;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _height = value;
        }

        public uint Width
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _width;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _width = value;
        }

        public string Unit
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _unit;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _unit = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsValid()
        {
            // The fields are uint, so "> 0" just means nonzero. A fresh instance, with both at 0,
            // is invalid. Unit is not checked.
            return Height > 0 && Width > 0;
        }
    }
}
