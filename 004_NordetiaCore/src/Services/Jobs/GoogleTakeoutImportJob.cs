/*
 * Imports the images listed in a Google Takeout archive under a library's folder. Progress is
 * saved in the job's JSON data, so a run that stops can resume near where it left off.
 * ExecuteRecurringJob walks the provider and registers each file with the image file manager.
 * Images that need processing are queued for face detection, at most four waiting at once; the
 * others are counted straight away. ProcessCompletedJobs finishes detected images, and both paths
 * share one ProgressCounters instance. After success the scheduler removes the job row, checks the
 * library's schedule and publishes a completion message.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Newtonsoft.Json;
using Nordetia.Core.Messaging;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Import;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Job state that is serialized with JsonConvert into ScheduledJob.JobData after each counted
    /// image and read back when the job resumes.
    /// </summary>
    public class GoogleTakeoutImportJobData
    {
        public long LibraryId { get; set; }
        /// <summary>
        /// Number of images already counted as done. A resumed run passes over this many images
        /// before it imports anything, and zero means a fresh start.
        /// </summary>
        public int LastImportedIdx { get; set; }
    }

    /// <summary>
    /// Same flow as the Jalrolia import, but its source is a Google Takeout archive. It never
    /// rebuilds or deletes an export file, and it announces completion on the messenger.
    /// </summary>
    public class GoogleTakeoutImportJob : PersistentJob<GoogleTakeoutImportJobData>
    {
        /// <summary>
        /// Limit on pending face-detection requests. When the pending count reaches it, the import
        /// loop waits for results and processes them before it reads more.
        /// </summary>
        private const int NUM_CONCURRENT_JOBS = 4;

        private ILibraryService libraryService;
        private IDbContextScopeFactory dbContextScopeFactory;
        private IImageFileManagerService imageFileManagerService;
        private INordetiaImageFileProcessor nordetiaImageFileProcessor;
        private IScheduledJobService scheduledJobService;
        private IJobScheduler jobScheduler;
        private ISettingsService settingsService;
        private IFaceDetectionService faceDetectionService;
        private IMvxMessenger messenger;

        public override JobPriority Priority => JobPriority.Normal;

        /// <summary>
        /// Every dependency comes from the MvvmCross IoC container here, so the container must be
        /// set up before a job is constructed.
        /// </summary>
        public GoogleTakeoutImportJob(long scheduledJobId) : base(scheduledJobId, "GoogleTakeoutImportJob")
        {
            libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
            dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            imageFileManagerService = Mvx.IoCProvider.Resolve<IImageFileManagerService>();
            nordetiaImageFileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
            scheduledJobService = Mvx.IoCProvider.Resolve<IScheduledJobService>();
            jobScheduler = Mvx.IoCProvider.Resolve<IJobScheduler>();
            settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            faceDetectionService = Mvx.IoCProvider.Resolve<IFaceDetectionService>();
            messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        }

        /// <summary>
        /// Mutable state that the main loop and ProcessCompletedJobs both update. Both increment
        /// ItemCounter, and both save progress through the same ScheduledJob entity.
        /// </summary>
        private class ProgressCounters
        {
            public ScheduledJob Job;
            public int TaskId;
            public int TotalApplicableFiles;
            public int ItemCounter;
        }

        /// <summary>
        /// Each early return below sits inside the try, so the finally block still closes the
        /// provider and marks the reporting task complete. The catch logs the error and rethrows
        /// it, so a failed import reaches the caller as an exception rather than a normal return.
        /// </summary>
        public override async Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
        {
            // Without job data there is no library id or resume index, so nothing is attempted.
            if (JobData == null)
            {
                logger.Error("JobData is null. Cannot execute Google Takeout import job.");
                return;
            }

            var library = libraryService.GetLibrary(JobData.LibraryId);
            if (library == null)
            {
                logger.Info("No library found for id {0}", JobData.LibraryId);
                return;
            }

            var provider = new GoogleTakeoutImportProvider();
            var progressCounters = new ProgressCounters
            {
                Job = job,
                TaskId = this.TaskReportingService.GetTaskId()
            };

            try
            {
                TaskReportingService.ReportOngoingEvent(progressCounters.TaskId, "Preparing Google Takeout import...", "Google Takeout Import");
                // A first pass opens the archive only to count its images for the progress total.
                // It then closes and reopens the provider, so enumeration starts again from the
                // first image.
                provider.Open(library.Path);
                try
                {
                    progressCounters.TotalApplicableFiles = provider.TotalImages();
                }
                finally
                {
                    provider.Close();
                }
                provider.Open(library.Path);

                logger.Debug("Google Takeout Import starting. LastImportedIdx = {0}", JobData.LastImportedIdx);
                // Resume skip. If LastImportedIdx is 120, the loop advances and fast-reads 120
                // images, leaving itemCounter at 120. If the archive now holds only 100 images,
                // the loop stops at 100 and the counter stays 100.
                int itemCounter = 0;
                while (itemCounter < JobData.LastImportedIdx)
                {
                    if (!provider.MoveNextImage())
                        break;

                    provider.ReadImageFast();
                    ++itemCounter;
                }

                if (token.IsCancellationRequested)
                {
                    logger.Info("Cancellation was requested. Exiting!");
                    return;
                }

                progressCounters.ItemCounter = itemCounter;
                // Image ids that were queued for detection during this run. They stop the same
                // image from being enqueued twice while its detection is still pending.
                var nordetiaImagesToProcess = new Dictionary<long, NordetiaImage>();
                // An entry that ReadImage does not return is passed over without being counted.
                // Exceptions from a single entry are logged and the loop moves on to the next
                // entry.
                while (provider.MoveNextImage())
                {
                    try
                    {
                        ImportableImage importableImage = null;
                        if (provider.ReadImage(out importableImage))
                        {
                            // Back-pressure: at four or more pending requests, the loop polls
                            // every 200 ms until at least one result has completed, then processes
                            // that batch before this image is handled.
                            int pendingJobCount = faceDetectionService.GetPendingJobCount();
                            if (pendingJobCount >= NUM_CONCURRENT_JOBS)
                            {
                                logger.Debug("job queue was full. pulling completed jobs for processing...");
                                var jobResults = await faceDetectionService.GetCompletedJobs();
                                while (jobResults.Length == 0)
                                {
                                    await Task.Delay(200);
                                    jobResults = await faceDetectionService.GetCompletedJobs();
                                }
                                logger.Debug("job queue pulled {0} completed jobs.", jobResults.Length);
                                await ProcessCompletedJobs(jobResults, progressCounters, token);
                                // Takes finished images out of the duplicate guard, but only
                                // results whose State is an ImageFileOperationResult. Those ids
                                // may be queued again if they reappear.
                                foreach (var jobResult in jobResults)
                                {
                                    var operationResult = jobResult.State as ImageFileOperationResult;
                                    if (operationResult != null)
                                    {
                                        if (nordetiaImagesToProcess.ContainsKey(operationResult.NordetiaImage.Id))
                                            nordetiaImagesToProcess.Remove(operationResult.NordetiaImage.Id);
                                    }
                                }
                            }

                            if (token.IsCancellationRequested)
                            {
                                logger.Info("Cancellation was requested. Exiting!");
                                return;
                            }

                            // Files that resolve outside the library folder are logged and
                            // skipped. The continue means they do not advance ItemCounter.
                            if (!IOUtilities.IsSubPathOf(importableImage.Path, library.Path))
                            {
                                logger.Warn("The file with Path {0} is not subpath of the library and will not be imported!",
                                    importableImage.Path);
                                continue;
                            }

                            // Creates or looks up the library entry for the file without a
                            // separate task report. Its NordetiaImage decides whether detection is
                            // needed.
                            ImageFileOperationResult fileOperationResult =
                                imageFileManagerService.FileCreated(library, importableImage.Path, new ImageFileManagerServiceOptions { ReportTask = false });

                            // New images that still need processing go to face detection and are
                            // counted later in ProcessCompletedJobs. Images already queued, or
                            // needing no processing, are counted at once in the else branch.
                            if (!nordetiaImagesToProcess.ContainsKey(fileOperationResult.NordetiaImage.Id)
                                && fileOperationResult.NordetiaImage.RequiresProcessing())
                            {
                                nordetiaImagesToProcess.Add(fileOperationResult.NordetiaImage.Id, fileOperationResult.NordetiaImage);
                                await faceDetectionService.EnqueueImageForDetection(
                                    fileOperationResult.NordetiaImage, importableImage);
                            }
                            else
                            {
                                TaskReportingService.ReportOngoingEvent(progressCounters.TaskId,
                                    "Processing file " + Path.GetFileName(importableImage.Path),
                                    progressCounters.TotalApplicableFiles, progressCounters.ItemCounter + 1,
                                    "Google Takeout Import");

                                progressCounters.ItemCounter++;
                                // The index is persisted here only while no detection is pending;
                                // otherwise it would count this item in place of an image still in
                                // detection, which a resume would then skip.
                                if (faceDetectionService.GetPendingJobCount() == 0)
                                {
                                    JobData.LastImportedIdx = progressCounters.ItemCounter;
                                    progressCounters.Job.JobData = JsonConvert.SerializeObject(JobData);
                                    await scheduledJobService.UpdateAsync(progressCounters.Job);
                                }
                            }
                        }
                        importableImage = null;
                    }
                    catch (System.Exception ex)
                    {
                        logger.Error(ex, "Error processing Google Takeout file");
                    }
                }

                // On cancellation the job returns before flushing, so pending detections are not
                // processed and LastImportedIdx keeps the last value saved.
                if (token.IsCancellationRequested)
                {
                    logger.Info("Cancellation was requested. Exiting!");
                    return;
                }

                logger.Debug("All images processed. Now flush the remaining queue items.");
                // Drains every remaining detection request after the archive is exhausted. It
                // polls at 200 ms until a non-empty batch arrives, and repeats until the pending
                // count reaches zero.
                while (faceDetectionService.GetPendingJobCount() > 0)
                {
                    var jobResults = await faceDetectionService.GetCompletedJobs();
                    while (jobResults.Length == 0)
                    {
                        await Task.Delay(200);
                        jobResults = await faceDetectionService.GetCompletedJobs();
                    }
                    logger.Debug("Pulled {0} completed jobs", jobResults?.Length);
                    await ProcessCompletedJobs(jobResults, progressCounters, token);
                }
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "Error importing Google Takeout data");
                throw;
            }
            finally
            {
                // The provider stays open from the second Open through the whole import, so it is
                // closed here on every exit path.
                provider.Close();
                this.TaskReportingService.TaskCompleted(progressCounters.TaskId);
            }
            logger.Debug("GoogleTakeoutImportJob is exiting.");
        }

        /// <summary>
        /// Handles one batch of detection results in order. Each image is processed, counted, and
        /// saved to LastImportedIdx before the next, so a stop partway through keeps the progress
        /// made so far. An exception for one image is logged and the remaining images still run.
        /// </summary>
        private async Task ProcessCompletedJobs(ImageFaceDetectionResult[] completedJobs, ProgressCounters progressCounters, CancellationToken token)
        {
            foreach (var completedJob in completedJobs)
            {
                try
                {
                    logger.Debug("Processing image: {0}", completedJob.NordetiaImage.Name);
                    // The State of each result is cast to ImportableImage to get the file name for
                    // the progress message.
                    TaskReportingService.ReportOngoingEvent(progressCounters.TaskId,
                        "Processing file " + Path.GetFileName(((ImportableImage)completedJob.State).Path), progressCounters.TotalApplicableFiles, progressCounters.ItemCounter + 1,
                        "Google Takeout Import");

                    // Takeout results go through the same processor as the Jalrolia results.
                    await nordetiaImageFileProcessor.ProcessJalroliaImage(completedJob);

                    // Each finished image raises the shared counter and persists it right away.
                    // For example, a counter at 57 becomes 57 in JobData and is written through
                    // UpdateAsync.
                    progressCounters.ItemCounter++;
                    JobData.LastImportedIdx = progressCounters.ItemCounter;
                    progressCounters.Job.JobData = JsonConvert.SerializeObject(JobData);
                    await scheduledJobService.UpdateAsync(progressCounters.Job);

                    if (token.IsCancellationRequested)
                    {
                        logger.Info("Cancellation was requested. Exiting!");
                        break;
                    }

                    // Settings are read again for each image, so a changed CPU sleep time applies
                    // on the next item. The delay also observes the token.
                    Settings settings = settingsService.GetSettings();
                    await Task.Delay(settingsService.GetCpuSleepTime(settings), token);
                }
                catch (System.Exception ex)
                {
                    logger.Error(ex, "Error importing file {0}", completedJob.NordetiaImage.Name);
                }
            }
        }

        /// <summary>
        /// A failed attempt is rescheduled for the current time. A successful one returns null,
        /// meaning no further run is scheduled.
        /// </summary>
        public override System.DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
        {
            if (!lastAttemptWasSuccessful)
            {
                logger.Info("Google Takeout import failure. Rescheduling immediately");
                return System.DateTime.Now;
            }

            return null;
        }

        protected override void MarkJobCompletedSuccessfully(System.DateTime completionTime, System.DateTime? nextScheduledExecuteTime)
        {
            base.MarkJobCompletedSuccessfully(completionTime, nextScheduledExecuteTime);
            // The scheduled job row is deleted inside its own context scope. DeleteAsync is waited
            // on synchronously before the scope saves.
            using (var dbContextScope = this.dbContextScopeFactory.Create())
            {
                ScheduledJob scheduledJob = this.scheduledJobService.Find(ScheduledJobId);
                if (scheduledJob != null)
                    this.scheduledJobService.DeleteAsync(scheduledJob, false).Wait();

                dbContextScope.SaveChanges();
            }
            // JobData.LibraryId is read again after deletion, so the library's own schedule can be
            // checked against the current time.
            var library = libraryService.GetLibrary(JobData.LibraryId);
            if (library != null)
            {
                jobScheduler.CheckScheduleLibraryJob(library, System.DateTime.Now);
            }
            // The null-conditional call skips publishing when no messenger was resolved.
            messenger?.Publish(new GoogleTakeoutImportCompletedMessage(this));
        }
    }
}
