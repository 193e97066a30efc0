/*
 * Provides read-only lookups of scheduled jobs by library, by job type or by due time. Each query
 * runs through the base class's read-only context scope helper, and nothing here writes.
 */
using Microsoft.EntityFrameworkCore;
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;
using Zejji.Entity;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class ScheduledJobService : GenericEntityService<ScheduledJob, NordetiaDataContext>, IScheduledJobService
    {
        public ScheduledJobService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator) : base(dbContextScopeFactory, ambientDbContextLocator, "ScheduledJobService") { }
        /// <summary>
        /// Returns the first job matching both library and type, or null when there is none. The
        /// query has no ordering, so if several rows match, which one comes back is not fixed.
        /// </summary>
        public Task<ScheduledJob?> FindJobForLibraryAndJobType(long libraryId, JobType jobType)
            => ExecuteInReadOnlyDbContextScopeAsync(async db => await db.ScheduledJobs.FirstOrDefaultAsync(j => j.LibraryId == libraryId && j.JobType == jobType));
        public Task<List<ScheduledJob>> FindJobsByJobType(JobType jobType)
            => ExecuteInReadOnlyDbContextScopeAsync(async db => await db.ScheduledJobs.Where(j => j.JobType == jobType).ToListAsync());
        public Task<List<ScheduledJob>> FindJobsForLibrary(long libraryId)
            => ExecuteInReadOnlyDbContextScopeAsync(async db => await db.ScheduledJobs.Where(j => j.LibraryId == libraryId).ToListAsync());
        /// <summary>
        /// A job counts as overdue when its next run time is at or before anchor, or when it has no
        /// next run time at all.
        /// </summary>
        public Task<List<ScheduledJob>> FindOverdueJobs(DateTime anchor)
            => ExecuteInReadOnlyDbContextScopeAsync(async db => await db.ScheduledJobs
                .Where(j => !j.NextScheduledExecuteTime.HasValue || j.NextScheduledExecuteTime.Value <= anchor)
                .ToListAsync());
    }
}
