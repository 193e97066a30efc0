/*
 * Maps a scheduled event's type to a new handler for it. Each call builds a fresh handler, so any
 * state a handler holds lasts only for that one event. Types without a case throw
 * InvalidOperationException.
 */
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.Core.ScheduledEvents
{
    public class ScheduledEventHandlerFactory : ServiceBase, IScheduledEventHandlerFactory
    {
        public ScheduledEventHandlerFactory() : base("ScheduledEventHandlerFactory")
        {
            
        }

        public IScheduledEventHandler CreateEventHandler(ScheduledEvent scheduledEvent)
        {
            switch (scheduledEvent.EventType)
            {
                case ScheduledEventType.ActivationReminder:
                    return new ActivationReminderEventHandler();
                case ScheduledEventType.LicenseValidityCheck:
                    // This handler resolves its services in its constructor, so creating it needs
                    // the IoC container to be set up already.
                    return new LicenseValidityCheckEventHandler();
                case ScheduledEventType.SystemBackupReminder:
                    return new SystemBackupReminderEventHandler();
                case ScheduledEventType.CloudCatalogBackup:
                    return new CloudCatalogBackupEventHandler();
            }

            throw new System.InvalidOperationException($"Unhandled Scheduled Event Type {scheduledEvent.EventType}");
        }
    }
}
