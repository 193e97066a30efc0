/*
 * Runs a maintenance pass that first fixes mismatched face templates and then regenerates clusters
 * and suggestions. While it runs, the application is locked and sleep is prevented. Both processes
 * report under the same task id. A finished run shows a completion alert, and a failed run shows
 * an error alert with the exception message. The finally block always restores sleep, unlocks the
 * application and completes the task.
 */
using MvvmCross;
using NLog;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Jobs.Process;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs;

public class RegenerateClustersAndSuggestionsJob : BaseJob, IJob
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();
    private readonly IPlatformServices platformServices;
    private readonly IApplicationManagerService applicationManagerService;
    private IDialogService dialogService;

    public RegenerateClustersAndSuggestionsJob()
    {
        platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        applicationManagerService = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
        dialogService = Mvx.IoCProvider.Resolve<IDialogService>();
    }

    public JobPriority Priority => JobPriority.VeryHigh;

    public async Task Execute(CancellationToken token)
    {
        logger.Debug("Execute() Begin.");

        applicationManagerService.LockApplication("REGENERATE_CLUSTERS_AND_SUSPECTS");
        var taskId = TaskReportingService.GetTaskId();
        try
        {
            TaskReportingService.ReportTextEvent(taskId, Strings.Task_Report_ShuttingDownServices, Strings.Task_Category_Other);
            platformServices.PreventSleep();

            //Run Fix Mismatched Face Templates job.
            var fixMismatchedTemplateProcess = Mvx.IoCProvider.Resolve<Jobs.Process.FixMismatchedFaceTemplatesProcess>();
            // Templates are fixed before clusters are rebuilt, so the regeneration works on
            // corrected templates.
            await fixMismatchedTemplateProcess.Execute(taskId, -1);

            //Run ReGenerate Clusters job.
            var regenerateClustersProcess = Mvx.IoCProvider.Resolve<Jobs.Process.RegenerateClustersAndSuggestionsProcess>();
            await regenerateClustersProcess.Execute(taskId, token);

            // A cancelled run shows no alert, but the finally block still unlocks the application.
            if (!token.IsCancellationRequested)
            {
                applicationManagerService.UnlockApplication();
                var dialogMsg = @Strings.Task_Report_RegenerateClustersCompleted;

                dialogService.DispatchAlertDialog(dialogMsg);
            }
        }
        catch (Exception exc)
        {
            // The exception is logged and shown to the user, not rethrown, so callers see the job
            // end normally.
            logger.Error(exc, "Unexpected error Upgrading Face Templates!");
            var dialogMsg = string.Format(
                @Strings.Task_Report_RegenerateClustersError, exc.Message);

            dialogService.DispatchAlertDialog(dialogMsg);
        }
        finally
        {
            logger.Debug("Face Template Upgrade job completed.");
            platformServices.RestoreSleep();
            // Repeats the unlock so that cancelled and failed runs also release the lock.
            applicationManagerService.UnlockApplication();

            //Make sure we flag task as completed so it can be cleaned up.
            TaskReportingService.TaskCompleted(taskId);
        }

        logger.Debug("Execute() End");
    }
}
