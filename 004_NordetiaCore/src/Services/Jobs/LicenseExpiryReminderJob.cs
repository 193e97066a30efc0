/*
 * Shows a license-expired alert with a link to the plans page once a day. Each run asks the
 * license manager whether the license has expired and, if so, works out how many days ago that
 * was. It then picks the message by license type and asks the dialog service to show it. Clicking
 * the link opens the URL through the platform services. The next run is always set to one day
 * after the current time, whatever the outcome.
 */
using MvvmCross;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs;

/// <summary>
/// This job checks to see if the licence has expired. If it has, we remind the user. 
/// This would normally be run on application open or close, but we don't seem
/// to be able to invoke that reliably. So we are using a CronJob.
/// </summary>
public class LicenseExpiryReminderJobData
{
}

public class LicenseExpiryReminderJob : PersistentJob<LicenseExpiryReminderJobData>, IRecurringJob
{
    private ILicenseManagerService licenseManagerService;
    private IPlatformServices platformServices;
    private IDialogService dialogService;

    public override JobPriority Priority => JobPriority.Normal;

    public LicenseExpiryReminderJob(long scheduledJobId) : base(scheduledJobId, "UpdateCheckJob")
    {
        licenseManagerService = Mvx.IoCProvider.Resolve<ILicenseManagerService>();
        platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        dialogService = Mvx.IoCProvider.Resolve<IDialogService>();
    }

    public override Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
    {
        if (licenseManagerService.IsLicenseExpired())
        {
            var expiryDate = licenseManagerService.GetLicenseExpiryDate();
            // This relies on an expiry date being available whenever the license reports as
            // expired. Example: an expiry at midnight three days before today gives 3 whole days,
            // plus 1, so 4.
            var daysAgo = (int)(DateTime.Today - expiryDate!.Value).TotalDays + 1;

            // Link click handler: the dialog passes the link as an object, which is turned into a
            // string and opened externally; returning true reports the click as handled.
            Func<object, bool> hyperlinkCallback = (o) =>
            {
                platformServices.LaunchExternalUrl(o.ToString());
                return true;
            };

            // Evaluation licenses get their own wording, Full and Lite share one message, and any
            // other type shows nothing.
            switch (licenseManagerService.GetLicenseType())
            {
                case LicenseType.Evaluation:
                    dialogService.DispatchAlertDialog(string.Format(Strings.Dialog_LicenseExpiredEval, daysAgo),
                        Strings.Dialog_LicenseExpiredTitle,
                        "https://www.photo-vendor.example/plans",
                        Strings.Dialog_LicenseExpiredLinkText,
                        Strings.Dialog_LicenseExpiredHelpLabel,
                        hyperlinkCallback);
                    break;
                case LicenseType.Full:
                case LicenseType.Lite:
                    dialogService.DispatchAlertDialog(string.Format(Strings.Dialog_LicenseExpired, daysAgo),
                        Strings.Dialog_LicenseExpiredTitle,
                        "https://www.photo-vendor.example/plans",
                        Strings.Dialog_LicenseExpiredLinkText,
                        Strings.Dialog_LicenseExpiredHelpLabel,
                        hyperlinkCallback);
                    break;
                default:
                    break;
            }
        }
        return Task.CompletedTask;
    }

    public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
    {
        // The success flag is ignored, so failed and successful runs are both retried one day
        // later in local time.
        return DateTime.Now.AddDays(1);
    }
}
