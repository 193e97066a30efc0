/*
 * Picks the handler for a scheduled event by its EventType and creates a new handler instance on
 * each call. ActivationReminder gets LicenseRegistrationHandler, LicenseValidityCheck gets
 * LicenseReminderHandler, and SystemBackupReminder gets SystemBackupReminderHandler.
 */
using System;
using Nordetia.Core.ScheduledEvents;
using Nordetia.Core.Services;
using Nordetia.Repository.Models;

namespace Nordetia.Core.ScheduledEvents
{
    public class ScheduledEventHandlerFactory : ServiceBase, IScheduledEventHandlerFactory
    {
        public IScheduledEventHandler CreateEventHandler(ScheduledEvent scheduledEvent)
        {
            switch (scheduledEvent.EventType)
            {
                case ScheduledEventType.ActivationReminder:
                    return new LicenseRegistration.LicenseRegistrationHandler();
                case ScheduledEventType.LicenseValidityCheck:
                    return new LicenseReminders.LicenseReminderHandler();
                case ScheduledEventType.SystemBackupReminder:
                    return new SystemBackupReminders.SystemBackupReminderHandler();
                default:
                    // Any event type without a case above throws rather than returning null, so
                    // callers get either a handler or an exception.
                    throw new InvalidOperationException( $"Unknown scheduled event type '{scheduledEvent.EventType}.");
            }
        }
    }
}
