/*
 * Base for scheduled jobs whose status lives in a ScheduledJob row loaded by id. Execute loads
 * that row, turns its JSON JobData into a TJobData, and marks the run as started. It then hands
 * the row to the subclass's ExecuteRecurringJob and records either completion or failure, each
 * with the subclass's next run time. Every status write opens its own new database scope, saves
 * it, and then refreshes the copy held by any outer scope. Subclasses supply the priority, the
 * schedule and the work itself.
 */
using MvvmCross;
using Newtonsoft.Json;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs;

/// <summary>
/// Represents a Job that has a persistent state (TJobData) should it need to be stopped and restarted at a later point in time.
/// </summary>
/// <typeparam name="TJobData">The type of object used to store the state of the job.</typeparam>
public abstract class PersistentJob<TJobData> : BaseJob, IRecurringJob where TJobData : class
{
    protected ILogger logger;
    private IDbContextScopeFactory dbContextScopeFactory;
    private IScheduledJobService scheduledJobService;

    protected bool InterruptRequested { get; private set; }

    /// <summary>
    /// A new value is assigned at the start of every Execute call, so it identifies a single run
    /// rather than the scheduled job.
    /// </summary>
    public Guid Key { get; private set; }

    public long ScheduledJobId { get; private set; }

    /// <summary>
    /// Stays null when the stored row has no job data.
    /// </summary>
    public TJobData JobData { get; private set; }

    public abstract JobPriority Priority { get; }

    public abstract DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful);

    public abstract Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token);

    public PersistentJob(long scheduledJobId, string loggerName)
    {
        ScheduledJobId = scheduledJobId;
        logger = LogManager.GetLogger(loggerName);
        dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
        scheduledJobService = Mvx.IoCProvider.Resolve<IScheduledJobService>();
    }

    public async Task Execute(CancellationToken token)
    {
        Key = Guid.NewGuid();

        ScheduledJob job;
        using (dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
        {
            job = scheduledJobService.Find(ScheduledJobId);
        }

        // A missing row ends the run without writing any status.
        if (job == null)
        {
            logger.Warn("Unable to load job with Id {0}. Exiting...", ScheduledJobId);
            return;
        }

        //Construct JobData if not null.
        if(job.JobData != null)
            JobData = JsonConvert.DeserializeObject<TJobData>(job.JobData);

        // Loading the row and deserializing JobData happen before this try, so errors there reach
        // the caller and are not recorded as a job failure.
        try
        {
            //Record job start.
            MarkJobStarted(DateTime.Now);

            //Execute Job.
            await ExecuteRecurringJob(job, token);

            //Record job completed.
            if(!token.IsCancellationRequested)
                MarkJobCompletedSuccessfully(DateTime.Now, GetNextScheduledExecutionTime(true));
        }
        catch (Exception exc)
        {
            logger.Error(exc, "Unexpected error executing Job!");
            OnJobFailure(GetNextScheduledExecutionTime(false));
        }
    }



    private void MarkJobStarted(DateTime startTime)
    {
        logger.Debug("Marking Job {0} as Started at {1}", ScheduledJobId, startTime);
        // ForceCreateNew commits this write independently of any outer scope.
        // RefreshEntitiesInParentScope then updates that outer scope's copy so it does not keep
        // stale times.
        using (var dbScope = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
        {
            var scheduledJob = scheduledJobService.Find(ScheduledJobId);
            if (scheduledJob == null) return;

            scheduledJob.LastStartTime = startTime;
            // Clearing both times marks the row as started but not yet finished until a completion
            // or failure is written.
            scheduledJob.LastCompletedTime = null;
            scheduledJob.NextScheduledExecuteTime = null;
            scheduledJobService.UpdateAsync(scheduledJob, false);
            dbScope.SaveChanges();
            dbScope.RefreshEntitiesInParentScope(new List<ScheduledJob> { scheduledJob });
        }
    }

    protected virtual void MarkJobCompletedSuccessfully(DateTime completionTime, DateTime? nextScheduledExecuteTime)
    {
        logger.Debug("Marking Job {0} as Completed at {1}. Next Execute on:{2}", ScheduledJobId, completionTime, nextScheduledExecuteTime);
        using (var dbScope = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
        {
            var scheduledJob = scheduledJobService.Find(ScheduledJobId);
            if (scheduledJob == null) return;

            scheduledJob.LastCompletedTime = completionTime;
            scheduledJob.NextScheduledExecuteTime = nextScheduledExecuteTime;
            scheduledJobService.UpdateAsync(scheduledJob, false);
            dbScope.SaveChanges();
            dbScope.RefreshEntitiesInParentScope(new List<ScheduledJob> { scheduledJob });
        }
    }

    protected virtual void OnJobFailure(DateTime? nextScheduledExecuteTime)
    {
        logger.Debug("Marking Job {0} as Failed. Reschedule for {1}", ScheduledJobId, nextScheduledExecuteTime);
        const int maxRetries = 5;
        var retryDelayMs = 100;
        // Only SQLite busy or locked errors are retried, and only before the last attempt. The
        // sleeps run 100, 200, 400 and 800 ms, so the 2000 ms cap is never reached. A fifth busy
        // error, or any other error, goes to the last catch, is logged and is swallowed.
        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                using var dbScope = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew);
                var scheduledJob = scheduledJobService.Find(ScheduledJobId);
                if (scheduledJob == null) return;

                scheduledJob.LastCompletedTime = null;
                scheduledJob.NextScheduledExecuteTime = nextScheduledExecuteTime;
                scheduledJobService.UpdateAsync(scheduledJob, false);
                dbScope.SaveChanges();
                dbScope.RefreshEntitiesInParentScope(new List<ScheduledJob> { scheduledJob });
                return;
            }
            catch (Exception exc) when (exc.IsSqliteBusyOrLockedException() && attempt < maxRetries)
            {
                logger.Warn(exc, "SQLite busy/locked marking job {0} as failed (attempt {1}/{2}). Retrying in {3}ms...", ScheduledJobId, attempt, maxRetries, retryDelayMs);
                // Thread.Sleep blocks the calling thread for the whole delay.
                Thread.Sleep(retryDelayMs);
                retryDelayMs = Math.Min(retryDelayMs * 2, 2000);
            }
            catch (Exception outerExc)
            {
                logger.Error(outerExc, "Failed to persist job failure state for job {0}", ScheduledJobId);
                return;
            }
        }
    }
}
