/*
 * Runs a scheduled event through a fixed sequence shared by all handlers: it checks the event,
 * lets the subclass do the work in RunEventAsync, and stores the outcome through
 * IScheduledEventsService. If RunEventAsync throws, the error is logged and replaced by the
 * subclass's CreateRetryResult. The stored result then schedules the next attempt, and the
 * exception does not reach the caller.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using EventScheduling;
using MvvmCross;
using NLog;
using Nordetia.Core;
using Nordetia.Core.ScheduledEvents;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace ScheduledEventHandlers
{
    internal abstract class ScheduledEventHandlerBase:IScheduledEventHandler
    {
        /// <summary>
        /// HandleScheduledEventTriggered rejects any event whose type is missing from this array.
        /// </summary>
        public abstract ScheduledEventType[] SupportedEventTypes { get; }

        protected  ILogger Logger;
        public ScheduledEventHandlerBase(string name)
        {
            Logger= NLog.LogManager.GetLogger(name);
        }
        /// <summary>
        /// Handles the scheduled event. The result is stored via the scheduled events service.
        /// </summary>
        /// <param name="scheduledEvent"></param>
        public async Task HandleScheduledEventTriggered(ScheduledEvent scheduledEvent)
        {
            if (scheduledEvent == null)
            {
                throw new ArgumentNullException(nameof(scheduledEvent));
            }

            Logger.Trace($"Handling scheduled event {scheduledEvent.Id}/{scheduledEvent.EventType}.");

            if (!SupportedEventTypes.Contains(scheduledEvent.EventType))
            {
                throw new InvalidOperationException("Not supported by this handler.");
            }

            // The time is captured before running, so the stored time marks when handling started,
            // not when it finished.
            var dt = DateTime.Now;
            ScheduledEventResult result = null;

            try
            {
                result = await RunEventAsync(scheduledEvent);
            }
            catch ( Exception ex)
            {
                Logger.Error(ex, "Error during handle scheduled event.");
                result = CreateRetryResult(scheduledEvent);
            }

            var evSvc = Mvx.IoCProvider.Resolve<IScheduledEventsService>();
            // The third argument is true while the result is not completed, and GetRunAt supplies
            // the next run time.
            await evSvc.UpdateScheduledEventResult(scheduledEvent.Id, dt, !result.IsCompleted(), result.GetRunAt(), result.EventData);

            Logger.Trace("Result saved.");
        }

        protected abstract Task<ScheduledEventResult> RunEventAsync(ScheduledEvent scheduledEvent);
        protected abstract ScheduledEventResult CreateRetryResult(ScheduledEvent scheduledEvent);
    }
}
