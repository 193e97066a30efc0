using App.Resources2;
using MvvmCross;
using System;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Runs as a recurring persisted job; when an update is found the user is asked once per run
    /// whether to open the installer download.
    /// </summary>
    public class UpdateCheckJob : PersistentJob<UpdateCheckJobData>
    {
        private readonly IUpdateService _updateService;
        private readonly IPlatformServices _platformServices;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Implement this to execute the job
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public override async System.Threading.Tasks.Task ExecuteRecurringJob(ScheduledJob job, System.Threading.CancellationToken token)
        {
            var updateAvailable = await _updateService.IsUpdateAvailable();
            // A null result means the check could not decide, and it is treated the same as no
            // update, so no dialog is shown.
            if (updateAvailable ?? false)
            {
                // This blocks on the installer URL, so the job thread waits here until it is known
                // and the dialog always gets a resolved link.
                var downloadUrl = _updateService.GetLatestInstallerUrl().Result; // run synchronously because we're in a background thread
                _dialogService.ConfirmDialogYesNo(
                    StringResources.UpdateCheckDialog_NewVersion_Body,
                    StringResources.UpdateCheckDialog_NewVersion_Title,
                    (DialogResult result) => {
                        // The download opens only on an explicit Yes; any other answer leaves the
                        // job finished with nothing launched.
                        if (result == DialogResult.Yes)
                        {
                            _platformServices.LaunchExternalUrl(downloadUrl);
                        }
                    });
            }
        }

        /// <summary>
        /// Returns the priority of the job, The higher the value, the higher the priority
        /// </summary>
        public override JobPriority Priority { get { return JobPriority.Normal; } }

        /// <summary>
        /// Get's the date of the next scheduled execution
        /// </summary>
        public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
        {
            // A failed check retries after one hour instead of waiting a full day, for example a
            // failure at 09:00 retries at 10:00.
            if (lastAttemptWasSuccessful)
            {
                // just checked, so check again in 24 hours
                return DateTime.Now.AddDays(1);
            }
            else
            {
                // check didn't run successfully, so check again in an hour
                return DateTime.Now.AddHours(1);
            }
        }
    }
}
