/*
 * Entity service for ScheduledEvent: it seeds first-run events, finds the events triggered as of
 * an anchor time, and records each run's outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public interface IScheduledEventsService : IEntityService<ScheduledEvent>
    {
        Task SetupFirstRunEvents();
        Task<List<ScheduledEvent>> GetTriggeredEvents(DateTime anchor);
        /// <summary>
        /// triggerOnDate is nullable and eventData is optional, so a result update can pass no next
        /// trigger date.
        /// </summary>
        Task UpdateScheduledEventResult(int scheduledEventId, DateTime lastTriggeredOnDate, bool isActive, DateTime? triggerOnDate, string eventData = null);
    }
}
