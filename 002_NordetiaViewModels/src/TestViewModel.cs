/*
 * A developer test workspace whose commands exercise dialogs, job-queue priorities, notifications,
 * license expiry scheduled events and metadata test runs. Most commands are created on first
 * access, cached in a backing field, and delegate to an injected service or a private method. The
 * license commands open a database context scope, query LicenseValidityCheck scheduled events and
 * save before the scope ends. The two metadata test commands run a test and report its counts, or
 * any exception, in an alert dialog.
 */
using MvvmCross.Commands;
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Nordetia.Core;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Jobs.Test;
using Nordetia.Repository.Models;
using Nordetia.Core.ScheduledEvents;
using Nordetia.Core.Services.Entities;
using Nordetia.ViewModels.Test;
using System.Threading;
using System.IO;
using Nordetia.Core.Services.Imaging;
using Zejji.Entity;

namespace Nordetia.ViewModels
{
    public class TestViewModel : WorkspaceViewModel
    {
        #region ServiceDependencies
        private IDialogService dialogService;
        private IBackgroundJobManagerService backgroundJobManager;
        private IJobQueue jobQueue;
        private IUserNotificationService userNotificationService;
        private IScheduledEventHandlerFactory scheduledEventHandlerFactory;
        private IScheduledEventsService scheduledEventsService;
        #endregion

        #region Commands
        private MvxCommand showFolderPickerDialog;
        public MvxCommand ShowFolderPickerDialogCommand => showFolderPickerDialog ??
            (showFolderPickerDialog = new MvxCommand(ShowFolderPickerDialog));
        private MvxCommand showWelcomeDialog;
        public MvxCommand ShowWelcomeDialogCommand => showWelcomeDialog ??
            (showWelcomeDialog = new MvxCommand(ShowWelcomeDialog));

        /// <summary>
        /// This command is not cached like the others, so each get returns a new MvxCommand
        /// instance.
        /// </summary>
        public MvxCommand<string> ShowMessageBoxCommand =>
            new MvxCommand<string>(s => ShowMessageBox(s));

        private MvxCommand pauseJobManagerCommand;
        /// <summary>
        /// Pause and resume share one service method: true pauses and false resumes.
        /// </summary>
        public MvxCommand PauseJobManagerCommand => pauseJobManagerCommand ??
            (pauseJobManagerCommand = new MvxCommand(() => backgroundJobManager.Pause(true)));

        private MvxCommand resumeJobManagerCommand;
        public MvxCommand ResumeJobManagerCommand => resumeJobManagerCommand ??
            (resumeJobManagerCommand = new MvxCommand(() => backgroundJobManager.Pause(false)));

        private MvxCommand enqueueLowPriorityJob;
        /// <summary>
        /// Each execution enqueues a new job instance. Running the three enqueue commands in
        /// different orders shows how the queue orders priorities.
        /// </summary>
        public MvxCommand EnqueueLowPriorityJob => enqueueLowPriorityJob ??
            (enqueueLowPriorityJob = new MvxCommand(() =>
                jobQueue.EnqueueJob(new LowPriorityTestJob())));

        private MvxCommand enqueueNormalPriorityJob;
        public MvxCommand EnqueueNormalPriorityJob => enqueueNormalPriorityJob ??
            (enqueueNormalPriorityJob = new MvxCommand(() =>
                jobQueue.EnqueueJob(new NormalPriorityTestJob())));

        private MvxCommand enqueueHighPriorityJob;
        public MvxCommand EnqueueHighPriorityJob => enqueueHighPriorityJob ??
            (enqueueHighPriorityJob = new MvxCommand(() =>
                jobQueue.EnqueueJob(new HighPriorityTestJob())));

        private MvxCommand showNotificationBalloon;
        public MvxCommand ShowNotificationBalloon => showNotificationBalloon ??
            (showNotificationBalloon = new MvxCommand(() =>
                userNotificationService.ShowNotification("Yes Master?", "You summoned me?")));

        private MvxCommand launchMockLicenseManagerConfigDialog;
        /// <summary>
        /// MvxCommand takes an Action, so this async lambda is not awaited by the command and
        /// Execute returns before navigation finishes.
        /// </summary>
        public MvxCommand LaunchMockLicenseManagerConfigDialog => launchMockLicenseManagerConfigDialog ??
            (launchMockLicenseManagerConfigDialog = new MvxCommand(async () =>
                await NavigationService.Navigate<MockLicenseConfigViewModel>()));

        private MvxCommand triggerLicenseExpiryCheckCommand;
        public MvxCommand TriggerLicenseExpiryCheckCommand => triggerLicenseExpiryCheckCommand ??
            (triggerLicenseExpiryCheckCommand = new MvxCommand(async () =>
                await TriggerLicenseExpiryCheckJob()));

        private MvxCommand clearLicenseExpiryCheckCommand;
        public MvxCommand ClearLicenseExpiryJobCommand => clearLicenseExpiryCheckCommand ??
            (clearLicenseExpiryCheckCommand = new MvxCommand(async () =>
                await ClearLicenseExpiryCheckJob()));

        private MvxAsyncCommand runMetadataRoundTripTestCommand;
        public MvxAsyncCommand RunMetadataRoundTripTestCommand => runMetadataRoundTripTestCommand ??
            (runMetadataRoundTripTestCommand = new MvxAsyncCommand(RunMetadataRoundTripTest));

        private MvxAsyncCommand runBatchModeTestCommand;
        public MvxAsyncCommand RunBatchModeTestCommand => runBatchModeTestCommand ??
            (runBatchModeTestCommand = new MvxAsyncCommand(RunBatchModeTest));
        #endregion

        #region Constructors
        public TestViewModel(
            IDialogService dialogService,
            IBackgroundJobManagerService backgroundJobManager,
            IJobQueue jobQueue,
            IUserNotificationService userNotificationService,
            IScheduledEventHandlerFactory scheduledEventHandlerFactory,
            IScheduledEventsService scheduledEventsService)
        {
            this.dialogService = dialogService;
            this.backgroundJobManager = backgroundJobManager;
            this.jobQueue = jobQueue;
            topNavViewModelType = typeof(CommonTopNavViewModel);
            this.userNotificationService = userNotificationService;
            this.scheduledEventHandlerFactory = scheduledEventHandlerFactory;
            this.scheduledEventsService = scheduledEventsService;
        }

        #endregion

        private void ShowFolderPickerDialog()
        {
            var options = new FolderPickerDialogOptions
            {
                InitialDirectory = @"C:\",
                Title = "This is a test folder picker"
            };

            var result = dialogService.FolderPickerDialog(options);
        }

        private void ShowWelcomeDialog()
        {
            // The returned task is stored in a local but never awaited, so this method returns
            // before the welcome view is shown.
            var test = NavigationService.Navigate<WelcomeViewModel>();
        }

        private void ShowMessageBox(string id)
        {
            // Ids "1" to "4" show an alert or a Yes/No dialog, without or with a custom title. Id
            // "5" throws out of the command, and any other id does nothing.
            switch (id)
            {
                case "1": 
                    dialogService.AlertDialog("This is standard alert dialog. The title was not specified");
                    break;
                case "2": 
                    dialogService.AlertDialog("An alert dialog with a title. ", "Custom Title");
                    break;
                case "3": 
                    dialogService.ConfirmDialogYesNo("A confirmation dialog with a Yes/No option. No title specified");
                    break;
                case "4": 
                    dialogService.ConfirmDialogYesNo("A confirmation dialog with a Yes/No option.", "Custom Title");
                    break;
                case "5":
                    throw new Exception("You asked for it!");
            }
        }

        private async Task ClearLicenseExpiryCheckJob()
        {
            // Every LicenseValidityCheck event is deleted, not just the first. The changes are
            // saved once after all Delete calls, inside the scope.
            using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
            {
                var licenceExpiryCheckEvent = scheduledEventsService.GetQueryable()
                    .Where(s => s.EventType == ScheduledEventType.LicenseValidityCheck)
                    .ToList();

                licenceExpiryCheckEvent.ForEach(e => scheduledEventsService.Delete(e));

                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The first LicenseValidityCheck event is reused, or a new active one is created, and its
        /// trigger date is set one second in the past. Example: at 10:00:00 TriggerOnDate becomes
        /// 09:59:59. The event is saved, then its handler is called directly.
        /// </summary>
        private async Task TriggerLicenseExpiryCheckJob()
        {
            using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
            {
                var se = scheduledEventsService.GetQueryable()
                    .Where(s => s.EventType == ScheduledEventType.LicenseValidityCheck)
                    .FirstOrDefault();

                if (se == null)
                {
                    se = new ScheduledEvent()
                    {
                        Active = true,
                        CreatedOn = DateTime.Now,
                        EventType = ScheduledEventType.LicenseValidityCheck,
                        TriggerOnDate = DateTime.Now.AddSeconds(-1)
                    };

                    scheduledEventsService.Add(se);
                } else
                {
                    // Only the trigger date changes for an existing event; its Active flag is left
                    // as stored.
                    se.TriggerOnDate = DateTime.Now.AddSeconds(-1);
                    scheduledEventsService.Update(se);
                }

                await dbContextScope.SaveChangesAsync();

                // The handler runs on a thread-pool task after a 2000 ms delay. That task is
                // awaited inside the using block, so the context scope is disposed only after the
                // handler finishes.
                await Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    // The factory picks the handler from the event, which is the instance just
                    // saved.
                    IScheduledEventHandler handler = scheduledEventHandlerFactory.CreateEventHandler(se);
                    await handler.HandleScheduledEventTriggered(se);
                });
            }
        }

        private async Task RunMetadataRoundTripTest()
        {
            try
            {
                // Run metadata round-trip tests
                var job = new MetadataRoundTripTestJob();
                // The job runs with CancellationToken.None, so it cannot be cancelled from here.
                await job.Execute(CancellationToken.None);

                // Report location
                var tempFolder = Path.Combine(Path.GetTempPath(), "NORDETIA_Metadata_Tests");
                // The report path is rebuilt from the temp folder name, so this code reads
                // whatever file exists at that location.
                var reportPath = Path.Combine(tempFolder, "test_report.txt");
                
                // If the file is missing, a generic completion alert is shown and no counts are
                // reported.
                if (File.Exists(reportPath))
                {
                    var reportLines = File.ReadAllLines(reportPath);
                    // Only lines starting with these three prefixes are used. A missing line is
                    // null, and interpolation turns it into an empty line in the message.
                    var summaryLine = reportLines.FirstOrDefault(l => l.StartsWith("Total Tests:"));
                    var passedLine = reportLines.FirstOrDefault(l => l.StartsWith("Passed:"));
                    var failedLine = reportLines.FirstOrDefault(l => l.StartsWith("Failed:"));

                    var message = $"Metadata Round-Trip Test Complete\n\n" +
                                  $"{summaryLine}\n" +
                                  $"{passedLine}\n" +
                                  $"{failedLine}\n\n" +
                                  $"Report saved to: %TEMP%\\NORDETIA_Metadata_Tests\\test_report.txt";

                    dialogService.AlertDialog(message, "Metadata Round-Trip Test Results");
                }
                else
                {
                    dialogService.AlertDialog("Test completed but report file not found.", "Test Complete");
                }
            }
            catch (Exception ex)
            {
                dialogService.AlertDialog(
                    $"Test failed with exception: {ex.Message}\n\nInner: {ex.InnerException?.Message}",
                    "Test Error");
            }
        }

        private async Task RunBatchModeTest()
        {
            try
            {
                // Use reflection to call BatchModeMetadataTest from NORDETIA.Windows.Tray
                // We can't reference NORDETIA.Windows.Tray from ViewModels as it's Windows-specific
                var testType = Type.GetType("Nordetia.Windows.Tray.Services.Imaging.Test.BatchModeMetadataTest, NORDETIA.Windows.Tray");
                
                // Type.GetType returns null when the assembly cannot be loaded or the type is
                // missing. That case gets this alert instead of an exception.
                if (testType == null)
                {
                    dialogService.AlertDialog(
                        "Batch mode test class not found. Make sure NORDETIA.Windows.Tray is built.",
                        "Test Error");
                    return;
                }

                // The test class needs a public parameterless constructor. Execute is found by
                // name alone and invoked with no arguments.
                var test = Activator.CreateInstance(testType);
                var executeMethod = testType.GetMethod("Execute");
                
                if (executeMethod == null)
                {
                    dialogService.AlertDialog("Execute method not found on batch mode test.", "Test Error");
                    return;
                }

                // Execute's return value is cast to Task and awaited. Its counts are then read
                // through reflection on the runtime task's Result property, because the result
                // type is known only at run time.
                var resultTask = (Task)executeMethod.Invoke(test, null)!;
                await resultTask;
                
                var resultProperty = resultTask.GetType().GetProperty("Result");
                var result = resultProperty!.GetValue(resultTask);
                
                var resultType = result!.GetType();
                // Each count must be an int property on the result; a missing property or another
                // type throws and reaches the catch below. Example: TotalTests 12, Passed 11 and
                // Failed 1 appear as three lines in the alert.
                var totalTests = (int)resultType.GetProperty("TotalTests")!.GetValue(result)!;
                var passed = (int)resultType.GetProperty("Passed")!.GetValue(result)!;
                var failed = (int)resultType.GetProperty("Failed")!.GetValue(result)!;

                // The report path in this message is fixed text; this method does not check that
                // the file exists.
                var message = $"Batch Mode Test Complete\n\n" +
                              $"Total Tests: {totalTests}\n" +
                              $"Passed: {passed}\n" +
                              $"Failed: {failed}\n\n" +
                              $"Report saved to: %TEMP%\\NORDETIA_BatchMode_Test\\batch_mode_test_report.txt";

                dialogService.AlertDialog(message, "Batch Mode Test Results");
            }
            catch (Exception ex)
            {
                dialogService.AlertDialog(
                    $"Test failed with exception: {ex.Message}\n\nInner: {ex.InnerException?.Message}",
                    "Test Error");
            }
        }
    }
}
