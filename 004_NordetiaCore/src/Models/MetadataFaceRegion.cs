/*
 * Holds one named face region from image metadata; X and Y mark its center, Width and Height its
 * size.
 */
namespace Nordetia.Core.Models
{
    public class MetadataFaceRegion
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string PersonName { get; set; }
    }
}
