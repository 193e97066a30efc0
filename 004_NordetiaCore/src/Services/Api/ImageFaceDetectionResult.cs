using Newtonsoft.Json;
using Nordetia.Repository.Models;
using System.Collections.Generic;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Outcome of one detection job, handing back the image and state the caller attached.
    /// </summary>
    public class ImageFaceDetectionResult
    {
        //
        // Summary:
        //     The detection job handle for this image
        public string JobHandle { get; set; }

        //
        // Summary:
        //     The NORDETIA image object associated with this request
        public NordetiaImage NordetiaImage { get; set; }

        //
        // Summary:
        //     A user state object that is carried through with this request
        public object State { get; set; }

        //
        // Summary:
        //     JobStatus
        public JobStatus JobStatus { get; set; }

        //
        // Summary:
        //     Set of detected faces, only valid if JobStatus == JobStatus.Done
        public FaceDetectionResult[] Faces { get; set; }

        internal static ImageFaceDetectionResult FromJobStatusResponse( NordetiaImage nordetiaImage, object state, JobStatusResponse jobStatusResponse )
        {
            var result = new ImageFaceDetectionResult();

            result.NordetiaImage = nordetiaImage;
            result.State = state;
            result.JobHandle = jobStatusResponse.Handle;

            // Status strings match exactly and case-sensitively; any other value leaves JobStatus
            // at its enum default.
            switch( jobStatusResponse.Status )
            {
                case "done": result.JobStatus = JobStatus.Done; break;
                case "invalid": result.JobStatus = JobStatus.Invalid; break;
                case "cancelled": result.JobStatus = JobStatus.Cancelled; break;
                case "failed": result.JobStatus = JobStatus.Failed; break;
            }

            // Faces stays null for every status except Done.
            if( result.JobStatus == JobStatus.Done )
            {
                var detectedFaces = new List<FaceDetectionResult>();
                // A done job needs a faces array in the response; an empty array gives an empty
                // Faces result.
                foreach( var detectedFace in jobStatusResponse.Faces )
                {
                    detectedFaces.Add( FaceDetectionResult.FromDetectedFace( detectedFace ) );
                }

                result.Faces = detectedFaces.ToArray();
            }

            return result;
        }
    }
}
