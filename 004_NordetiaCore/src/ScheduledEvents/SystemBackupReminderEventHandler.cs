/*
 * Reminds the user to back up the system when the last recorded backup is too old. HandleEvent
 * reads the last backup time from the system settings service. With a recent backup it schedules
 * itself 31 days after that backup; with an old one it raises a notification and comes back in 12
 * hours. Clicking the notification opens the settings workspace and brings the main window
 * forward. An exception thrown from HandleEvent gets a ten-minute retry.
 */
using System;
using System.Threading.Tasks;
using Nordetia.Core.Resources;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.ScheduledEvents
{
    class SystemBackupReminderEventHandler: ScheduledEventHandlerBase
    {
        public SystemBackupReminderEventHandler(): base("ActivationReminderEventHandler")
        {
            
        }

        public override ScheduledEventType[] HandlesEventTypes =>
            new ScheduledEventType[] { ScheduledEventType.SystemBackupReminder };

        /// <summary>
        /// Navigation is awaited before the window is activated, so the settings workspace is in
        /// place when the window appears.
        /// </summary>
        private async Task HandleScheduledEventInteraction()
        {
            var platformServices = MvvmCross.Mvx.IoCProvider.Resolve<IPlatformServices>();
            await platformServices.NavigateToWorkspace("SettingsViewModel");
            platformServices.ActivateMainWindow();
        }

        protected override Task<ScheduledEventExecutionResult> HandleEvent(
            ScheduledEvent scheduledEvent)
        {
            var systemSettingsService = MvvmCross.Mvx.IoCProvider.Resolve<ISystemSettingsService>();
            // ShouldDeactivate is never set, so every outcome keeps the reminder active.
            var result = new ScheduledEventExecutionResult();
            DateTime? lastBackup = systemSettingsService.GetLastSystemBackupDateTime();

            // With no recorded backup nothing is shown and the reminder comes back in 30 days.
            if (!lastBackup.HasValue)
            {
                logger.Debug($"System Backup reminder: Last Backup time was not set or valid");
                result.NextTriggeredOn = DateTime.Now.AddDays(30);
            }
            else
            {
                // The cutoff is midnight 29 days before today. A backup 20 days ago counts as
                // recent, and the next run is set 31 days after it, about 11 days from now. A
                // backup 30 days ago is old and triggers the notification. Since any recent backup
                // is after the cutoff, adding 31 days always lands more than two days past today's
                // midnight.
                if (lastBackup > DateTime.Today.AddDays(1).AddDays(-30))
                {
                    logger.Debug($"System Backup reminder: Last Backup performed on {lastBackup.Value.ToString("f")}");
                    //Schedule the next to trigger 31 days after the last backup
                    result.NextTriggeredOn = lastBackup.Value.AddDays(31);
                }
                else
                {
                    var userNotificationService = MvvmCross.Mvx.IoCProvider.Resolve<IUserNotificationService>();

                    userNotificationService.ShowNotification(
                        Strings.SystemBackupReminder_Notification_Title,
                        Strings.SystemBackupReminder_Notification_Message,
                        HandleScheduledEventInteraction);
                    //Go back to normal with reminder in 12 hrs

                    result.NextTriggeredOn = DateTime.Now.AddHours(12);
                }
            }

            return Task.FromResult(result);
        }

        protected override ScheduledEventExecutionResult OnEventFailure(ScheduledEvent scheduledEvent)
        {
            // Retry ten minutes after an exception.
            return new ScheduledEventExecutionResult { NextTriggeredOn = DateTime.Now.AddMinutes(10) };
        }
    }
}
