using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;

namespace Nordetia.Core.Imaging
{
    /// <summary>
    /// Exif orientation enum values.
    /// </summary>
    [SupportedOSPlatform("windows7.0")]
    public sealed class ExifOrientation
    {
        /// <summary>
        /// Each instance holds the EXIF ordinal, the RotateFlipType that displays the image
        /// upright, and the rotation angle in degrees.
        /// </summary>
        public static readonly ExifOrientation TopLeft = new ExifOrientation("TopLeft", 1, RotateFlipType.RotateNoneFlipNone, 0, false);
        public static readonly ExifOrientation TopRight = new ExifOrientation("TopRight", 2, RotateFlipType.RotateNoneFlipX, 0, false); // mirrored 
        public static readonly ExifOrientation BottomRight = new ExifOrientation("BottomRight", 3, RotateFlipType.Rotate180FlipNone, 180, false);
        public static readonly ExifOrientation BottomLeft = new ExifOrientation("BottomLeft", 4, RotateFlipType.Rotate180FlipX, 180, false); // mirrored 
        public static readonly ExifOrientation LeftTop = new ExifOrientation("LeftTop", 5, RotateFlipType.Rotate90FlipX, 90, true);
        public static readonly ExifOrientation RightTop = new ExifOrientation("RightTop", 6, RotateFlipType.Rotate90FlipNone, 90, true);
        public static readonly ExifOrientation RightBottom = new ExifOrientation("RightBottom", 7, RotateFlipType.Rotate270FlipX, 270, true); // mirrored 
        /// <summary>
        /// Ordinals 5 to 8 are the instances whose ImageDimensionsAreInverted flag is set to true.
        /// </summary>
        public static readonly ExifOrientation LeftBottom = new ExifOrientation("LeftBottom", 8, RotateFlipType.Rotate270FlipNone, 270, imageDimensionsAreInverted: true);

        public static readonly ExifOrientation Default = TopLeft;

        /// <summary>
        /// Keep this list in step with the static fields above; byOrdinal is built from it.
        /// </summary>
        private static readonly List<ExifOrientation> all = new List<ExifOrientation>
        {
            TopLeft, TopRight, BottomRight, BottomLeft, LeftTop, RightTop, RightBottom, LeftBottom
        };

        public static readonly ReadOnlyCollection<ExifOrientation> All = all.AsReadOnly();
        /// <summary>
        /// ToDictionary throws if two entries share an ordinal, so ordinals must stay unique.
        /// </summary>
        private static readonly Dictionary<int, ExifOrientation> byOrdinal = All.ToDictionary(o => o.Ordinal);

        /// <summary>
        /// The constructor is private, so the eight static instances are the only ones that can
        /// exist.
        /// </summary>
        private ExifOrientation(
          string name,
          int ordinal,
          RotateFlipType rotateFlipType,
          int rotationDegrees,
          bool imageDimensionsAreInverted)
        {
            Name = name;
            Ordinal = ordinal;
            RotateFlipType = rotateFlipType;
            RotationDegrees = rotationDegrees;
            ImageDimensionsAreInverted = imageDimensionsAreInverted;
        }

        /// <summary>
        /// The human readable name of the exif orientation.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Expected ordinal value as defined by the ExifTool.
        /// </summary>
        public int Ordinal { get; }

        /// <summary>
        /// The type of transformation to be applied to the bitmap read from the image file in order to rotate it. The types
        /// correspond to the ones as defined by the ExifTool.
        /// </summary>
        public RotateFlipType RotateFlipType { get; }

        /// <summary>
        /// Image rotation value, That reads the angle.
        /// </summary>
        public int RotationDegrees { get; }

        public bool ImageDimensionsAreInverted { get; }


        /// <summary>
        /// Defaults to <see cref="TopLeft"/>.
        /// </summary>
        public static ExifOrientation GetByOrdinal( int ordinal )
        {
            // An unknown ordinal, including 0, falls back to TopLeft instead of throwing an error.
            return byOrdinal.ContainsKey(ordinal) ? byOrdinal[ordinal] : Default;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Equality and hashing use only Ordinal, so two instances with the same ordinal act as the
        /// same key in dictionaries.
        /// </summary>
        public override int GetHashCode()
        {
            return Ordinal;
        }

        public override bool Equals( object obj )
        {
            return ( obj as ExifOrientation )?.Ordinal == Ordinal;
        }

        /// <summary>
        /// Passing a null orientation here throws a NullReferenceException.
        /// </summary>
        public static implicit operator int( ExifOrientation orientation )
        {
            return orientation.Ordinal;
        }

        /// <summary>
        /// This conversion never fails; an unknown integer becomes Default.
        /// </summary>
        public static implicit operator ExifOrientation( int orientationOrdinal )
        {
            return GetByOrdinal( orientationOrdinal );
        }
    }
}
