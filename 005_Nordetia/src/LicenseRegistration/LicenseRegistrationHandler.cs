/*
 * Handles the registration check event. When a valid license exists, the event is marked
 * completed. Otherwise the user gets a notification and the check is set to run again eight hours
 * later. The notification's action brings the main window to the front.
 */
using System;
using System.Threading.Tasks;
using ScheduledEventHandlers;
using EventScheduling;
using MvvmCross;
using App.Resources2;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace LicenseRegistration
{
    class LicenseRegistrationHandler : ScheduledEventHandlerBase
    {
        public override ScheduledEventType[] SupportedEventTypes()
        {
            return new ScheduledEventType[]
            {
                ScheduledEventType.RegistrationCheck
            };
        }

        /// <summary>
        /// Passed as the notification callback; it resolves the platform services only when invoked
        /// and finishes synchronously.
        /// </summary>
        private Task ActivateMainWindowAsync()
        {
            var platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
            platformServices.ActivateMainWindow();
            return Task.CompletedTask;
        }

        protected override Task<ScheduledEventResult> RunEventAsync(ScheduledEvent scheduledEvent)
        {
            var licenseManager = Mvx.IoCProvider.Resolve<ILicenseManagerService>();

            var result = new ScheduledEventResult();

            var hasValidLicense = licenseManager.IsValidLicenseAvailable();

            if (hasValidLicense)
            {
                Logger.Debug(TagThatPhoto.Common.Strings.DebugTrace_RegistrationCheckScheduledEvent_LicenseFound);
                result.SetCompleted(true);
            }
            else
            {
                var notificationService = Mvx.IoCProvider.Resolve<IUserNotificationService>();
                notificationService.ShowNotification(StringResources.ScheduledEvent_Registration_NotificationTitle, 
                    StringResources.ScheduledEvent_Registration_NotificationMessage, 
                    ActivateMainWindowAsync);

                // Completion stays false, with a new run time eight hours on; a check at 09:00
                // asks for 17:00 the same day.
                result.SetRunAt(DateTime.Now.AddHours(8));
            }

            return Task.FromResult(result);
        }

        /// <summary>
        /// Retry results carry only a run time ten minutes from now and are never marked completed.
        /// </summary>
        protected override ScheduledEventResult CreateRetryResult(ScheduledEvent scheduledEvent)
        {
            var retryResult = new ScheduledEventResult();
            retryResult.SetRunAt(DateTime.Now.AddMinutes(10));
            return retryResult;
        }
    }
}
