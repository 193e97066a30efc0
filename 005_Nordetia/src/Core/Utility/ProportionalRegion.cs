namespace Nordetia.Core.Utility
{
    /// <summary>
    /// Face region in coordinates relative to the image size, not pixels, so it stays valid at any
    /// scale. For example, Cx=0.5 and Width=0.2 on a 1000px-wide image means the face is centred at
    /// 500px and is 200px wide.
    /// </summary>
    public struct ProportionalRegion
    {
        /// <summary>
        /// Normalized center of the detected face in the X coordinate
        /// </summary>
        public double Cx;

        /// <summary>
        /// Normalized center of the detected face in the Y coordinate
        /// </summary>
        public double Cy;

        /// <summary>
        /// Normalized width of the detected face
        /// </summary>
        public double Width;

        /// <summary>
        /// Normalized height of the detected face
        /// </summary>
        public double Height;
    }
}
