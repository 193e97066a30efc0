/*
 * Writes a catalog snapshot on a weekly cycle and retries sooner when it cannot run. HandleEvent
 * starts from a seven-day next trigger. It shortens that to twelve hours when the backup is
 * switched off or no target folder is set, and to six hours when the snapshot call reports false.
 * An exception thrown from HandleEvent gets six hours through OnEventFailure.
 */
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services;
using Nordetia.Repository.Models;

namespace Nordetia.Core.ScheduledEvents
{
    /// <summary>
    /// Handles the CloudCatalogBackup scheduled event. Each time it fires the
    /// handler writes a fresh on-site catalog snapshot (when the user has
    /// enabled it) and reschedules itself for the next cycle.
    /// </summary>
    class CloudCatalogBackupEventHandler : ScheduledEventHandlerBase
    {
        public CloudCatalogBackupEventHandler() : base("CloudCatalogBackupEventHandler")
        {
        }

        public override ScheduledEventType[] HandlesEventTypes =>
            new ScheduledEventType[] { ScheduledEventType.CloudCatalogBackup };

        protected override async Task<ScheduledEventExecutionResult> HandleEvent(ScheduledEvent scheduledEvent)
        {
            // Seven days is the interval for a successful write, and every early return below
            // overrides it. ShouldDeactivate is never set, so every result here keeps the event
            // active.
            var result = new ScheduledEventExecutionResult
            {
                NextTriggeredOn = DateTime.Now.AddDays(7)
            };

            var settings = MvvmCross.Mvx.IoCProvider.Resolve<ISystemSettingsService>();

            if (!settings.GetCloudCatalogBackupEnabled())
            {
                logger.Debug("On-site catalog backup is disabled; skipping");
                result.NextTriggeredOn = DateTime.Now.AddHours(12);
                return result;
            }

            // The folder is only checked for presence here, since WriteCatalogSnapshotAsync takes
            // no arguments. Null, empty and whitespace-only values all count as missing.
            var folder = settings.GetOnsiteCatalogBackupFolder();
            if (string.IsNullOrWhiteSpace(folder))
            {
                logger.Debug("On-site catalog backup has no target folder; skipping");
                result.NextTriggeredOn = DateTime.Now.AddHours(12);
                return result;
            }

            var backup = MvvmCross.Mvx.IoCProvider.Resolve<ICloudCatalogBackupService>();
            bool ok = await backup.WriteCatalogSnapshotAsync();
            // A false result is logged and retried in six hours rather than seven days. An
            // exception from the call skips this and goes to OnEventFailure instead.
            if (!ok)
            {
                logger.Warn("On-site catalog backup failed");
                result.NextTriggeredOn = DateTime.Now.AddHours(6);
            }

            return result;
        }

        protected override ScheduledEventExecutionResult OnEventFailure(ScheduledEvent scheduledEvent)
        {
            return new ScheduledEventExecutionResult { NextTriggeredOn = DateTime.Now.AddHours(6) };
        }
    }
}
