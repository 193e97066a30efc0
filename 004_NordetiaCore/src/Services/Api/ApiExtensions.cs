/*
 * Turns a face detection result into a stored face entity and into a drawing rectangle. Both read
 * the detection box as a center point plus a size: the entity keeps the center as X and Y, while
 * the rectangle moves it to the top-left corner.
 */
using System.Drawing;
using Nordetia.Core.Models;
using Nordetia.Repository.Models;
using Face = Nordetia.Repository.Models.Face;

namespace Nordetia.Core.Services.Api;

internal static class ApiExtensions
{
    /// <summary>
    /// X and Y receive the box center, not its corner, and CreatedOn is local time.
    /// </summary>
    public static Face CreateFaceEntity(this FaceDetectionResult faceDetectionResult) =>
        new()
        {
            ExternalId = faceDetectionResult.FaceId,
            Source = FaceSource.ARFaceRecLib,
            X = faceDetectionResult.Box.Cx,
            Y = faceDetectionResult.Box.Cy,
            Width = faceDetectionResult.Box.Width,
            Height = faceDetectionResult.Box.Height,
            CreatedOn = DateTime.Now,
            Quality = faceDetectionResult.Quality
        };

    public static Rectangle ToRectangle(this FaceDetectionResult faceDetectionResult)
    {
        // Converts the center to the top-left corner by subtracting half the size; for example, Cx
        // 100 and Width 40 give a left edge of 80.
        return new Rectangle(
            faceDetectionResult.Box.Cx - (faceDetectionResult.Box.Width / 2),
            faceDetectionResult.Box.Cy - (faceDetectionResult.Box.Height / 2),
            faceDetectionResult.Box.Width,
            faceDetectionResult.Box.Height);
    }
}
