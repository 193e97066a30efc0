/*
 * Turns a raw detected face into a typed result with a Box, and decides whether a face may be
 * passed on for recognition.
 */
namespace Nordetia.Core.Services.Api
{
    public class FaceDetectionResult
    {
        public string FaceId { get; set; }

        public Box Box { get; set; }

        public float Quality { get; set; }

        public override string ToString()
        {
            // Expects Box to be set; a result with a null Box throws when formatted.
            return $"FaceId: {FaceId}; Box( Cx: {Box.Cx}, Cy: {Box.Cy}, Width: {Box.Width}, Height: {Box.Height}, Rot: {Box.Rotation} )";
        }

        public bool IsSuitableForRecognition( float minSubmitQuality )
        {
            // A face qualifies only with a non-empty id and a quality at or above the minimum. For
            // example, quality 0.6 passes a 0.5 minimum, but an empty id always fails.
            return !string.IsNullOrEmpty( FaceId ) && Quality >= minSubmitQuality;
        }

        internal static FaceDetectionResult FromDetectedFace(DetectedFace detectedFace)
        {
            var result = new FaceDetectionResult();

            result.FaceId = detectedFace.Id;
            result.Quality = detectedFace.Quality;
            // The box array is read as centre x, centre y, width, height, rotation, so it needs at
            // least five entries. The first four are cast to int, which truncates toward zero
            // (12.9 becomes 12).
            result.Box = new Box()
            {
                Cx = (int)detectedFace.BoxArray[ 0 ],
                Cy = (int)detectedFace.BoxArray[ 1 ],
                Width = (int)detectedFace.BoxArray[ 2 ],
                Height = (int)detectedFace.BoxArray[ 3 ],
                Rotation = detectedFace.BoxArray[ 4 ]
            };

            return result;
        }

    }
}
