/*
 * Regenerates face clusters and suggestions as one reported task while the application is locked.
 * Execute locks the app, stops the system from sleeping, and runs a template-fixing process and
 * then the regeneration process under a single task id. On success without cancellation it unlocks
 * the app and shows a completion alert, and on an exception it shows an error alert instead. The
 * finally block always restores sleep, unlocks the app and closes the task, whatever the outcome.
 */
using App.Resources2;
using MvvmCross;
using NLog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Services.Jobs.Process;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Api;

namespace Nordetia.Core.Services.Jobs
{
    public class RegenerateClustersAndSuggestionsJob : BaseJob, IJob
    {
        private readonly IPlatformServices _platformServices;
        private readonly IApplicationManagerService _userLoginService;
        /// <summary>
        /// Shared by every instance and assigned once in the static constructor at the end of the
        /// class.
        /// </summary>
        private static readonly ILogger _logger;
        private IDialogService _dialogService;
        private FaceRecognitionChangeProcessorStateArgs _faceRecognitionChangeProcessorStateArgs;
        public JobPriority Priority
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return JobPriority.VeryHigh;
            }
        }

        /// <summary>
        /// Resolves its services from the MvvmCross container, so they must be registered before
        /// the job is created.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RegenerateClustersAndSuggestionsJob() : base()
        {
            _platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
            _userLoginService = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
            _dialogService = Mvx.IoCProvider.Resolve<IDialogService>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public async Task Execute(CancellationToken token)
        {
            _logger.Debug("Entering RegenerateClustersJob::Execute");
            _userLoginService.LockApplication(StringResources.ApplicationLockContext_RegenerateClustersAndSuggestions);

            // This id ties the start event, both processes and the closing TaskCompleted call to
            // the same reported task.
            var taskId = TaskReportingService.GetTaskId();
            try
            {
                TaskReportingService.ReportTextEvent(taskId, StringResources.Task_Report_ShuttingDownServices, StringResources.Task_Category_Regenerate);

                // Paired with RestoreSleep in the finally block, so sleep is re-enabled after
                // success, cancellation or failure.
                _platformServices.PreventSleep();

                var fixMismatchedFaceTemplatesProcess = Mvx.IoCProvider.Resolve<FixMismatchedFaceTemplatesProcess>();
                // Runs before regeneration and is given no cancellation token, so a cancel request
                // can only stop the second process.
                await fixMismatchedFaceTemplatesProcess.Execute(taskId);

                var regenerateClustersAndSuggestionsProcess = Mvx.IoCProvider.Resolve<RegenerateClustersAndSuggestionsProcess>();
                await regenerateClustersAndSuggestionsProcess.Execute(taskId, token);

                // On cancellation no alert is shown, but the finally block still unlocks the app
                // and completes the task.
                if (!token.IsCancellationRequested)
                {
                    _userLoginService.UnlockApplication();

                    string resultMessage = StringResources.Task_Report_RegenerateClustersCompleted;
                    if (_faceRecognitionChangeProcessorStateArgs?.State == FaceRecognitionChangeProcessorState.Error)
                    {
                        resultMessage = string.Format(StringResources.Task_Report_RegenerateClustersError, _faceRecognitionChangeProcessorStateArgs.ErrorMessage);
                    }
                    _dialogService.DispatchAlertDialog(resultMessage);
                }
            }
            catch (Exception e)
            {
                // The exception is not re-thrown, so the caller of Execute sees a normal
                // completion and the user sees the message in an alert.
                _logger.Error(e, "Unhandled exception in RegenerateClustersJob");
                string errorMessage = string.Format(StringResources.Task_Report_RegenerateClustersError, e.Message);
                _dialogService.DispatchAlertDialog(errorMessage);
            }
            finally
            {
                _logger.Debug("RegenerateClustersJob:: finally");
                _platformServices.RestoreSleep();
                _userLoginService.UnlockApplication();
                TaskReportingService.TaskCompleted(taskId);
            }

            _logger.Debug("Exiting RegenerateClustersJob::Execute");
        }
        [MethodImpl(MethodImplOptions.NoInlining)]

        static RegenerateClustersAndSuggestionsJob()
        {
            _logger = LogManager.GetCurrentClassLogger();
        }
    }
}
