namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Face position given by its centre point rather than a corner, plus size and rotation.
    /// </summary>
    public class Box
    {
        /// <summary>
        /// Gets the gets the center x.
        /// </summary>
        /// <value>
        /// The gets the center x.
        /// </value>
        public int Cx { get; set; }

        /// <summary>
        /// Gets the gets the center y.
        /// </summary>
        /// <value>
        /// The gets the center y.
        /// </value>
        public int Cy { get; set; }

        /// <summary>
        /// Gets the width.
        /// </summary>
        /// <value>
        /// The width.
        /// </value>
        public int Width { get; set; }

        /// <summary>
        /// Gets the height.
        /// </summary>
        /// <value>
        /// The height.
        /// </value>
        public int Height { get; set; }

        /// <summary>
        /// Gets the rotation.
        /// </summary>
        /// <value>
        /// The rotation.
        /// </value>
        public float Rotation { get; set; }
    }
}
