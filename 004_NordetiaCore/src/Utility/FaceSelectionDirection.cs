/*
 * Four directions for moving the face selection; Left is the default.
 */
namespace Nordetia.Core.Utility
{
    public enum FaceSelectionDirection
    {
        Left,
        Right,
        Up,
        Down
    }
}
