using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Service to determine which jobs to schedule and execute
    /// </summary>
    public interface IJobScheduler
    {
        /// <summary>
        /// Quick check whether any jobs might need scheduling. Used as a gate to avoid
        /// calling <see cref="ScheduleJobs"/> unnecessarily.
        /// </summary>
        bool ShouldAttemptToScheduleJobs();

        /// <summary>
        /// Execute job scheduling.
        /// </summary>
        void ScheduleJobs();

        /// <summary>
        /// Check the last execution time and create and enqueue a new job if necessary
        /// </summary>
        /// <returns>True if the job was enqueued for this library</returns>
        bool CheckScheduleLibraryJob(Library library, System.DateTime nextScheduledExecutionTime);

        /// <summary>
        /// Create a job for a Jalrolia/Google Takeout import (both alternatives will return the same
        /// job type, only the provider in the job changes to determine the source of the import).
        /// </summary>
        /// <returns></returns>
        Task<ScheduledJob> CreateJalroliaImportJob(Library library);
        /// <summary>
        /// Returns the same job type as the Jalrolia import; only the provider differs.
        /// </summary>
        Task<ScheduledJob> CreateGoogleTakeoutImportJob(Library library);

        /// <summary>
        /// Create job for update check
        /// </summary>
        /// <returns></returns>
        Task<ScheduledJob> CreateUpdateCheckJob();

        /// <summary>
        /// Create job for system maintenance
        /// </summary>
        /// <returns></returns>
        Task<ScheduledJob> CreateSystemMaintenanceJob();

        /// <summary>
        /// Create job for when daily/weekly events will run
        /// </summary>
        /// <returns></returns>
        Task<ScheduledJob> CreateScheduledEventsJob();

        /// <summary>
        /// Create job for updating face templates
        /// </summary>
        /// <param name="versionKey">Which migration to run</param>
        /// <returns></returns>
        Task<ScheduledJob> CreateUpgradeFaceTemplatesJob(string versionKey);

        /// <summary>
        /// Create job for updating saved-for-later PersonId values
        /// </summary>
        /// <returns></returns>
        Task<ScheduledJob> CreateUpdateSavedForLaterPersonIdJob();

        /// <summary>
        /// Cancel all jobs for the given library (flag cancelled, remove from queue, unlink from image files)
        /// </summary>
        /// <param name="library"></param>
        /// <returns></returns>
        Task CancelAllJobsForLibrary(Library library);

    }
}
