/*
 * Four directions, left, right, up and down, for face selection.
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
