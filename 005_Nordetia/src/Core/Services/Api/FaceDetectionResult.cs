using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    public class FaceDetectionResult
    {
        /// <summary>
        /// Gets the face identifier.
        /// </summary>
        /// <value>
        /// The face identifier.
        /// </value>
        public string FaceId { get; set; }

        /// <summary>
        /// Gets the box.
        /// </summary>
        /// <value>
        /// The box.
        /// </value>
        public Box Box { get; set; }

        /// <summary>
        /// Gets the quality.
        /// </summary>
        /// <value>
        /// The quality.
        /// </value>
        public float Quality { get; set; }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            string result = string.Format(
                "FaceId: {0}, Cx:{1}, Cy:{2}, W:{3}, H:{4}, R:{5}",
                FaceId,
                Box.Cx,
                Box.Cy,
                Box.Width,
                Box.Height,
                Box.Rotation);
            return result;
        }

        /// <summary>
        /// A face qualifies only with a non-empty id and a quality at or above the threshold, so a
        /// quality equal to the threshold passes.
        /// </summary>
        public bool IsSuitableForRecognition(float minSubmitQuality)
        {
            bool result = !string.IsNullOrEmpty(FaceId) && Quality >= minSubmitQuality;
            return result;
        }

        /// <summary>
        /// The box array must hold at least five values: centre x, centre y, width, height,
        /// rotation.
        /// </summary>
        internal static FaceDetectionResult CreateFromFace(DetectedFace face)
        {
            FaceDetectionResult result = new FaceDetectionResult();

            result.FaceId = face.Id;
            result.Quality = face.Quality;
            // The first four values are truncated toward zero when cast to int, so 12.9 becomes 12
            // and -3.7 becomes -3; rotation keeps its fraction.
            result.Box = new Box
            {
                Cx = (int)face.BoxArray[0],
                Cy = (int)face.BoxArray[1],
                Width = (int)face.BoxArray[2],
                Height = (int)face.BoxArray[3],
                Rotation = face.BoxArray[4]
            };

            return result;
        }
    }
}
