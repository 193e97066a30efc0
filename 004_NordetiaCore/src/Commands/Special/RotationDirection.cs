namespace Nordetia.Core.Commands.Special
{
    /// <summary>
    /// Direction of a library-wide rotation.
    /// </summary>
    public enum RotationDirection
    {
        /// <summary>
        /// Rotate counter-clockwise 90 degrees.
        /// </summary>
        CCW90,
        /// <summary>
        /// Rotate clockwise 90 degrees.
        /// </summary>
        CW90,
        /// <summary>
        /// No rotation (a metadata writer's value until a direction is set).
        /// </summary>
        None
    }
}
