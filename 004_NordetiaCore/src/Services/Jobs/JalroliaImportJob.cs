/*
 * Imports the images listed in a Jalrolia export XML file kept in a library's folder, resuming
 * from a saved index. A fresh run, where LastImportedIdx is zero or less, deletes and rebuilds
 * that export file first. A resumed run keeps the existing file, so the saved index counts against
 * the same content. Each image is registered with the image file manager. Images that need
 * processing are sent to face detection with at most four pending, and finished results go through
 * ProcessCompletedJobs, which shares the progress counters. After a full, uncancelled pass the
 * export file is deleted, and on success the job row is removed and the library schedule is
 * checked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using Newtonsoft.Json;
using Nordetia.Core;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;
using Zejji.Entity;
using System;
using System.IO;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Resources;

namespace Nordetia.Core.Services.Jobs
{
    public class JalroliaImportJob : PersistentJob<JalroliaImportJobData>
    {
        /// <summary>
        /// Pending face-detection requests allowed before the reader stops to pull and process
        /// completed results.
        /// </summary>
        private const int NUM_CONCURRENT_JOBS = 4;
        

        private ILibraryService libraryService;
        private IDbContextScopeFactory dbContextScopeFactory;
        private IImageFileManagerService imageFileManagerService;
        private INordetiaImageFileProcessor nordetiaImageFileProcessor;
        private IScheduledJobService scheduledJobService;
        private IJobScheduler jobScheduler;
        private IJalroliaExportService jalroliaExportService;
        private ISettingsService settingsService;
        private IFaceDetectionService faceDetectionService;

        public override JobPriority Priority => JobPriority.Normal;

        /// <summary>
        /// Every service is resolved from the MvvmCross IoC container at construction, so the
        /// container must already be set up.
        /// </summary>
        public JalroliaImportJob(long scheduledJobId) : base(scheduledJobId, "JalroliaImportJob")
        {
            libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
            dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            imageFileManagerService = Mvx.IoCProvider.Resolve<IImageFileManagerService>();
            nordetiaImageFileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
            scheduledJobService = Mvx.IoCProvider.Resolve<IScheduledJobService>();
            jobScheduler = Mvx.IoCProvider.Resolve<IJobScheduler>();
            jalroliaExportService = Mvx.IoCProvider.Resolve<IJalroliaExportService>();
            settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            faceDetectionService = Mvx.IoCProvider.Resolve<IFaceDetectionService>();
        }

        /// <summary>
        /// Shared between ExecuteRecurringJob and ProcessCompletedJobs. Both increment ItemCounter,
        /// and both persist LastImportedIdx through the same ScheduledJob.
        /// </summary>
        private class ProgressCounters
        {
            public ScheduledJob Job;
            public int TaskId;
            public int TotalApplicableFiles;
            public int ItemCounter;
        }

        /// <summary>
        /// JobData must already be set, since it is dereferenced before the try block. Returns
        /// inside the try still run the finally, which closes the provider and completes the
        /// reporting task. Errors are logged and rethrown.
        /// </summary>
        public override async Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
        {
            var library = libraryService.GetLibrary(JobData.LibraryId);
            if (library == null)
            {
                logger.Info("No library found for id {0}", JobData.LibraryId);
                return;
            }

            var provider = new JalroliaImportProvider();
            var progressCounters = new ProgressCounters
            {
                Job = job,
                TaskId = this.TaskReportingService.GetTaskId()
            };
            try
            {
                TaskReportingService.ReportOngoingEvent(progressCounters.TaskId, Strings.Task_ImportJalroliaDataJob_Preparing, Strings.Task_Category_Jalrolia);
                // Only a fresh run rebuilds the export file. Resumed runs read the existing one,
                // so skipping LastImportedIdx entries lands on the same image.
                if (JobData.LastImportedIdx <= 0)
                {
                    jalroliaExportService.DeleteLibraryXmlFile(library.Path);
                    jalroliaExportService.CreateExportXMLFile(library.Path);
                }
                // The provider is opened once just to count images for the progress total, then
                // closed and reopened so reading starts from the first entry.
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


                logger.Debug("Jalrolia Import starting. LastImportedIdx = {0}", JobData.LastImportedIdx);
                // Skips images already counted by fast reads. For example, LastImportedIdx 40
                // reads 40 entries and sets itemCounter to 40. If ReadImageFast returns false
                // first, for example after 25, the counter stops at 25.
                int itemCounter = 0;
                while (itemCounter < JobData.LastImportedIdx)
                {
                    if (!provider.ReadImageFast())
                        break;
                    ++itemCounter;
                }

                if (token.IsCancellationRequested)
                {
                    logger.Info("Cancellation was requested. Exiting!");
                    return;
                }

                progressCounters.ItemCounter = itemCounter;
                // Ids already queued for detection in this run. They keep an image from being
                // enqueued a second time while its result is pending.
                var nordetiaImagesToProcess = new Dictionary<long, NordetiaImage>();
                // Ends only when ReadImage returns false. An exception while reading or handling
                // one entry is logged, and the loop tries the next entry.
                while (true)
                {
                    try
                    {
                        ImportableImage importableImage = null;
                        if (provider.ReadImage(out importableImage))
                        {
                            int pendingJobCount = faceDetectionService.GetPendingJobCount();
                            // When four or more detections are pending, the loop polls every 200
                            // ms until a non-empty batch of results is returned. It processes that
                            // batch before it handles the image just read.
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
                                foreach (var jobResult in jobResults)
                                {
                                    var operationResult = jobResult.State as ImageFileOperationResult;
                                    if (operationResult != null)
                                    {
                                        //while we are retrieving existing jobs remove items from our job list
                                        //anticipating dupe handling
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
                            // Paths that resolve outside the library folder are logged and
                            // skipped. The continue leaves ItemCounter unchanged.
                            if (!IOUtilities.IsSubPathOf(importableImage.Path, library.Path))
                            {
                                logger.Warn("The file with Path {0} is not subpath of the library and will not be imported!",
                                    importableImage.Path);
                                continue;
                            }

                            // Registers the file with the library without its own task report. The
                            // returned NordetiaImage decides between detection and immediate
                            // counting.
                            ImageFileOperationResult fileOperationResult =
                                imageFileManagerService.FileCreated(library, importableImage.Path, new ImageFileManagerServiceOptions { ReportTask = false });

                            //Prevent duplicate jobs being added while waiting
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
                                string.Format(Strings.Task_ImportJalroliaData_ProcessingFile,importableImage.Path), progressCounters.TotalApplicableFiles, progressCounters.ItemCounter + 1,
                                Strings.Task_Category_Jalrolia);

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
                        else
                        {
                            break;
                        }
                        importableImage = null;
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error parsing jalrolia Xml");
                    }
                }

                // A cancelled run returns before the flush and before the export file is deleted.
                // That leaves the file and the last saved index in place for a resume.
                if (token.IsCancellationRequested)
                {
                    logger.Info("Cancellation was requested. Exiting!");
                    return;
                }

                logger.Debug("All images processed. Now flush the remaining queue items.");
                // Drains the remaining detection requests until the pending count is zero, polling
                // at 200 ms whenever a call returns no results.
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
                // The export file is removed only after every image and pending detection has been
                // handled.
                jalroliaExportService.DeleteLibraryXmlFile(library.Path);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error importing jalrolia data");
                throw;
            }
            finally
            {
                provider.Close();
                this.TaskReportingService.TaskCompleted(progressCounters.TaskId);
            }
            logger.Debug("JalroliaImportJob is exiting.");
        }

        /// <summary>
        /// Processes a batch of detection results one at a time. Each image is counted and saved to
        /// LastImportedIdx right after processing, so progress is stored per item. An exception for
        /// one image is logged, and the rest of the batch continues.
        /// </summary>
        private async Task ProcessCompletedJobs(ImageFaceDetectionResult[] completedJobs, ProgressCounters progressCounters, CancellationToken token)
        {
            foreach (var completedJob in completedJobs)
            {
                try
                {
                    logger.Debug("Processing image: {0}",completedJob.NordetiaImage.Name);
                    
                    // Each result's State is cast to ImportableImage so the progress message can
                    // show the file name.
                    TaskReportingService.ReportOngoingEvent(progressCounters.TaskId,
                        string.Format(Strings.Task_ImportJalroliaData_ProcessingFile, 
                        Path.GetFileName(((ImportableImage)completedJob.State).Path)), progressCounters.TotalApplicableFiles, progressCounters.ItemCounter + 1,
                        Strings.Task_Category_Jalrolia);

                    await nordetiaImageFileProcessor.ProcessJalroliaImage(completedJob); 

                    // Progress moves by one per processed image. For example, a counter at 12
                    // becomes 13, is copied into JobData, serialized, and saved with UpdateAsync.
                    progressCounters.ItemCounter++;
                    JobData.LastImportedIdx = progressCounters.ItemCounter;
                    progressCounters.Job.JobData = JsonConvert.SerializeObject(JobData);
                    await scheduledJobService.UpdateAsync(progressCounters.Job);

                    if (token.IsCancellationRequested)
                    {
                        logger.Info("Cancellation was requested. Exiting!");
                        break;
                    }

                    // The sleep time is read from current settings for every image, and the delay
                    // observes the cancellation token.
                    Settings settings = settingsService.GetSettings();
                    await Task.Delay(settingsService.GetCpuSleepTime(settings), token);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error importing file {0}", completedJob.NordetiaImage.Name);
                }
            }
        }

        /// <summary>
        /// After a failure the job is due again at once. After a success, null means no further
        /// execution is scheduled.
        /// </summary>
        public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
        {
            if (!lastAttemptWasSuccessful)
            {
                logger.Info("Jalrolia import failure. Rescheduling immediately");
                return DateTime.Now;
            }

            return null;
        }

        protected override void MarkJobCompletedSuccessfully(DateTime completionTime, DateTime? nextScheduledExecuteTime)
        {
            base.MarkJobCompletedSuccessfully(completionTime, nextScheduledExecuteTime);
            // Deletes the finished job's row within a context scope, blocking on DeleteAsync
            // before SaveChanges.
            using (var dbContextScope = this.dbContextScopeFactory.Create())
            {
                ScheduledJob scheduledJob = this.scheduledJobService.Find(ScheduledJobId);
                if (scheduledJob != null)
                    this.scheduledJobService.DeleteAsync(scheduledJob, false).Wait();

                dbContextScope.SaveChanges();
            }
            // The library's regular schedule is checked against the current time once the import
            // row is gone.
            var library = libraryService.GetLibrary(JobData.LibraryId);
            if (library != null)
            {
                jobScheduler.CheckScheduleLibraryJob(library, DateTime.Now);
            }
        }
    }
}
