/*
 * Converts face detection results into stored Face records and into drawing rectangles.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using Nordetia.Core.Services.Api;
using Nordetia.Repository.Models;

static class FaceExtensions
{
    public static Face ToFace(this FaceDetectionResult result)
    {
        // X and Y hold the box centre, not its top-left corner.
        return new Face
        {
            ExternalId = result.FaceId,
            Source = FaceSource.ARFaceRecLib,
            X = result.Box.Cx,
            Y = result.Box.Cy,
            Width = result.Box.Width,
            Height = result.Box.Height,
            CreatedOn = DateTime.Now
        };
    }

    public static Rectangle ToRectangle(this FaceDetectionResult result)
    {
        // Shifts the centre to the top-left corner using integer division, so Cx 100 and Width 41
        // give X 80.
        return new Rectangle(result.Box.Cx - (result.Box.Width / 2), result.Box.Cy - (result.Box.Height / 2), result.Box.Width, result.Box.Height);
    }
}
