/*
 * Plain mutable record for one face found in image metadata: a person name, plus a box given by
 * its centre X, Y and its Width and Height. BuildMetadataFaceRegions fills it, ToRectangle turns
 * the centre back into a top-left rectangle, and CreateFaceEntity copies the geometry into a Face.
 */
namespace Nordetia.Core.Models
{
    /// <summary>
    /// No property is validated. Names arrive trimmed from BuildMetadataFaceRegions, whose
    /// duplicate check compares them in that form.
    /// </summary>
    public class MetadataFaceRegion
    {
        /// <summary>
        /// Horizontal centre of the box, not its left edge. ToRectangle subtracts Width / 2 with
        /// integer division to get the left edge.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int x;
        /// <summary>
        /// Vertical centre of the box, converted to the top edge the same way with Height / 2.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int y;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int width;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private int height;
        /// <summary>
        /// Compared with exact string equality when metadata sources are merged, so case and inner
        /// spacing matter.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string personName;
        public int X
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return x;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
                x = value;
            }
        }
        public int Y
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return y;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
                y = value;
            }
        }
        public int Width
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return width;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
                width = value;
            }
        }
        public int Height
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return height;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
                height = value;
            }
        }
        public string PersonName
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                return personName;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set {
                personName = value;
            }
        }
    }
}
