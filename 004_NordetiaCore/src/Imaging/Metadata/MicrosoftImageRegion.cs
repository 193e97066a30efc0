using System;

namespace Nordetia.Core.Imaging.Metadata
{
    /// <summary>
    /// One region of the Microsoft Photo region info (MP:RegionInfo): a person's display name and
    /// a rectangle whose Left, Top, Width and Height are fractions of the image size.
    /// </summary>
    public class MicrosoftImageRegion : ICloneable
    {
        public string PersonDisplayName { get; set; }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>
        /// False for an empty rectangle, as some other programs write.
        /// </summary>
        public bool HasValidDimensions => Width > 0 && Height > 0;

        public object Clone()
        {
            return MemberwiseClone();
        }

        public override bool Equals(object unknownObject)
        {
            return unknownObject is MicrosoftImageRegion region
                && region.PersonDisplayName == PersonDisplayName
                && region.Left == Left
                && region.Top == Top
                && region.Width == Width
                && region.Height == Height;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(PersonDisplayName, Left, Top, Width, Height);
        }
    }
}
