/*
 * Once a day, checks for a newer version. When one is available, it shows a yes/no dialog whose
 * Yes answer opens the latest installer URL through the platform services. An unsuccessful check
 * is retried after an hour.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
	public class UpdateCheckJobData { }

	public class UpdateCheckJob : PersistentJob<UpdateCheckJobData>
	{
		private IUpdateService updateService;
		private IPlatformServices platformServices;
        private IDialogService dialogService;


        public override JobPriority Priority => JobPriority.Normal;

		public UpdateCheckJob(long scheduledJobId) : base(scheduledJobId, "UpdateCheckJob") {
			this.updateService = Mvx.IoCProvider.Resolve<IUpdateService>();
			this.platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
            this.dialogService = Mvx.IoCProvider.Resolve<IDialogService>();
        }

		public async override Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
		{
			var updateAvailable = await this.updateService.IsUpdateAvailable();
			// Only a result equal to true shows the dialog; otherwise the run ends without user
			// interaction.
			if (updateAvailable == true)
			{
				var installerUrl = this.updateService.GetLatestInstallerUrl().Result;
                // The callback runs when the user answers; any answer other than Yes leaves the
                // URL unused.
                Action<DialogResult> clickHandler = result =>
                {
                    if (result == DialogResult.Yes)
                    {
                        this.platformServices.LaunchExternalUrl(installerUrl);
                    }
                };
                this.dialogService.ConfirmDialogYesNo(Resources.Strings.UpdateCheckDialog_NewVersion_Body, "Tag That Photo", clickHandler);
            }
		}

		public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful) {
			if (lastAttemptWasSuccessful)
				return DateTime.Now.AddDays(1);
			else
				return DateTime.Now.AddHours(1);
		}
	}

}
