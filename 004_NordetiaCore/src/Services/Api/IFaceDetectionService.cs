using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Defines the face detection service. This service wraps API calls
    /// to the server which detects faces in an image. The service also
    /// maintains a detection queue of image detections to process.
    /// </summary>
    public interface IFaceDetectionService
    {
        /// <summary>
        /// Work runs in two modes. EnqueueImageForDetection queues an image and returns a
        /// PendingDetectionJob. The results arrive later through GetCompletedJobs, each carrying
        /// the state object passed at enqueue time. DetectFacesInImage waits for one image instead.
        /// Both modes throw RequiredDataMissingException when the image has neither of the file
        /// paths listed below. The overload taking an id works from the stored entity. The overload
        /// taking a NordetiaImage and ImageFile leaves updating those objects to the caller.
        /// </summary>
        int GetPendingJobCount();

        /// <summary>
        /// Enqueues an image for detection. The detection for the image will be completed
        /// at some point shortly after this call is made.
        ///
        /// Throws RequiredDataMissingException 
        /// </summary>
        /// <param name="nordetiaImage">Image file to enqueue</param>
        /// <param name="state">State to attach to resulting detection.</param>
        /// <returns>
        /// The detection is use to identify the results of the detection returned 
        /// from GetCompletedJobs.
        /// </returns>
        Task<PendingDetectionJob> EnqueueImageForDetection(NordetiaImage nordetiaImage, object state);

        /// <summary>
        /// Returns a list of completed detection jobs.
        /// </summary>
        /// <returns>Each job contains the image file and matching state object passed previously in a call to EnqueueImageForDetection.</returns>
        Task<ImageFaceDetectionResult[]> GetCompletedJobs();

        /// <summary>
        /// Performs detection for a particular image file synchronously.
        /// This call will block until a detection completes on the file. 
        /// The image file entry must have one of these available (prioritized in this order):
        /// 1.) CurrentView file path
        /// 2.) OriginalFile file path (so that metadata cannot mask detection data
        /// The call also update the NordetiaImage to reflect articles in the active library folder
        /// if needed since it will rewrite the Path. It will not update the library indexer, 
        /// so if the image is being indexed as NewImage, it could be processed twice.
        ///
        /// Throws RequiredDataMissingException
        /// </summary>
        /// <param name="nordetiaImageId">Identifier of the NordetiaImage entity to detect.</param>
        /// <returns>The image face detection result which contains the metadata, db, and api frame areas</returns>
        Task<ImageFaceDetectionResult> DetectFacesInImage(long nordetiaImageId);

        /// <summary>
        /// Performs detection for a particular image file synchronously.
        /// This call will block until a detection completes on the file. 
        /// The caller is responsible for updating the provided <paramref name="nordetiaImage"/> and <paramref name="imageFile"/>.
        /// If the path changes on resize.
        /// The image file entry must have one of these available (prioritized in this order):
        /// 1.) CurrentView file path
        /// 2.) OriginalFile file path (so that metadata cannot mask detection data
        /// The call update the NordetiaImage to reflect articles in this library folder
        /// if needed since it will rewrite the Path. It will not update the library indexer, so
        /// if the image is being indexed as NewImage, it could be processed twice.
        ///
        /// Throws RequiredDataMissingException
        /// </summary>
        /// <param name="nordetiaImage">The NordetiaImage to analyze for faces.</param>
        /// <param name="imageFile">Image file entity to process.</param>
        /// <returns>The image result contains the metadata, db, and api frame areas. The results may
        /// contain no faces if none were detected.</returns>
        Task<ImageFaceDetectionResult> DetectFacesInImage(NordetiaImage nordetiaImage, ImageFile imageFile);
    }
}
