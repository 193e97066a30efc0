using System;
using System.Drawing;
using Nordetia.Core.Services.Api;
using Nordetia.Repository.Models;

namespace FaceExtensions
{
    /// <summary>
    /// Face detection API provides us with results that tell us where
    /// each face is on the picture and the common property dimensions.
    ///
    /// However, for our use, the said result do not make sense sometimes:
    /// there have been instances where cx or cy is less than width or height
    /// respectively.
    ///
    /// This class provides the necessary extensions that will
    /// convert cx, cy, width, and height of the face data provider to common
    /// X, Y, Width, and Height that NORDETIA uses all throughout the system
    /// </summary>
    internal static class FaceMapping
    {
        /// <summary>
        /// Cx and Cy are stored as X and Y unchanged, so stored faces keep the service's box
        /// coordinates rather than a top-left corner.
        /// </summary>
        public static Face ToRepositoryFace(this FaceDetectionResult faceDetectionResult)
        {
            var face = new Face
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
            return face;
        }
        
        public static Rectangle GetFaceBounds(this FaceDetectionResult result)
        {
            // Centre to top-left corner: Cx 100 and Width 40 give X 80. Integer halving drops the
            // odd pixel, so Width 41 also gives 80.
            var faceRect = new Rectangle(
                result.Box.Cx - result.Box.Width / 2,
                result.Box.Cy - result.Box.Height / 2,
                result.Box.Width,
                result.Box.Height);
            
            return faceRect; // common rectangle
        }
    }
}
