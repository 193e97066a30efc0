using LibraryJobData;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Repository;
using EntityFrameworkCore.DbContextScope;

namespace LibraryScanJobs
{
    /// <summary>
    /// This job scans the folder of a library on a schedule, if scheduled scans are enabled for the library.
    /// </summary>
    internal class LibraryScanJob : PersistentJob<LibraryJobState>
    {
        #region Services
        private ILibraryService libraryService;
        private INordetiaImageService imageService;
        private IDbContextScopeFactory dbContextScopeFactory;
        private IImageFileManagerService imageFileManagerService;
        private INordetiaImageFileProcessor imageFileProcessor;
        #endregion

        /// <summary>
        /// The child job to folder scan the library
        /// </summary>
        private FolderScanJob folderScanJob;

        /// <summary>
        /// Priority
        /// </summary>
        public override JobPriority Priority => JobPriority.Normal;

        /// <summary>
        /// Executes the current job.
        /// </summary>
        /// <param name="job">The job within the system</param>
        public override async Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
        {
            logger.Debug(StringTable.StringTable.GetResourceString(159944));
            Library library = libraryService.GetLibrary(JobData.LibraryId);

            // A missing library ends the run without marking it completed; the log carries the id
            // that was looked up.
            if (library == null)
            {
                logger.Warn(StringTable.StringTable.GetResourceString(159990), JobData.LibraryId);
                return;
            }

            // With scheduled scans disabled the run is marked completed but rescheduled with the
            // failure interval, so the setting is rechecked every five minutes.
            if (library.EnableScheduledLibraryScan == false)
            {
                logger.Info(string.Format(StringTable.StringTable.GetResourceString(160084), library.Id, library.Path));
                MarkJobCompletedSuccessfully(DateTime.Now, GetNextScheduledExecutionTime(false));
                return;
            }

            // The child scan job is created once and reused on later runs of this instance, so a
            // changed library path is not picked up until a new instance is made.
            if (folderScanJob == null)
            {
                folderScanJob = new FolderScanJob(library.Id, library.Path, false, JobPriority.Normal, true, null);
            }
            
            await folderScanJob.Execute(token);
        }

        /// <summary>
        /// Gets the next scheduled execution date time for this job.
        /// </summary>
        /// <param name="lastAttemptWasSuccessful">True if the job completed successfully, false otherwise</param>
        /// <returns>A DateTime if the job is scheduled for a subsequent run, otherwise null</returns>
        public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
        {
            // Success waits one week (60 * 24 * 7 = 10080 minutes); any other outcome retries
            // after five minutes.
            return lastAttemptWasSuccessful ? DateTime.Now.AddMinutes(60 * 24 * 7) : DateTime.Now.AddMinutes(5);
        }
    }
}
