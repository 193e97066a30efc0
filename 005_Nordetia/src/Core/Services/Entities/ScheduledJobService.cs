/*
 * Queries ScheduledJob rows by library, job type or due time, each inside a read-only data-context
 * scope from the generic base service. Every query is awaited inside its scope callback.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class ScheduledJobService : GenericEntityService<ScheduledJob, NordetiaDataContext>, IScheduledJobService
    {
        /// <summary>
        /// Yields null when nothing matches; with no ordering, which of several matching rows is
        /// returned is unspecified.
        /// </summary>
        public Task<ScheduledJob> FindJobForLibraryAndJobType(long libraryId, JobType jobType) =>
            ExecuteInReadOnlyDbContextScopeAsync(async (dataContext) => 
                await dataContext.ScheduledJobs.FirstOrDefaultAsync(job => job.LibraryId == libraryId && job.JobType == jobType));

        public Task<List<ScheduledJob>> FindJobsByJobType(JobType jobType) =>
            ExecuteInReadOnlyDbContextScopeAsync(async (dataContext) =>
                await dataContext.ScheduledJobs.Where(job => job.JobType == jobType).ToListAsync());

        public Task<List<ScheduledJob>> FindJobsForLibrary(long libraryId) =>
            ExecuteInReadOnlyDbContextScopeAsync(async (dataContext) =>
                await dataContext.ScheduledJobs.Where(job => job.LibraryId == libraryId).ToListAsync());

        /// <summary>
        /// Jobs without a next execute time always count as overdue, and the bound is inclusive:
        /// with anchor 10:00, a job due at 10:00 is returned, one due at 10:01 is not.
        /// </summary>
        public Task<List<ScheduledJob>> FindOverdueJobs(DateTime anchor) => 
            ExecuteInReadOnlyDbContextScopeAsync(async (dataContext) =>
                await dataContext.ScheduledJobs.Where(job => !job.NextScheduledExecuteTime.HasValue || job.NextScheduledExecuteTime.Value <= anchor).ToListAsync());
    }
}
