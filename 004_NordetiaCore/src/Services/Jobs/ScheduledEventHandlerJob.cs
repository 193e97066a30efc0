/*
 * Every five minutes, loads the scheduled events that count as triggered at the current local time
 * and hands each one to a handler built for it by the handler factory.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.ScheduledEvents;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs
{
	class ScheduledEventHandlerJob : PersistentJob<EmptyJobData> {

		private IScheduledEventsService scheduledEventsService;
        private IDbContextScopeFactory dbContextScopeFactory;
		private IScheduledEventHandlerFactory scheduledEventHandlerFactory;
		
		public override JobPriority Priority => JobPriority.Normal;

		public ScheduledEventHandlerJob(long scheduledJobId) : base(scheduledJobId, "ScheduledEventHandlerJob") {
			this.scheduledEventsService = Mvx.IoCProvider.Resolve<IScheduledEventsService>();
			this.dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
			this.scheduledEventHandlerFactory = Mvx.IoCProvider.Resolve<IScheduledEventHandlerFactory>();
		}

		public async override Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
		{
			var scheduledEvents = new List<ScheduledEvent>();
			// The read-only scope covers only the query and is closed before any handler runs.
			using (dbContextScopeFactory.CreateReadOnly()) {
				scheduledEvents = await this.scheduledEventsService.GetTriggeredEvents(DateTime.Now);
			}
			foreach (var evt in scheduledEvents)
			{
				// Each event is handled in its own try block, so a failing handler is logged with
				// the event id and the remaining events are still processed.
				try
				{
					var handler = this.scheduledEventHandlerFactory.CreateEventHandler(evt);
					await handler.HandleScheduledEventTriggered(evt);
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"Unexpected error attempting to handle scheduled event id {evt.Id}");
				}
			}
		}

		/// <summary>
		/// The next run is five minutes from now whether or not this one succeeded.
		/// </summary>
		public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful) => DateTime.Now.AddMinutes(5);
	}
}
