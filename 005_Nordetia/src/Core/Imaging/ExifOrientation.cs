/*
 * Defines a fixed set of eight orientation values. Each one pairs an ordinal from 1 to 8 with a
 * display name, a System.Drawing RotateFlipType, a rotation in degrees and a flag saying whether
 * width and height swap. The constructor is private, so only the static instances exist. They are
 * gathered into All and indexed by ordinal, which lets GetByOrdinal and the implicit int
 * conversion map a stored number back to an instance. Identity is the ordinal: Equals, GetHashCode
 * and the int conversion all use it, so instances work as dictionary keys.
 */
namespace Nordetia.Core.Imaging
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// A class to identify the orientation used when encoding the data to allow the data to be reoriented (rotated and or flipped) as stored on disk.
    /// </summary>
    public sealed class ExifOrientation
    {
        /// <summary>
        /// Ordinals 1 to 4 keep width and height and ordinals 5 to 8 swap them. The degrees follow
        /// the rotation part of the RotateFlipType, so Rotate270FlipX goes with 270.
        /// </summary>
        public static readonly ExifOrientation TopLeft = new ExifOrientation("1 Normal", 1, RotateFlipType.RotateNoneFlipNone, 0, false);
        public static readonly ExifOrientation TopRight = new ExifOrientation("2 Flipped Vertically", 2, RotateFlipType.RotateNoneFlipX, 0, false);
        public static readonly ExifOrientation BottomRight = new ExifOrientation("3 Flipped Horizontally & Vertically", 3, RotateFlipType.Rotate180FlipNone, 180, false);
        public static readonly ExifOrientation BottomLeft = new ExifOrientation("4 Flipped Horizontally", 4, RotateFlipType.Rotate180FlipX, 180, false);
        public static readonly ExifOrientation LeftTop = new ExifOrientation("5 Rotated Counter Clockwise & Flipped Horizontally", 5, RotateFlipType.Rotate90FlipX, 90, true);
        public static readonly ExifOrientation RightTop = new ExifOrientation("6 Rotated Counter Clockwise (Portrait)", 6, RotateFlipType.Rotate90FlipNone, 90, true);
        public static readonly ExifOrientation RightBottom = new ExifOrientation("7 Rotated Clockwise & Flipped Horizontally", 7, RotateFlipType.Rotate270FlipX, 270, true);
        public static readonly ExifOrientation LeftBottom = new ExifOrientation("8 Rotated Clockwise (Portrait)", 8, RotateFlipType.Rotate270FlipNone, 270, true);
        /// <summary>
        /// Default refers to the same instance as TopLeft, so it must be declared after TopLeft to
        /// be initialized.
        /// </summary>
        public static readonly ExifOrientation Default = TopLeft;
        /// <summary>
        /// Static initializers run in textual order, so this list must stay below the eight
        /// instances. If it were placed above them it would hold nulls, and the a.Ordinal call in
        /// OrdinalLookup would throw during type initialization.
        /// </summary>
        private static readonly List<ExifOrientation> _AllItems = new List<ExifOrientation>() { TopLeft, TopRight, BottomRight, BottomLeft, LeftTop, RightTop, RightBottom, LeftBottom };
        public static readonly ReadOnlyCollection<ExifOrientation> All = _AllItems.AsReadOnly();
        /// <summary>
        /// ToDictionary throws on a repeated key, so each instance needs a distinct ordinal or the
        /// type fails to initialize.
        /// </summary>
        private static readonly Dictionary<int, ExifOrientation> OrdinalLookup = All.ToDictionary(a => a.Ordinal);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string _Name;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly int _Ordinal;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly RotateFlipType _RotateFlipType;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly int _RotationDegrees;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly bool _ImageDimensionsAreInverted;

        #region Properties
        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Name; }
        }

        public int Ordinal
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _Ordinal; }
        }

        public RotateFlipType RotateFlipType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _RotateFlipType; }
        }

        public int RotationDegrees
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _RotationDegrees; }
        }

        public bool ImageDimensionsAreInverted
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _ImageDimensionsAreInverted; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Private, so no values beyond the eight static fields can be created, which keeps All and
        /// OrdinalLookup complete.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ExifOrientation(string name, int ordinal, RotateFlipType rotateFlipType, int rotationDegrees, bool imageDimensionsAreInverted)
        {
            this._Name = name;
            this._Ordinal = ordinal;
            this._RotateFlipType = rotateFlipType;
            this._RotationDegrees = rotationDegrees;
            this._ImageDimensionsAreInverted = imageDimensionsAreInverted;
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Returns the instance whose ordinal matches, or Default (TopLeft) for any other value.
        /// GetByOrdinal(0) or GetByOrdinal(9) therefore yields TopLeft rather than throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ExifOrientation GetByOrdinal(int ordinal)
        {
            ExifOrientation result = OrdinalLookup.ContainsKey(ordinal) ? OrdinalLookup[ordinal] : Default;
            return result;
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Returns Name, so string formatting shows labels such as "6 Rotated Counter Clockwise
        /// (Portrait)".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            string result = Name;
            return result;
        }

        /// <summary>
        /// The hash is the ordinal itself, which agrees with Equals, so equal instances share a
        /// hash code as dictionary keys require.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            int result = Ordinal;
            return result;
        }

        /// <summary>
        /// A null argument or one that is not an ExifOrientation makes the lifted comparison null
        /// == int, which is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Equals(object obj)
        {
            bool result = (obj as ExifOrientation)?.Ordinal == Ordinal;
            return result;
        }
        #endregion

        #region Operator Overloads
        /// <summary>
        /// Lets an instance be used where an int is expected, yielding its ordinal; RightTop gives
        /// 6.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator int(ExifOrientation orientation)
        {
            int result = orientation.Ordinal;
            return result;
        }

        /// <summary>
        /// Goes through GetByOrdinal, so an unknown number becomes TopLeft instead of failing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static implicit operator ExifOrientation(int orientationOrdinal)
        {
            ExifOrientation result = GetByOrdinal(orientationOrdinal);
            return result;
        }
        #endregion
    }
}
