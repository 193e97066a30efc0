using EntityFrameworkCore.DbContextScope;
using Nordetia.Core.ScheduledEvents;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ScheduledEventJobs
{
    
    
    /// <summary>
    /// This job processes scheduled events that have been triggered, handling them via the ScheduledEventHandling interface.
    /// </summary>
    internal class ScheduledEventsJob : PersistentJob<EmptyJobData>
    {
        /// <summary>
        /// Priority
        /// </summary>
        public override JobPriority Priority => JobPriority.Normal;

        #region Services
        private IScheduledEventsService scheduledEventsService;
        private IDbContextScopeFactory dbContextScopeFactory;
        private IScheduledEventHandlerFactory scheduledEventHandlerFactory;
        #endregion

        /// <summary>
        /// Executes the current job.
        /// </summary>
        /// <param name="job">The job within the system</param>
        public override async Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
        {
            List<ScheduledEvent> triggeredEvents = new List<ScheduledEvent>();

            using (var dbScope = dbContextScopeFactory.CreateReadOnly())
            {
                // The read-only scope is disposed before any handler runs, so each handler works
                // outside it and must open its own scope if it writes.
                triggeredEvents = (await scheduledEventsService.GetTriggeredEvents(DateTime.Now));
            }

            // An empty result means no handler runs and the job still reschedules in five minutes.
            foreach (var evt in triggeredEvents)
            {
                // Each event is handled in its own try so one failing handler is logged and the
                // remaining events are still processed.
                try
                {
                    var handler = scheduledEventHandlerFactory.CreateEventHandler(evt);
                    await handler.HandleScheduledEventTriggered(evt);
                }
                catch (Exception exception)
                {
                    logger.Error(exception, string.Format(StringTable.StringTable.GetResourceString(159820), evt.Id));
                }
            }
        }

        /// <summary>
        /// Gets the next scheduled execution date time for this job.
        /// </summary>
        /// <param name="lastAttemptWasSuccessful">True if the job completed successfully, false otherwise</param>
        /// <returns>A DateTime if the job is scheduled for a subsequent run, otherwise null</returns>
        public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
        {
            // Runs every five minutes whether or not the last attempt succeeded.
            return DateTime.Now.AddMinutes(5);
        }
    }
}
