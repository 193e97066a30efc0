/*
 * Moves a selection through faces laid out in rows, wrapping at the edges. Horizontal moves step
 * through indices in a loop. Vertical moves jump by one row and, past either end, land in the same
 * column of the opposite row or on the last face.
 */
namespace Nordetia.Core.Utility
{
public class FaceSelection
{
    public static int HorizontalFaceSelection(FaceSelectionDirection direction, int totalFaces, int actualFaceIndex)
    {
        int returnValue;

        if (direction == FaceSelectionDirection.Right)
        {
            if (actualFaceIndex < (totalFaces - 1))
            {
                returnValue = actualFaceIndex + 1;
            }
            else
            {
                // Moving right from the last face wraps to the first; moving left from the first
                // wraps to the last.
                returnValue = 0;
            }
        }
        else
        {
            if (actualFaceIndex > 0)
            {
                returnValue = actualFaceIndex - 1;
            }
            else
            {
                returnValue = totalFaces - 1;
            }
        }

        return returnValue;
    }

    public static int VerticalFaceSelection(FaceSelectionDirection direction, int totalFaces, int facesByRow, int rowsByCluster, int actualFaceIndex)
    {
        int returnValue;

        if (direction == FaceSelectionDirection.Down)
        {
            var newIndex = actualFaceIndex + facesByRow;
            if (newIndex < totalFaces)
            {
                returnValue = newIndex;
            }
            else
            {
                // With 10 faces, 4 per row and 3 rows, index 8 gives 12, which is out of range; 8
                // is in the last row, so 12 - 10 - 2 missing = 0, the same column at the top.
                if (IsLastRow(facesByRow, rowsByCluster, actualFaceIndex))
                {
                    returnValue = newIndex - totalFaces - MissingFacesCount(totalFaces, facesByRow, rowsByCluster);
                }
                else
                {
                    // Index 6 gives 10 but is not in the last row, so its column has no face below
                    // and the selection goes to the last face, 9.
                    returnValue = totalFaces - 1;
                }
            }
        }
        else
        {
            var newIndex = actualFaceIndex - facesByRow;
            if (newIndex >= 0)
            {
                returnValue = newIndex;
            }
            else
            {
                if (IsFirstRow(facesByRow, actualFaceIndex))
                {
                    // With 10 faces, 4 per row and 3 rows, up from 1 gives -3 + 10 + 2 = 9; up
                    // from 3 gives 11, which is clamped to 9.
                    returnValue = newIndex + totalFaces + MissingFacesCount(totalFaces, facesByRow, rowsByCluster);
                    if (returnValue >= totalFaces)
                    {
                        returnValue = totalFaces - 1;
                    }
                }
                else
                {
                    returnValue = totalFaces + newIndex;
                }
            }
        }
        return returnValue;
    }

    private static bool IsLastRow(int facesByRow, int rowsByCluster, int facesIndex)
    {
        var firstFaceInLastRow = (rowsByCluster - 1) * facesByRow;
        if (facesIndex >= firstFaceInLastRow)
        {
            return true;
        }

        return false;
    }

    private static bool IsFirstRow(int facesByRow, int facesIndex)
    {
        if (facesIndex < facesByRow)
        {
            return true;
        }

        return false;
    }

    private static int MissingFacesCount(int totalFaces, int facesByRow, int rowsByCluster)
    {
        // Counts the empty slots at the end of the last row, for example 3 × 4 - 10 = 2.
        var expectedFaces = rowsByCluster * facesByRow;
        return expectedFaces - totalFaces;
    }
}
}
