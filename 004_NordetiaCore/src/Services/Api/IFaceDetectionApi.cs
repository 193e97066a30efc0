using System.Threading.Tasks;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Initialize supplies the service URL and API key used by later calls. Work is job based:
    /// EnqueueImage returns a handle, GetJobStatus reads a job's state without waiting, and the
    /// Wait methods complete when the jobs do. The array overloads take several handles in one call
    /// and return an array of statuses.
    /// </summary>
    public interface IFaceDetectionApi
    {
        /// <summary>
        /// Initialize the API, but loading the API key and setting the service URL.
        /// </summary>
        /// <param name="apiUrl">URL of the API to use for metadata (e.g. localhost:30159)</param>
        /// <param name="userId">Id for API key (e.g. -1)</param>
        /// <param name="localApi">Whether this api instance is operating on local or remote user data</param>
        void Initialize(string apiUrl, string userId, bool localApi);

        /// <summary>
        /// Asynchronously uploads an image file to the face detection api.  Returns a job handle. 
        /// The job is processed in the background and can be checked on using GetJobStatus with the job handle.
        /// </summary>
        /// <param name="filePath">Full path to image file to process, must be accessible to the api API invocation process.</param>
        /// <param name="exifOrientation">Image exif orientation to specify to face detection apis which must unorient the image for accurate facial recognition. (-1 uses embedded data)</param>
        Task<string> EnqueueImage(string filePath, int? exifOrientation = null);

        /// <summary>
        /// Retrieve status for the given job handle
        /// </summary>
        /// <param name="jobHandle">The handle returns by EnqueueImage</param>
        Task<JobStatusResponse> GetJobStatus(string jobHandle);

        /// <summary>
        /// Retrieve status for the given job handle
        /// </summary>
        /// <param name="jobHandles">The handles returned by EnqueueImage</param>
        Task<JobStatusResponse[]> GetJobStatus(string[] jobHandles);

        /// <summary>
        /// Synchronous (blocking) wait for a particular face detection job to complete
        /// </summary>
        /// <param name="jobHandles">The handle(s) returns by EnqueueImage</param>
        Task<JobStatusResponse> WaitForJobToFinish(string jobHandles);

        /// <summary>
        /// Synchronous (blocking) wait for one or more face detection job(s) to complete
        /// </summary>
        /// <param name="jobHandles">The handle(s) returns by EnqueueImage</param>
        Task<JobStatusResponse[]> WaitForJobsToFinish(string[] jobHandles);
    }
}
