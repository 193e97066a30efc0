/*
 * Tracks face-detection jobs sent to an external detection API and turns finished ones into
 * results. EnqueueImageForDetection stamps the image file's scan date, submits the file and
 * records a PendingDetectionJob in the shared _pendingJobs list. GetCompletedJobs polls the API
 * for recorded handles, moves each non-pending job out of that list into a result and drops faces
 * narrower than the configured minimum. DetectFacesInImage chains both into a wait for one image.
 * Every read or change of _pendingJobs happens under _locker, while the API calls run outside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    public class FaceDetectionService : DataAwareServiceBase, IFaceDetectionService
    {
        public static string[] COMMONLY_SUPPORTED_FILE_EXTENSIONS = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        private readonly IFaceDetectionApi _faceDetectionApi;
        private readonly INordetiaImageService _nordetiaImageService;
        private readonly IImageFileService _imageFileService;
        private readonly IImageFileUtilities _imageFileUtilities;
        private readonly ISettingsService _settingsService;
        
        /// <summary>
        /// Guards _pendingJobs, which enqueue, poll and count calls all read or change.
        /// </summary>
        private readonly object _locker = new object();
        private List<PendingDetectionJob> _pendingJobs;

        public async Task<PendingDetectionJob> EnqueueImageForDetection(
            NordetiaImage nordetiaImage,
            object state)
        {
            // Only the first image file is used; an image with no files returns null before
            // anything is saved or submitted.
            ImageFile imageFile = nordetiaImage.ImageFiles.Any() ? nordetiaImage.ImageFiles.First() : null;
            if (imageFile == null)
                return null;

            // update image file last scanned date when file is enqueued for detection
            imageFile.LastScannedDate = DateTime.Now;
            // The scan date is saved before submission, so it stays set even if the API call below
            // throws.
            await _imageFileService.UpdateAsync(imageFile, true);

            string absoluteImagePath = _imageFileUtilities.ResolveNativelySupportedFile(imageFile.GetAbsoluteFilePath());
            // The returned handle is the key that later status polls match against.
            string handle = await _faceDetectionApi.EnqueueImage(absoluteImagePath, nordetiaImage.ExifOrientation);

            // State is carried unchanged into the result built by CreateFromResponse.
            var pendingJob = new PendingDetectionJob { NordetiaImage = nordetiaImage, JobHandle = handle, State = state };
            lock (_locker)
            {
                _pendingJobs.Add(pendingJob);
                Logger.Debug(
                    "Image ({0}) has been enqueued. Pending jobs: {1}", nordetiaImage.Id, _pendingJobs.Count);
            }

            return pendingJob;
        }

        public async Task<ImageFaceDetectionResult[]> GetCompletedJobs()
        {
            // A null handle disables the filter, so every pending job is polled.
            return await GetCompletedJobs(null);
        }

        private async Task<ImageFaceDetectionResult[]> GetCompletedJobs(string onlyHandle)
        {
            List<ImageFaceDetectionResult> results = new List<ImageFaceDetectionResult>();

            string[] requestHandles;
            lock (_locker)
            {
                // The handles are copied under the lock so the list is not held during the API
                // call; jobs enqueued after this copy are picked up by a later poll.
                requestHandles = _pendingJobs.Where(x => onlyHandle == null || x.JobHandle == onlyHandle).Select(x => x.JobHandle).ToArray();
            }

            JobStatusResponse[] jobs = await _faceDetectionApi.GetJobStatus(requestHandles.ToArray());
            if (jobs.Any())
            {
                lock (_locker)
                {
                    foreach (var r in jobs)
                    {
                        // Any status other than "PENDING", done or not, removes the job from the
                        // list and produces a result.
                        if (r.Status != "PENDING") // Filter out the jobs that are still pending
                        {
                            // A handle that is not in the pending list gives null here; it was
                            // already taken by another poll, so it is skipped.
                            var pendingJob = _pendingJobs.FirstOrDefault(x => x.JobHandle == r.Handle);
                            if (pendingJob == null)
                                continue;
                            
                            // remove from "pending list"
                            _pendingJobs.Remove(pendingJob);
    
                            // convert to result
                            var result = ImageFaceDetectionResult.CreateFromResponse(
                                pendingJob.NordetiaImage, pendingJob.State, r);
                            
                            // filter out faces that are lower than min face width setting
                            if (result.Faces != null)
                            {
                                // With MinFaceWidthSetting 40, a face 39 wide is dropped and one
                                // 40 wide is kept; the settings are read again for each face.
                                result.Faces =
                                    result.Faces
                                        .Where(v => v.Box.Width >= _settingsService.GetSettings().MinFaceWidthSetting)
                                        .ToArray();
                            }

                            if (Logger.IsDebugEnabled)
                            {
                                if (result.JobStatus == JobStatus.Done)
                                {
                                    Logger.Debug("Facial recognition job {0} is done. {1} face(s) in image.", r.Handle, result.Faces.Count());
                                }
                            }

                            results.Add(result);
                        }   
                    }
                }
            }

            return results.ToArray();
        }

        public async Task<ImageFaceDetectionResult> DetectFacesInImage(long nordetiaImageId)
        {
            // The scope stays open through the whole polling wait, until detection finishes.
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                var nordetiaImage = await _nordetiaImageService.GetNordetiaImageFiles(nordetiaImageId);
                if (nordetiaImage.ImageFiles.Any())
                {
                    ImageFile imageFile = nordetiaImage.ImageFiles.First();
                    return await DetectFacesInImage(nordetiaImage, imageFile);
                }

                return null;
            }
        }

        public async Task<ImageFaceDetectionResult> DetectFacesInImage(NordetiaImage nordetiaImage, ImageFile imageFile)
        {
            // The image file is passed only as the job state; the enqueue step itself picks the
            // image's first file to submit.
            var job = await EnqueueImageForDetection(nordetiaImage, imageFile);
            if (job == null)
                return null;

            do
            {
                // Polls only this job's handle, so other callers' finished results stay in the
                // shared list for them.
                var results = await GetCompletedJobs(job.JobHandle);
                if (results.Length > 0)
                {
                    // Only this handle was polled and a matched job is removed on first use, so
                    // there is at most one result.
                    return results[0];
                }

                // Polls every 200 ms with no time limit; the loop only ends once this job
                // finishes.
                await Task.Delay(200);
            } while (true);
        }

        public int GetPendingJobCount()
        {
            lock (_locker)
            {
                // Read under the lock so the count is consistent with concurrent adds and
                // removals.
                return _pendingJobs.Count;
            }
        }
    }
}
