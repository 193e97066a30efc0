using Nordetia.Core.Services.Entities;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Database.Context;
using Nordetia.Repository.Models;
using Nordetia.Utilities.Extensions;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// A job that saves some state data into the ScheduledJob.JobData and ScheduledJob.State fields during and after execution.
    /// </summary>
    /// <typeparam name="TJobData">
    /// The type of JSON-serialized object to store in the ScheduledJob.JobData field of the database. 
    /// Choose a type that contains the necessary information to resume this job from an abrupt absence from power or network.
    /// </typeparam>
    public abstract class PersistentJob<TJobData> : BaseJob, IRecurringJob where TJobData: class
    {
        protected ILogger logger;

        private IDbContextScopeFactory dbContextScopeFactory;

        private IScheduledJobService scheduledJobService;

        /// <summary>
        /// True if the currently executing instance of this job has been interrupted, for example, by graceful app shutdown or system sleep.
        /// </summary>
        protected bool InterruptRequested { get; [MethodImpl(MethodImplOptions.NoInlining)] private set; } = false;
        public Guid Key { get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
        public long ScheduledJobId { get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        public TJobData JobData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get; [MethodImpl(MethodImplOptions.NoInlining)] private set;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PersistentJob(long scheduledJobId, string loggerName) : base()
        {         
            ScheduledJobId = scheduledJobId;
            logger = LogManager.GetLogger(loggerName);
            dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            scheduledJobService = Mvx.IoCProvider.Resolve<IScheduledJobService>();
        }

        /// <summary>
        /// Executes the job with persistence of job data and tracking of start and completion time.
        /// </summary>
        /// <param name="token">Cancellation token. If set indicates that the job should stop execution.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task Execute(CancellationToken token)
        {
            // A fresh Key is generated on every call, so each run gets its own identity even when
            // the same ScheduledJobId is executed again.
            Key = Guid.NewGuid();

            ScheduledJob job = null;
            // JoinExisting lets this lookup reuse an ambient scope if the caller already has one
            // open.
            using (IDbContextScope scope = dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                job = scheduledJobService.Find(ScheduledJobId);
            }

            // If the row has been deleted, the job logs and returns without marking a start or
            // running any job logic.
            if (job == null)
            {
                logger.Warn("Cannot execute ScheduledJob with ID {0} because it does not exist in database. Ignoring...", ScheduledJobId);
                return;
            }

            // When the column is null, JobData is not reset, so any value left from an earlier run
            // on this instance remains visible.
            if (job.JobData != null)
            {
                JobData = JsonConvert.DeserializeObject<TJobData>(job.JobData);
            }

            try
            {
                // The start is saved before any work begins, and it clears LastCompletedTime and
                // NextScheduledExecuteTime. A run interrupted by a crash or power loss therefore
                // leaves the row looking pending.
                MarkJobStarted(DateTime.Now);
                await ExecuteRecurringJob(job, token);
                // On a cancelled run no completion is written. The row keeps the nulls set by
                // MarkJobStarted, and the subclass can resume from JobData.
                if (!token.IsCancellationRequested)
                    MarkJobCompletedSuccessfully(DateTime.Now, GetNextScheduledExecutionTime(true));
            }
            catch (Exception e)
            {
                // The exception is re-thrown to the caller of Execute. The failure path records a next
                // time computed with lastAttemptWasSuccessful set to false.
                logger.Error(e, "Failure during execution of job. Calling OnJobFailure before re-throwing...");
                OnJobFailure(GetNextScheduledExecutionTime(false));
                throw;
            }                
        }

        /// <summary>
        /// Saves job to the database as an in-progress job.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MarkJobStarted(DateTime startTime)
        {
            logger.Debug("MarkJobStarted with ScheduledJobId {0} and startTime {1}.", ScheduledJobId, startTime);
            // ForceCreateNew commits this write on its own, independent of any ambient scope. The
            // parent scope is then refreshed so it does not keep a stale copy of the row.
            using (IDbContextScope scope = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                ScheduledJob job = scheduledJobService.Find(ScheduledJobId);
                // If the row was removed between runs, nothing is written.
                if (job == null)
                {
                    return;
                }

                //Mark the job started
                job.LastStartTime = startTime;
                //Clear the LastCompletedTime and NextScheduledExecutionTime to mark pending
                job.LastCompletedTime = null;
                job.NextScheduledExecuteTime = null;
                scheduledJobService.UpdateAsync(job, false);

                //Save changes to submit updated ScheduledJob to database
                scope.SaveChanges();

                //Refresh entities in main scope as another has updated ScheduledJob table
                scope.RefreshEntitiesInParentScope(new List<ScheduledJob> { job });
            }
        }

        /// <summary>
        /// Saves the job completion to the database and updates the next scheduled execution time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void MarkJobCompletedSuccessfully(DateTime completionTime, DateTime? nextScheduledExecuteTime)
        {
            logger.Debug("MarkJobCompletedSuccessfully with ScheduledJobId {0}, completionTime: {1}, nextScheduledExecuteTime: {2}", ScheduledJobId, completionTime, nextScheduledExecuteTime);
            using (IDbContextScope scope = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                ScheduledJob job = scheduledJobService.Find(ScheduledJobId);
                if (job == null)
                {
                    return;
                }

                // Setting both fields together marks the run finished and schedules the next one.
                // A null next time leaves the job with no pending execution.
                job.LastCompletedTime = completionTime;
                job.NextScheduledExecuteTime = nextScheduledExecuteTime;
                scheduledJobService.UpdateAsync(job, false);

                //Save changes to submit updated ScheduledJob to database
                scope.SaveChanges();

                //Refresh entities in main scope as another has updated ScheduledJob table
                scope.RefreshEntitiesInParentScope(new List<ScheduledJob> { job });
            }
        }

        /// <summary>
        /// Saves job update to the database without setting job completion time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnJobFailure(DateTime? nextScheduledExecuteTime)
        {
            logger.Debug("OnJobFailure with ScheduledJobId {0}, nextScheduledExecuteTime {1}.", ScheduledJobId, nextScheduledExecuteTime);
            using (IDbContextScope scope = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                ScheduledJob job = scheduledJobService.Find(ScheduledJobId);
                if (job == null)
                {
                    return;
                }

                // On failure LastCompletedTime stays null, so the row never shows a completion for
                // a failed run. LastStartTime keeps the value from MarkJobStarted.
                job.LastCompletedTime = null;
                job.NextScheduledExecuteTime = nextScheduledExecuteTime;
                scheduledJobService.UpdateAsync(job, false);

                //Save changes to submit updated ScheduledJob to database
                scope.SaveChanges();

                //Refresh entities in main scope as another has updated ScheduledJob table
                scope.RefreshEntitiesInParentScope(new List<ScheduledJob> { job });
            }
        }

        ///<inheritdoc/>
        public abstract DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful);

        /// <summary>
        /// Override this method to run specific logic in a child job implementation.
        /// </summary>
        public abstract Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token);

        /// <summary>
        /// Subclasses must supply Priority, which the IRecurringJob contract requires.
        /// </summary>
        public abstract JobPriority Priority { get; }
    }
}
