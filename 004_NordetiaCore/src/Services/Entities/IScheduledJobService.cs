/*
 * Entity service for ScheduledJob, with queries by library, by library and JobType together, by
 * JobType alone, and for jobs overdue relative to an anchor time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public interface IScheduledJobService : IEntityService<ScheduledJob>
    {
        Task<List<ScheduledJob>> FindJobsForLibrary(long libraryId);
        Task<ScheduledJob> FindJobForLibraryAndJobType(long libraryId, JobType jobType);
        Task<List<ScheduledJob>> FindJobsByJobType(JobType jobType);
        Task<List<ScheduledJob>> FindOverdueJobs(DateTime anchor);
    }
}
