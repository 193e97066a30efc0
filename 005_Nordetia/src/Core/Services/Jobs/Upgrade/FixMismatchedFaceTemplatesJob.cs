/*
 * Runs a face-template upgrade while the application is locked and the device is kept awake. It
 * fixes mismatched templates for the target version, then logs any template versions that still
 * differ from the target. Next it regenerates clusters and suggestions and records an upgrade
 * marker. One task id ties both processes and the reporting calls together. The finally block
 * always restores sleep, unlocks the application and completes the task. A failure shows an alert
 * and is rethrown.
 */
using System;
using Nordetia.Core.Services.Jobs.Process;
using Nordetia.Repository.Models;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using System.Linq;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using static Upgrade.ScriptResourceExtension;
using Task = System.Threading.Tasks.Task;
using Nordetia.Core.Services.Resources;
using App.Resources2;

namespace Nordetia.Core.Services.Jobs.Upgrade
{
    public class FixMismatchedFaceTemplatesJob : BaseJob, IJob
    {
        private readonly IDbContextScopeFactory _dbContextScopeFactory;
        private readonly IFaceRecognitionApi _faceRecognitionApi;
        private readonly IApplicationManagerService _applicationManagerService;
        private readonly IUpgradeSettingsService _upgradeSettingsService;
        private readonly IPlatformServices _platformServices;
        private readonly IDialogService _dialogService;
        private readonly IFaceRecognitionService _faceRecognitionService;
        private readonly int _targetVersion;

        public static NLog.ILogger logger = LogManager.GetCurrentClassLogger();

        public JobPriority Priority => JobPriority.VeryHigh;

        /// <summary>
        /// Services come from the MvvmCross container here, so each must be registered before the
        /// job is constructed or resolution fails.
        /// </summary>
        public FixMismatchedFaceTemplatesJob(int _targetVersion)
        {
            _dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            _faceRecognitionApi = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
            _applicationManagerService = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
            _upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
            _platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
            _dialogService = Mvx.IoCProvider.Resolve<IDialogService>();
            _faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            // The parameter shares the field's name, so `this.` is what makes this assign the
            // field rather than the parameter to itself.
            this._targetVersion = _targetVersion;
        }

        public async Task Execute(CancellationToken token)
        {
            logger.Debug("|START| FixMismatchedFaceTemplatesJob");

            _applicationManagerService.LockApplication("Task #47: Fix Mismatched Face Templates Job");
            _platformServices.PreventSleep();

            var taskId = TaskReportingService.GetTaskId();
            // This is set only after the marker is written, so the success dialog appears only
            // when every step in the try block completed.
            bool isFixExecuted = false;

            try
            {
                var process = Mvx.IoCProvider.Resolve<FixMismatchedFaceTemplatesProcess>();
                await process.Execute(taskId, _targetVersion);

                // This only reads and logs template distributions; it changes no data.
                await CheckExistingStudentsTemplateDistribution(_targetVersion);

                var regenerateClusterProcess = Mvx.IoCProvider.Resolve<RegenerateClustersAndSuggestionsProcess>();
                // Only the regeneration process receives the cancellation token; the fix process
                // and the other steps run to completion regardless.
                await regenerateClusterProcess.Execute(taskId, token);
                logger.Debug("|STOP| FixMismatchedFaceTemplatesJob");

                // The marker is written last, so a failure in any earlier step leaves no marker
                // behind.
                await WriteUpdateMarker(@Resources.TaskScriptResources.Upgrade6_34_0LastUpdateMarker);
                isFixExecuted = true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Error executing p_FixFacialRecognitionTemplates");

                var description = String.Format(StringResources.Task_Report_RegenerateClustersError, e.Message);
                _dialogService.DispatchAlertDialog(description);

                // A bare rethrow keeps the original stack trace; the finally block still runs
                // before the exception reaches the caller.
                throw;
            }
            finally
            {
                TaskReportingService.ReportOngoingEvent(taskId, StringResources.Task_Report_ProcessCompletedSuccessfully, StringResources.Task_Category_Maintenance);

                _platformServices.RestoreSleep();
                _applicationManagerService.UnlockApplication();
                TaskReportingService.TaskCompleted(taskId);

                if (isFixExecuted)
                    _dialogService.DispatchAlertDialog(StringResources.Task_Report_FixMismatchedFaceTemplateProcessCompletedSuccessfully);
            }

            logger.Debug("|END| FixMismatchedFaceTemplatesJob");
        }

        /// <summary>
        /// This is an upsert by key inside one context scope. A new row records the current build
        /// number, while an existing row gets only its Value replaced and keeps its old build
        /// number. One SaveChangesAsync persists either branch.
        /// </summary>
        private async Task WriteUpdateMarker(string upgradeService)
        {
            using (var context = _dbContextScopeFactory.Create())
            {
                var marker = await _upgradeSettingsService.FindAsync(upgradeService);

                if (marker == null)
                {
                    marker = new UpgradeSetting()
                    {
                        Key = upgradeService,
                        Value = Upgrade6_34_0_PackageData,
                        BuildNumber = _platformServices.GetApplicationBuildNumber()
                    };
                    _upgradeSettingsService.Add(marker);
                }
                else
                {
                    marker.Value = Upgrade6_34_0_PackageData;
                    _upgradeSettingsService.Update(marker);
                }

                await context.SaveChangesAsync();
            }
        }

        private async Task CheckExistingStudentsTemplateDistribution(int targetVersion)
        {
            var res = await _faceRecognitionApi.GetTemplateDistribution();
            // For example, if distributions exist for versions 2 and 3 and the target is 3, only
            // version 2 is queried and logged below.
            var currentDistribution = res.GetFaceTemplateDistributions().Where(x => x.TemplateVersion != targetVersion).ToList();

            foreach (var versionDistribution in currentDistribution)
            {
                var oldVersionTemplateDistribution = await _faceRecognitionApi.GetTemplateDistribution(versionDistribution.TemplateVersion);
                // The face entries are joined with a tab so that the whole list goes into a single
                // Info log entry per leftover version.
                var formattedFacesList = string.Join("	", oldVersionTemplateDistribution.Faces);
                logger.Info($"El template versionado {versionDistribution.TemplateVersion} ha sido encontrado en estudiantes con los siguientes legajos y sedes.\n" +
                                               $"{formattedFacesList}");
            }
        }
    }
}
