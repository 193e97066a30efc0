using System.Collections.Generic;
using System.Linq;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    public class ImageFaceDetectionResult
    {
        /// <summary>
        /// Gets the job handle.
        /// </summary>
        /// <value>
        /// The job handle.
        /// </value>
        public string JobHandle { get; set; }

        /// <summary>
        /// Gets the NORDETIA image.
        /// </summary>
        /// <value>
        /// The NORDETIA image.
        /// </value>
        public NordetiaImage NordetiaImage { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// Can be used by client code to store some additional object.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public object State { get; set; }

        /// <summary>
        /// Gets the job status.
        /// </summary>
        /// <value>
        /// The job status.
        /// </value>
        public JobStatus JobStatus { get; set; }

        /// <summary>
        /// Gets the faces.
        /// </summary>
        /// <value>
        /// The faces.
        /// </value>
        public FaceDetectionResult[] Faces { get; set; }

        /// <summary>
        /// Builds the result from a job reply; the image and state are passed through unchanged for
        /// the caller.
        /// </summary>
        internal static ImageFaceDetectionResult CreateFromResponse(NordetiaImage nordetiaImage, object state, JobStatusResponse response)
        {
            ImageFaceDetectionResult result = new ImageFaceDetectionResult();

            result.NordetiaImage = nordetiaImage;
            result.State = state;
            result.JobHandle = response.Handle;

            // Status strings are matched exactly and case-sensitively; any other value leaves
            // JobStatus at its enum default.
            switch (response.Status)
            {
                case "DONE":
                    result.JobStatus = JobStatus.Done;
                    break;

                case "INVALID":
                    result.JobStatus = JobStatus.Invalid;
                    break;

                case "CANCELLED":
                    result.JobStatus = JobStatus.Cancelled;
                    break;

                case "FAILED":
                    result.JobStatus = JobStatus.Failed;
                    break;
            }

            // Faces are read only for a finished job, so for every other status Faces stays null
            // rather than empty.
            if (result.JobStatus == JobStatus.Done)
            {
                List<FaceDetectionResult> results = new List<FaceDetectionResult>();
                // A finished reply is expected to carry a faces array; each entry is converted in
                // the order received.
                foreach (DetectedFace face in response.Faces)
                {
                    results.Add(FaceDetectionResult.CreateFromFace(face));
                }

                result.Faces = results.ToArray();
            }

            return result;
        }
    }
}
