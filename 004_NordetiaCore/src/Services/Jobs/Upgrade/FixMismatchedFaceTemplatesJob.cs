/*
 * Runs a one-off upgrade that brings stored face templates to a single target version and then
 * rebuilds clusters and suggestions. The constructor pulls every collaborator from the MvvmCross
 * container. Execute locks the app and keeps the device awake, runs the fix process, logs faces
 * still on other template versions, runs the regeneration process and records a completion
 * setting. The finally block reports the task, restores sleep and unlocks the app on both success
 * and failure, while the success popup appears only when every step finished.
 */
using MvvmCross;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs.Process;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs.Upgrade
{
    public class FixMismatchedFaceTemplatesJob : BaseJob, IJob
    {
        // Services
        private readonly IDbContextScopeFactory dbContextScopeFactory;
        private readonly IFaceRecognitionApi faceRecognitionApi;
        private readonly IApplicationManagerService applicationManagerService;
        private readonly IUpgradeSettingsService upgradeSettingsService;
        private readonly IPlatformServices platformService;
        private readonly IDialogService dialogService;
        private readonly IFaceRecognitionService faceRecognitionService;
        /// <summary>
        /// Version every face template should end on; it is passed to the fix process and used by
        /// CheckTemplateDistribution to pick out the versions that differ.
        /// </summary>
        private readonly int targetVersion;

        // Job Properties
        public JobPriority Priority => JobPriority.VeryHigh;

        // Logger
        public static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// All services are resolved here rather than in Execute, so they must be registered in the
        /// container before the job is constructed.
        /// </summary>
        public FixMismatchedFaceTemplatesJob(int _targetVersion)
        {
            dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            faceRecognitionApi = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
            applicationManagerService = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
            upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
            platformService = Mvx.IoCProvider.Resolve<IPlatformServices>();
            dialogService = Mvx.IoCProvider.Resolve<IDialogService>();
            faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            targetVersion = _targetVersion;
        }

        // Execute Job
        public async Task Execute(CancellationToken token)
        {
            logger.Debug($"Execute:: Starting");

            // Prevent Launching Other Process
            applicationManagerService.LockApplication("FIX_MISMATCHED_FACE_TEMPLATES");

            // Prevent Device from Sleeping
            platformService.PreventSleep();

            // Task Reporting
            int taskId = TaskReportingService.GetTaskId();
            // Set only as the last step of the try block, so the success dialog in finally appears
            // only when the fix, the check, the regeneration and the setting update all completed.
            bool displayPopupMsg = false;
            try
            {
                var fixMismatchedFaceTemplateProcess = Mvx.IoCProvider.Resolve<FixMismatchedFaceTemplatesProcess>();
                await fixMismatchedFaceTemplateProcess.Execute(taskId, this.targetVersion);

                // Check all face templates are same version
                await CheckTemplateDistribution(this.targetVersion);

                // regenerate clusters and suggestions
                var regenerateClustersAndSuggestionsProcess = Mvx.IoCProvider.Resolve<RegenerateClustersAndSuggestionsProcess>();
                // Regeneration runs after the fix so that clusters are built from the updated
                // templates; only this step receives the cancellation token.
                await regenerateClustersAndSuggestionsProcess.Execute(taskId, token);

                logger.Debug($"Fix mismatched face template job completed.");
                // The key is a fixed string that does not depend on targetVersion, so every run
                // marks the same upgrade as done.
                await UpdateFixMismatchedFaceTemplateSetting($"FIX_MISMATCHED_FACE_TEMPLATES_MAY2024");
                displayPopupMsg = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unexpected error fixing mismatched face templates!");
                var dialogMsg = string.Format(Strings.Task_Report_RegenerateClustersError, ex.Message);
                dialogService.DispatchAlertDialog(dialogMsg);
                // Rethrown after the alert so the caller still sees the failure; the finally block
                // runs first.
                throw;
            }
            finally
            {
                TaskReportingService.ReportOngoingEvent(taskId, Strings.Task_Report_ProcessCompletedSuccessfully, Strings.Task_Category_Other);
                
                // Allow Device to Sleep
                platformService.RestoreSleep();

                // Re-Enable Navigation to Another View
                applicationManagerService.UnlockApplication();

                TaskReportingService.TaskCompleted(taskId);

                if (displayPopupMsg)
                {
                    dialogService.DispatchAlertDialog(Strings.Task_Report_FixMismatchedFaceTemplateProcessCompletedSuccessfully);
                }
            }

            logger.Debug($"Execute:: Completed");
        }

        /// <summary>
        /// Upserts the setting inside one DbContext scope. A missing key gets a new row stamped
        /// with the current build number, while an existing row only has its Value changed and
        /// keeps its build number. Neither Add nor Update is persisted until SaveChangesAsync runs.
        /// </summary>
        private async Task UpdateFixMismatchedFaceTemplateSetting(string upgradeService)
        {
            using (var dbContextScope = this.dbContextScopeFactory.Create())
            {
                UpgradeSetting settings = await upgradeSettingsService.FindAsync(upgradeService);

                if (settings == null)
                {
                    settings = new UpgradeSetting
                    {
                        Key = upgradeService,
                        Value = "Completed",
                        BuildNumber = this.platformService.GetApplicationBuildNumber()
                    };
                    upgradeSettingsService.Add(settings);
                }
                else
                {
                    settings.Value = "Completed";
                    upgradeSettingsService.Update(settings);
                }
                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Diagnostic only: it changes no data and throws nothing of its own. For example, with
        /// target 4 and a distribution listing versions 3 and 4, one extra call fetches version 3
        /// and logs its faces as a comma-separated list. If every template already matches, nothing
        /// is logged.
        /// </summary>
        private async Task CheckTemplateDistribution(int targetVersion)
        {
            var templateDistribution = await this.faceRecognitionApi.GetTemplateDistribution();
            var distributions = templateDistribution.GetFaceTemplateDistributions().Where(x => x.TemplateVersion != targetVersion).ToList();
            foreach (var d in distributions)
            {
                var selectedTemplate = await this.faceRecognitionApi.GetTemplateDistribution(d.TemplateVersion);
                string diffUsers = string.Join(",", selectedTemplate.Faces);
                logger.Info($"CheckTemplateDistribution::Faces from Template v{d.TemplateVersion}: {diffUsers}");
            }
        }
    }
}
