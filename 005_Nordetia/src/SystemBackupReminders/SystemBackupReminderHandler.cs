/*
 * Reminds the user to make a system backup once the last one is old enough, and reschedules itself
 * on every run. RunEventAsync reads the last backup time from ISystemSettingsService and returns
 * the next run time. It shows a notification only when the backup is overdue. Tapping that
 * notification opens the backup export workspace and then brings the main window forward.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using App.Resources2;
using EventScheduling;
using MvvmCross;
using MvvmCross.Localization;
using NLog;
using ScheduledEventHandlers;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace SystemBackupReminders
{
    internal class SystemBackupReminderHandler : ScheduledEventHandlerBase
    {
        public SystemBackupReminderHandler() : base(nameof(SystemBackupReminderHandler))
        {
        }

        /// <inheritdoc />
        public override ScheduledEventType[] SupportedEventTypes => new []{ScheduledEventType.SystemBackupReminder};

        /// <inheritdoc />
        protected override Task<ScheduledEventResult> RunEventAsync(ScheduledEvent scheduledEvent)
        {
            var svc = Mvx.IoCProvider.Resolve<ISystemSettingsService>();

            var result = new ScheduledEventResult();
            var dt = svc.GetLastSystemBackupDateTime();
            if (!dt.HasValue)
            {
                Logger.Debug("No last backup date. Setting repeat in 30 days.");
                result.SetRunAt(DateTime.Now.AddDays(30));
            }
            else if (dt.Value > DateTime.Today.AddDays(1).AddDays(-30))
            {
                Logger.Debug("Last backup date=" + dt.Value.ToString("yy-MM-dd") + ". Setting repeat in 30 days after that.");
                // A backup counts as recent if it falls after the start of the day 29 days ago.
                // With today as 10 June, a backup on 20 May 15:00 is recent, so the next run is 20
                // June 15:00.
                result.SetRunAt(dt.Value.AddDays(31));
            }
            else
            {
                var platformSvc = Mvx.IoCProvider.Resolve<IUserNotificationService>();
                platformSvc.ShowNotification(StringResources.SystemBackupReminder_Notification_Title, StringResources.SystemBackupReminder_Notification_Message,
                    () => OpenWorkspaceAsync());
                // While the backup stays overdue, the reminder repeats every 12 hours.
                result.SetRunAt(DateTime.Now.AddHours(12));
            }
            return Task.FromResult(result);
        }

        /// <inheritdoc />
        protected override ScheduledEventResult CreateRetryResult(ScheduledEvent scheduledEvent)
        {
            var result = new ScheduledEventResult();
            // After a failed run, the check is tried again in 10 minutes.
            result.SetRunAt(DateTime.Now.AddMinutes(10));
            return result;
        }
        private async Task OpenWorkspaceAsync()
        {
            var platformSvc = Mvx.IoCProvider.Resolve<IPlatformServices>();
            await platformSvc.NavigateToWorkspace(Strings.ExportSystemBackup_Title);

            platformSvc.ActivateMainWindow();
        }
    }
}
