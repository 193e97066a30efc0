/*
 * A recurring job that checks whether the license has expired and, if it has, shows an alert
 * dialog with a help link. The dialog message is formatted with the number of days since expiry.
 * Evaluation licenses get their own message text, while personal and commercial licenses share
 * another. Each run schedules the next one a day later.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Resources2;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.Licensing;
using Nordetia.Logging;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Empty payload type for the PersistentJob generic parameter; the job stores no data of its
    /// own.
    /// </summary>
    public class LicenseExpiryReminderJobData
    {
    }

    public class LicenseExpiryReminderJob : PersistentJob<LicenseExpiryReminderJobData>, IRecurringJob {
        
        public override JobPriority Priority => JobPriority.Normal;

        private ILicenseManagerService _licenseManagerService;

        private Platform.IPlatformServices _platformService;

        private Platform.IDialogService _dialogService;

        public override Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
        {
            var isLicenseExpired = _licenseManagerService.IsLicenseExpired();
            if (isLicenseExpired)
            {
                var expiryDate = _licenseManagerService.GetLicenseExpiryDate().Value;
                var daysSinceExpired = DateTime.Today - expiryDate;
                // The day of expiry counts as day one. With an expiry date two days before today,
                // TotalDays is 2 and the message shows 3. The cast truncates any fraction left by
                // a time-of-day part in the expiry date.
                var numDaysExpired = (int)daysSinceExpired.TotalDays + 1;
                // Callback for the dialog's help action: it turns the object it receives into a
                // string, opens that as an external URL and returns true.
                Func<object, bool> onGetHelpText = (s) =>
                {
                    _platformService.LaunchExternalUrl(s.ToString());
                    return true;
                };
                // License types other than the three listed match no case, so no dialog is shown
                // for them.
                switch (_licenseManagerService.GetLicenseType())
                {
                    case LicenseType.Evaluation:
                        _dialogService.DispatchAlertDialog(string.Format(StringResources.Dialog_LicenseExpiredEval, numDaysExpired),
                            StringResources.Dialog_LicenseExpiredTitle, LogMessage.Common_External_Link_Help,
                            StringResources.Dialog_LicenseExpiredLinkText,
                            StringResources.Dialog_LicenseExpiredHelpLabel, onGetHelpText);
                        break;

                    case LicenseType.Personal:
                    case LicenseType.Commercial:
                        _dialogService.DispatchAlertDialog(string.Format(StringResources.Dialog_LicenseExpired, numDaysExpired),
                            StringResources.Dialog_LicenseExpiredTitle, LogMessage.Common_External_Link_Help, StringResources.Dialog_LicenseExpiredLinkText,
                            StringResources.Dialog_LicenseExpiredHelpLabel, onGetHelpText);
                        break;
                }
            }

            return Task.CompletedTask;
        }

        public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
        {
            // The next run is one day after the current time, whether or not the last attempt
            // succeeded.
            return DateTime.Now.AddDays(1);
        }
    }

}
