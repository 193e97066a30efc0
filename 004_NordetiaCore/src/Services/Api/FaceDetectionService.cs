/*
 * Submits images to a face detection API and collects the results once the API finishes them.
 * EnqueueImageForDetection stamps the image's first file as scanned, submits that file's resolved
 * path with the EXIF orientation, and records the returned handle as a pending job.
 * GetCompletedJobs asks the API for the status of recorded handles, removes each finished job from
 * the shared list, and builds a result with narrow faces filtered out. DetectFacesInImage runs
 * both steps for one image and polls until its own job finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Models;
using Zejji.Entity;


namespace Nordetia.Core.Services.Api
{
    public class FaceDetectionService : DataAwareServiceBase, IFaceDetectionService
    {
        private readonly IFaceDetectionApi faceDetectionApi;
        private readonly INordetiaImageService nordetiaImageService;
        private readonly IImageFileService imageFileService;
        private readonly IImageFileUtilities imageFileUtilities;
        private readonly ISettingsService settingsService;

        /// <summary>
        /// Guards pendingJobs against concurrent async callers; no await runs while it is held.
        /// </summary>
        private object locker = new object();
        private List<PendingDetectionJob> pendingJobs = new List<PendingDetectionJob>();

        public static string[] COMMONLY_SUPPORTED_FILE_EXTENSIONS = new[] { ".jpg", ".jpeg", ".png", ".tiff", ".tif" };


        public FaceDetectionService(IDbContextScopeFactory dbContextScopeFactory,
                                    IFaceDetectionApi faceDetectionApi,
                                    INordetiaImageService nordetiaImageService,
                                    IImageFileUtilities imageFileUtilities,
                                    IImageFileService imageFileService,
                                    ISettingsService settingsService) : base(dbContextScopeFactory, "FaceDetectionService")
        {
            this.faceDetectionApi = faceDetectionApi;
            this.nordetiaImageService = nordetiaImageService;
            this.imageFileUtilities = imageFileUtilities;
            this.imageFileService = imageFileService;
            this.settingsService = settingsService;
        }

        /// <summary>
        /// Returns null without calling the API when the image has no files. State is carried
        /// unchanged onto the eventual result.
        /// </summary>
        public async Task<PendingDetectionJob> EnqueueImageForDetection(NordetiaImage nordetiaImage, object state)
        {
            if (!nordetiaImage.ImageFiles.Any())
                return null;

            var imageFile = nordetiaImage.ImageFiles.First();
            imageFile.LastScannedDate = DateTime.Now;
            // The scan date is saved before the image is submitted, so it is stored even if the
            // enqueue call then fails.
            await imageFileService.UpdateAsync(imageFile, true);
            var filePath = imageFileUtilities.ResolveNativelySupportedFile(nordetiaImage.ImageFiles.First().GetAbsoluteFilePath());
            var handle = await faceDetectionApi.EnqueueImage(
                    filePath,
                    nordetiaImage.ExifOrientation);


            var pendingJob = new PendingDetectionJob
            {
                NordetiaImage = nordetiaImage,
                JobHandle = handle,
                State = state
            };
            // The job is recorded only after the API has returned a handle, so a concurrent status
            // query never sees a job without one.
            lock (locker)
            {
                pendingJobs.Add(pendingJob);
                Logger.Debug("Enqueued job for NordetiaImage {0}. There are {1} pending jobs in queue", nordetiaImage.Id, pendingJobs.Count);
            }

            return pendingJob;

        }

        public async Task<ImageFaceDetectionResult[]> GetCompletedJobs()
        {
            return await GetCompletedJobs(null);
        }

        /// <summary>
        /// A null onlyHandle collects every pending job; otherwise only the job with that handle is
        /// considered.
        /// </summary>
        private async Task<ImageFaceDetectionResult[]> GetCompletedJobs(string onlyHandle)
        {
            var detectionResults = new List<ImageFaceDetectionResult>();
            string[] jobHandles;
            // Handles are copied under the lock so the API call runs without holding it.
            lock (locker)
                jobHandles = pendingJobs.Where(p => onlyHandle == null || p.JobHandle == onlyHandle).Select(p => p.JobHandle).ToArray();

            var jobStatusResponses = await faceDetectionApi.GetJobStatus(jobHandles.ToArray());
            if (jobStatusResponses.Any())
            {
                lock (locker)
                {
                    foreach (var jobStatusResponse in jobStatusResponses)
                    {
                        // Pending jobs stay in the list for a later call. The handle check also
                        // drops any status returned for a different handle.
                        if (jobStatusResponse.Status != "pending" && (onlyHandle == null || jobStatusResponse.Handle == onlyHandle))
                        {
                            // A handle that another caller already removed is skipped, so each
                            // finished job yields at most one result.
                            var pendingJob = pendingJobs.FirstOrDefault(p => p.JobHandle == jobStatusResponse.Handle);
                            if (pendingJob != null)
                                pendingJobs.Remove(pendingJob);
                            if (pendingJob == null)
                                continue;

                            var imageFaceDetectionResult = ImageFaceDetectionResult.FromJobStatusResponse(pendingJob.NordetiaImage, pendingJob.State, jobStatusResponse);
                            if (imageFaceDetectionResult.Faces != null)
                                imageFaceDetectionResult.Faces = imageFaceDetectionResult.Faces.Where(f => f.Box.Width >= settingsService.GetSettings().MinFaceWidthSetting)?.ToArray(); 
                            
                            if (Logger.IsDebugEnabled)
                            {
                                // Only Done jobs log a face count.
                                if (imageFaceDetectionResult.JobStatus == JobStatus.Done)
                                    Logger.Debug("Job {0} detected {1} faces", jobStatusResponse.Handle, imageFaceDetectionResult.Faces.Count());

                            }

                            detectionResults.Add(imageFaceDetectionResult);

                        }
                    }
                }
            }

            return detectionResults.ToArray();

        }

        public async Task<ImageFaceDetectionResult> DetectFacesInImage(long nordetiaImageId)
        {
            // The scope spans loading the image and the whole detection, including polling.
            using (DbContextScopeFactory.Create())
            {
                // Only the first file is handed on for detection.
                var nordetiaImage = await nordetiaImageService.GetNordetiaImageFiles(nordetiaImageId);

                if (!nordetiaImage.ImageFiles.Any())
                    return null;

                var imageFile = nordetiaImage.ImageFiles.First();
                return await DetectFacesInImage(nordetiaImage, imageFile);

            }
        }

        public async Task<ImageFaceDetectionResult> DetectFacesInImage(NordetiaImage nordetiaImage, ImageFile imageFile)
        {
            // The image file is passed as the job state, so it is attached to the returned result.
            var pendingJob = await EnqueueImageForDetection(nordetiaImage, imageFile);
            if (pendingJob == null)
                return null;
            // Asking for this handle alone means other callers' finished jobs stay queued for
            // them.
            var jobResults = await GetCompletedJobs(pendingJob.JobHandle);
            // Polls every 200 ms until this image's job is returned. There is no timeout.
            while (!jobResults.Any())
            {
                await Task.Delay(200);
                jobResults = await GetCompletedJobs(pendingJob.JobHandle);
            }

            // Reached only once a result exists; the handle filter guarantees it belongs to this
            // job.
            return jobResults[0];
        }

        public int GetPendingJobCount()
        {
            // Counts jobs still awaiting collection, including finished ones nobody has fetched
            // yet.
            lock (locker)
                return pendingJobs.Count;
        }
    }
}
