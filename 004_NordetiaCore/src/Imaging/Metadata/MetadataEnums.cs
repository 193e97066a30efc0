namespace Nordetia.Core.Imaging.Metadata
{
    /// <summary>
    /// Enumerations shared by the metadata readers and writers.
    /// </summary>
    public static class MetadataEnums
    {
        /// <summary>
        /// The EXIF orientation tag. Each value is the number EXIF stores (1 to 8), so a cast to or
        /// from int reads or writes the tag; Unknown (0) means the tag is absent. The names follow
        /// RotateImageCommand's quarter-turn cycles, so 3, 4, 6 and 8 are named otherwise than in ExifOrientation.
        /// </summary>
        public enum Orientations
        {
            Unknown = 0,
            TopLeft = 1,
            TopRight = 2,
            BottomRight = 4,
            BottomLeft = 3,
            LeftTop = 5,
            RightTop = 8,
            RightBottom = 7,
            LeftBottom = 6
        }
    }
}
