using Nordetia.Core.Services.Platform;
using System;
using System.Threading;
using System.Threading.Tasks;
using IO = System.IO;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// This job will clean up old files in the local data folder
    /// </summary>
    public class SystemMaintenanceJob : PersistentJob<EmptyJobData>
    {
        #region Services
        private IPlatformServices platformServices;
        private IDirectoryEnumeratorService directoryEnumeratorService;
        #endregion

        /// <summary>
        /// Priority
        /// </summary>
        public override JobPriority Priority => JobPriority.Normal;

        /// <summary>
        /// Executes the current job.
        /// </summary>
        /// <param name="job">The job within the system</param>
        public override Task ExecuteRecurringJob(Repository.Models.ScheduledJob job, CancellationToken token)
        {
            logger.Debug(StringTable.StringTable.GetResourceString(112788));

            // The cutoff is midnight fourteen days back, so a file written earlier today counts as
            // fourteen days old only from tomorrow; for example, run on the 20th, anything last
            // written before the 6th is removed.
            DateTime twoWeeksAgo = DateTime.Today.AddDays(-14);

            // Only the top level of the local data folder is searched; subfolders are never
            // cleaned.
            var files = directoryEnumeratorService.EnumerateFiles(platformServices.LocalDataFolder, StringTable.StringTable.GetResourceString(112890), IO.SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                if (file.LastWriteTime < twoWeeksAgo)
                {
                    logger.Debug(StringTable.StringTable.GetResourceString(112922), file.Path);
                    // Each of the three passes deletes with the same cutoff and the same count
                    // argument of 5.
                    IOUtilities.DeleteFile(file.Path, 5);
                }
            }

            // Second file pattern, same age rule as the first pass.
            files = directoryEnumeratorService.EnumerateFiles(platformServices.LocalDataFolder, StringTable.StringTable.GetResourceString(112968), IO.SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                if (file.LastWriteTime < twoWeeksAgo)
                {
                    logger.Debug(StringTable.StringTable.GetResourceString(112922), file.Path);
                    IOUtilities.DeleteFile(file.Path, 5);
                }
            }

            // Third file pattern, logged with its own message.
            files = directoryEnumeratorService.EnumerateFiles(platformServices.LocalDataFolder, StringTable.StringTable.GetResourceString(112998), IO.SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                if (file.LastWriteTime < twoWeeksAgo)
                {
                    logger.Debug(StringTable.StringTable.GetResourceString(113050), file.Path);
                    IOUtilities.DeleteFile(file.Path, 5);
                }
            }

            logger.Debug(StringTable.StringTable.GetResourceString(113088));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the next scheduled execution date time for this job.
        /// </summary>
        /// <param name="lastAttemptWasSuccessful">True if the job completed successfully, false otherwise</param>
        /// <returns>A DateTime if the job is scheduled for a subsequent run, otherwise null</returns>
        public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
        {
            // Runs one day after the previous run regardless of outcome.
            return DateTime.Now.AddDays(1);
        }
    }
}
