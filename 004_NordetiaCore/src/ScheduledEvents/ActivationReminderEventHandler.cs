/*
 * Reminds the user to activate the product while no valid license exists. HandleEvent asks the
 * license manager whether a valid license is present. If one is, it marks the event for
 * deactivation. Otherwise it raises a user notification, whose click brings the main window
 * forward, and asks to run again eight hours later. An exception thrown from HandleEvent instead
 * gets a ten-minute retry through OnEventFailure, and the base class stores whichever result comes
 * back.
 */
using System;
using System.Threading.Tasks;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.ScheduledEvents
{
    class ActivationReminderEventHandler: ScheduledEventHandlerBase
    {
        public ActivationReminderEventHandler(): base("ActivationReminderEventHandler")
        {
            
        }

        public override ScheduledEventType[] HandlesEventTypes =>
            new ScheduledEventType[] {ScheduledEventType.ActivationReminder};

        /// <summary>
        /// Callback for a click on the notification. It does its work synchronously and returns an
        /// already completed task.
        /// </summary>
        private Task HandleScheduledEventInteraction()
        {
            var platformServices = MvvmCross.Mvx.IoCProvider.Resolve<IPlatformServices>();
            platformServices.ActivateMainWindow();
            return Task.CompletedTask;
        }

        protected override Task<ScheduledEventExecutionResult> HandleEvent(
            ScheduledEvent scheduledEvent)
        {
            var licensingService = MvvmCross.Mvx.IoCProvider.Resolve<ILicenseManagerService>();
            var result = new ScheduledEventExecutionResult();

            //When this event was scheduled, there was no valid license to reference.
            //It is possible we don't need this reminder anymore (if a license was added at once point)
            if (licensingService.IsValidLicenseAvailable())
            {
                logger.Debug($"ActivationReminder determined that a license is available. No notification necessary..");
                // NextTriggeredOn stays null here, so the reminder is switched off rather than
                // rescheduled.
                result.ShouldDeactivate = true; 
            }
            else
            {
                var userNotificationService = MvvmCross.Mvx.IoCProvider.Resolve<IUserNotificationService>();
                userNotificationService.ShowNotification(Strings.ScheduledEvent_Registration_NotificationTitle,
                    Strings.ScheduledEvent_Registration_NotificationMessage,
                    HandleScheduledEventInteraction);
                // This is counted from the time of this run: a run at 09:15 comes back at 17:15.
                // ShouldDeactivate keeps its default of false, so the event stays active.
                result.NextTriggeredOn = DateTime.Now.AddHours(8); 
            }

            return Task.FromResult(result);
        }

        protected override ScheduledEventExecutionResult OnEventFailure(ScheduledEvent scheduledEvent)
        {
            // Retry ten minutes after an exception. This result sets no EventData.
            return new ScheduledEventExecutionResult { NextTriggeredOn = DateTime.Now.AddMinutes(10) };
        }
    }
}
