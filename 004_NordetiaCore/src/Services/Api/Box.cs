/*
 * Face rectangle given as an integer centre and size, plus a float rotation.
 */
namespace Nordetia.Core.Services.Api
{
    public class Box
    {
        public int Cx { get; set; }

        public int Cy { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public float Rotation { get; set; }

    }
}
