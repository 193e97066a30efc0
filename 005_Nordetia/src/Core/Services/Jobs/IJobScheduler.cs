/*
 * Schedules recurring work: ShouldAttemptToScheduleJobs is a gate query next to ScheduleJobs, and
 * each Create method asynchronously produces a ScheduledJob for one job kind, some tied to a
 * Library and some global.
 */
using System;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    public interface IJobScheduler
    {
        bool ShouldAttemptToScheduleJobs();
        void ScheduleJobs();
        bool CheckScheduleLibraryJob(Library library, DateTime nextScheduledExecutionTime);
        Task<ScheduledJob> CreateJalroliaImportJob(Library library);
        Task<ScheduledJob> CreateUpdateCheckJob();
        Task<ScheduledJob> CreateSystemMaintenanceJob();
        Task<ScheduledJob> CreateScheduledEventsJob();
        Task<ScheduledJob> CreateUpgradeFaceTemplatesJob(string versionKey);
        Task<ScheduledJob> CreateUpdateSavedForLaterPersonIdJob();

        Task CancelAllJobsForLibrary(Library library);
    }
}
