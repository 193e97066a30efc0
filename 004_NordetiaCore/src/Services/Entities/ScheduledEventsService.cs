/*
 * Stores scheduled events through the generic entity service. It finds events whose trigger time
 * has passed, seeds one event for each of four built-in types on first run, and records the
 * outcome of a run. The update opens a scope with ForceCreateNew, so its changes are saved by that
 * scope and not by any ambient scope the caller holds.
 */
using Zejji.Entity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Entities
{
    public class ScheduledEventsService : GenericEntityService<ScheduledEvent, NordetiaDataContext>, IScheduledEventsService
    {
        public ScheduledEventsService(IDbContextScopeFactory dbContextScopeFactory, 
                                      IAmbientDbContextLocator ambientDbContextLocator) 
            : base (dbContextScopeFactory, ambientDbContextLocator, "ScheduledEventsService")
        {
        }

        public Task<List<ScheduledEvent>> GetTriggeredEvents(DateTime anchor)
        {
            // The comparison is strict, so an event due exactly at the anchor waits for a later
            // call. Active is not filtered here, so inactive events that are due are returned too.
            // An event whose TriggerOnDate is null never compares as earlier, so it is never
            // returned.
            return GetQueryable().Where(se => se.TriggerOnDate < anchor).ToListAsync();
        }

        public Task SetupFirstRunEvents()
        {
            // Each type is created only when no event of that type exists, so repeated calls add
            // nothing new. The delays are staggered from the current local time. If this runs at
            // time t, the license check is due at t+5, the activation reminder at t+10, the backup
            // reminder at t+15 and the cloud catalog backup at t+20 minutes.
            return ExecuteInDbContextScope(db =>
            {
                if (!db.ScheduledEvents.Any(s => s.EventType == ScheduledEventType.ActivationReminder))
                {
                    Logger.Debug("Creating new Activation Reminder event");
                    var activationReminderEvent = new ScheduledEvent
                    {
                        EventType = ScheduledEventType.ActivationReminder,
                        TriggerOnDate = DateTime.Now.AddMinutes(10),
                        Active = true,
                        CreatedOn = DateTime.Now
                    };
                    Add(activationReminderEvent);
                }

                // The existence checks read the database, so events added earlier in this same
                // callback are not what they test. Each type is checked against rows that already
                // exist.
                if (!db.ScheduledEvents.Any(s => s.EventType == ScheduledEventType.LicenseValidityCheck))
                {
                    Logger.Debug("Creating new License Validity check event");
                    var licenseValidityCheckEvent = new ScheduledEvent
                    {
                        EventType = ScheduledEventType.LicenseValidityCheck,
                        TriggerOnDate = DateTime.Now.AddMinutes(5),
                        Active = true,
                        CreatedOn = DateTime.Now
                    };
                    Add(licenseValidityCheckEvent);
                }

                if (!db.ScheduledEvents.Any(s => s.EventType == ScheduledEventType.SystemBackupReminder))
                {
                    Logger.Debug("Creating new System Backup Reminder event");
                    var systemBackupReminderEvent = new ScheduledEvent
                    {
                        EventType = ScheduledEventType.SystemBackupReminder,
                        TriggerOnDate = DateTime.Now.AddMinutes(15), 
                        Active = true,
                        CreatedOn = DateTime.Now
                    };
                    Add(systemBackupReminderEvent);
                }

                if (!db.ScheduledEvents.Any(s => s.EventType == ScheduledEventType.CloudCatalogBackup))
                {
                    Logger.Debug("Creating new Cloud Catalog Backup event");
                    var cloudCatalogBackupEvent = new ScheduledEvent
                    {
                        EventType = ScheduledEventType.CloudCatalogBackup,
                        TriggerOnDate = DateTime.Now.AddMinutes(20), 
                        Active = true,
                        CreatedOn = DateTime.Now
                    };
                    Add(cloudCatalogBackupEvent);
                }
            });
        }

        public async Task UpdateScheduledEventResult(int scheduledEventId, DateTime lastTriggeredOnDate, bool isActive, DateTime? triggerOnDate, string eventData)
        {
            Logger.Trace($"UpdateScheduledEventResult(Id={scheduledEventId})");

            // The lookup and the update run inside this new scope, so the caller's pending changes
            // are neither saved here nor mixed in.
            using (var dbContextScope = DbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                var se = await this.FindAsync(scheduledEventId);
                if (se != null)
                {
                    se.Active = isActive;
                    se.LastTriggeredOnDate = lastTriggeredOnDate;
                    // A null triggerOnDate leaves the event with no next trigger, so
                    // GetTriggeredEvents will not pick it up again.
                    se.TriggerOnDate = triggerOnDate;
                    se.EventData = eventData;
                    Update(se);
                }
                else
                {
                    // A missing id only logs a warning. The save below still runs but has nothing
                    // to write for this event.
                    Logger.Warn("Unable to load the specified scheduled event");
                }

                await dbContextScope.SaveChangesAsync();
            }
        }
    }
}
