/*
 * Shared run logic for scheduled event handlers. HandleScheduledEventTriggered first checks the
 * event against the subclass's HandlesEventTypes. It then calls the subclass's HandleEvent,
 * falling back to OnEventFailure when that throws. Finally it passes the resulting
 * ScheduledEventExecutionResult to the scheduled events service, which records the run, the active
 * flag and the next trigger.
 */
using System;
using System.Threading.Tasks;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.Core.ScheduledEvents
{
    /// <summary>
    /// The outcome of one run. ShouldDeactivate defaults to false, which keeps the event active.
    /// NextTriggeredOn and EventData are passed to the service as they are, nulls included.
    /// </summary>
    class ScheduledEventExecutionResult
    {
        public bool ShouldDeactivate { get; set; }

        public DateTime? NextTriggeredOn { get; set; }

        public string EventData { get; set; }
    }

    abstract class ScheduledEventHandlerBase: IScheduledEventHandler
    {
        /// <summary>
        /// Named per subclass through the constructor's loggerName argument.
        /// </summary>
        protected ILogger logger;
        public abstract ScheduledEventType[] HandlesEventTypes { get; }
        protected abstract Task<ScheduledEventExecutionResult> HandleEvent(ScheduledEvent scheduledEvent);
        protected abstract ScheduledEventExecutionResult OnEventFailure(ScheduledEvent scheduledEvent);
        public ScheduledEventHandlerBase(string loggerName)
        {
            logger = LogManager.GetLogger(loggerName);
        }

        public async Task HandleScheduledEventTriggered(ScheduledEvent scheduledEvent)
        {
            if (scheduledEvent == null) 
                throw new ArgumentNullException(nameof(scheduledEvent));

            logger.Trace($"HandleScheduledEvent( Id = {scheduledEvent.Id}, Type = {scheduledEvent.EventType} ) Begin");
            // An event whose type the handler does not list throws here, before HandleEvent runs
            // and before anything is stored.
            if (!Array.Exists(HandlesEventTypes, x => x == scheduledEvent.EventType))
                throw new InvalidOperationException("Invalid Event Type!");

            // Taken before HandleEvent runs, so the recorded trigger time is the start of the run,
            // not its end.
            var triggeredOnDate = DateTime.Now;
            ScheduledEventExecutionResult result;

            try
            {
                result = await HandleEvent(scheduledEvent);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error handling event!");
                // OnEventFailure runs outside the try block. An exception from it, or from storing
                // the result below, therefore propagates to the caller.
                result = OnEventFailure(scheduledEvent);
            }

            var scheduledEventsService = MvvmCross.Mvx.IoCProvider.Resolve<IScheduledEventsService>();
            // The active flag passed here is the inverse of ShouldDeactivate.
            await scheduledEventsService.UpdateScheduledEventResult(scheduledEvent.Id,
                triggeredOnDate, !result.ShouldDeactivate, result.NextTriggeredOn,
                result.EventData);
            logger.Trace("HandleScheduledEvent() End");
        }
    }
}
