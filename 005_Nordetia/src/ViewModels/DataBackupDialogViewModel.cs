/*
 * Drives a three-step dialog that backs up application data to a folder the user picks. The folder
 * command opens a picker and marks the path as usable only if that directory exists. The OK
 * command then advances StepNumber: 0 is folder choice, 1 is the running backup, and 2 is the
 * finished state, where OK closes the dialog. While the backup runs, background jobs are paused
 * and the face-location services are shut down, then restarted whether the archive succeeds or
 * fails. Cancel signals the shared CancellationTokenSource and closes the dialog; that token is
 * observed only by the five-second delay before shutdown and the check right after it.
 */
namespace Nordetia.ViewModels
{
    using System;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Threading.Tasks;
    using MvvmCross.Commands;
    using MvvmCross.Navigation;
    using NLog;
    using Resources;
    using Core.Services;
    using Core.Services.Jobs;
    using Core.Services.Platform;
    using Core.Services.DataStore;
    using System.IO;

    public class DataBackupDialogViewModel : NordetiaViewModel
    {
        private ILogger m_Logger = LogManager.GetCurrentClassLogger();

        private readonly IMvxNavigationService m_NavigationService;
        private readonly IDialogService m_DialogService;
        private readonly IBackgroundJobManagerService m_BackgroundJobManagerService;
        private readonly IFaceLocateSdkManager m_faceLocateSdkManager;
        private readonly IDataBackupAndRestoreService m_dataBackupAndRestoreService;
        private readonly ISystemSettingsService m_SystemSettingsService;

        private int m_StepNumber;
        private string m_DestinationFolderPath;
        private string m_ValidationErrorText;
        private bool m_IsValidDestinationPath;
        private bool m_CanStartDataBackup;
        private bool m_CanClose;
        private MvxCommand m_OkCommand;
        private MvxCommand m_CancelCommand;
        private MvxCommand m_ChooseDestinationFolderCommand;
        /// <summary>
        /// A new source is created each time a backup starts, and it is null before the first
        /// start, which is why Cancel uses the null-conditional call.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;

        /// <summary>
        /// The setter also raises change notifications for both button properties, because they are
        /// computed from the step and have no setters of their own.
        /// </summary>
        public int StepNumber
        {
            get => m_StepNumber;
            private set
            {
                SetProperty(ref m_StepNumber, value);
                RaisePropertyChanged(nameof(IsCancelButtonEnabled));
                RaisePropertyChanged(nameof(IsOkButtonEnabled));
            }
        }

        public string DestinationFolderPath
        {
            // When no folder has been chosen, the getter returns the picker button text, so the
            // bound label shows a prompt; RunDataBackup treats that text as meaning no folder.
            get => m_DestinationFolderPath ?? Strings.ImageExport_SelectButton_Text;
            set => SetProperty(ref m_DestinationFolderPath, value);
        }

        public string ValidationErrorText
        {
            get => m_ValidationErrorText;
            private set => SetProperty(ref m_ValidationErrorText, value);
        }

        /// <summary>
        /// Cancel is enabled only at step 0, so it is disabled both during the run (1) and after
        /// success (2).
        /// </summary>
        public bool IsCancelButtonEnabled => m_StepNumber < 1;

        /// <summary>
        /// OK needs a verified folder and is disabled only at step 1; at step 2 it stays enabled so
        /// it can close the dialog.
        /// </summary>
        public bool IsOkButtonEnabled => m_CanStartDataBackup && m_StepNumber != 1;

        public bool CanStartDataBackup
        {
            get => m_CanStartDataBackup;
            set
            {
                SetProperty(ref m_CanStartDataBackup, value);
                RaisePropertyChanged(nameof(IsOkButtonEnabled));
            }
        }

        /// <summary>
        /// This is a plain field with no change notification, and it is set false only from the
        /// start of a run until the services are restarted.
        /// </summary>
        public bool CanClose
        {
            get => m_CanClose;
            set => m_CanClose = value;
        }

        public string ExportSummaryText => Strings.DataBackup_Execute_Summary;

        /// <summary>
        /// Each command is created on first access and then reused.
        /// </summary>
        public MvxCommand OkCommand => m_OkCommand ?? (m_OkCommand = new MvxCommand(OkCommandHandler));

        public MvxCommand CancelCommand => m_CancelCommand ?? (m_CancelCommand = new MvxCommand(CancelCommandHandler));

        public MvxCommand ChooseDestinationFolderCommand => m_ChooseDestinationFolderCommand ?? (m_ChooseDestinationFolderCommand = new MvxCommand(ChooseDestinationFolderCommandHandler));
        /// <summary>
        /// Creates a new data backup dialog view model.
        /// </summary>
        /// <param name="navigationService">The navigation service to use.</param>
        /// <param name="dialogService">The dialog service to use.</param>
        /// <param name="backgroundJobManagerService">The background job manager service to use.</param>
        /// <param name="faceLocateSdkManager">The face locate SDK manager to use.</param>
        /// <param name="dataBackupAndRestoreService">The data backup and restore service to use.</param>
        /// <param name="systemSettingsService">The system settings service to use.</param>
        public DataBackupDialogViewModel(
            IMvxNavigationService navigationService,
            IDialogService dialogService,
            IBackgroundJobManagerService backgroundJobManagerService,
            IFaceLocateSdkManager faceLocateSdkManager,
            IDataBackupAndRestoreService dataBackupAndRestoreService,
            ISystemSettingsService systemSettingsService)
        {
            // The path starts unverified, so OK at step 0 does nothing until the picker confirms
            // an existing directory.
            m_IsValidDestinationPath = false;

            m_NavigationService = navigationService;
            m_BackgroundJobManagerService = backgroundJobManagerService;
            m_DialogService = dialogService;
            m_faceLocateSdkManager = faceLocateSdkManager;
            m_dataBackupAndRestoreService = dataBackupAndRestoreService;
            m_SystemSettingsService = systemSettingsService;
        }
        private async Task Cancel()
        {
            // This stops a run that is still waiting in the pre-backup delay; the cancellation
            // exception is then logged by OkCommandHandler after RunDataBackup's finally block
            // resumes background jobs.
            m_CancellationTokenSource?.Cancel();

            CanClose = true;

            await m_NavigationService.Close(this);
        }

        /// <summary>
        /// Performs whatever OK means at the current step. For example, at step 0 with a verified
        /// folder it moves to 1, runs the backup, and lands on 2, or back on 0 with the error text
        /// if the archive failed; at step 2 it only closes.
        /// </summary>
        private async Task RunDataBackup()
        {
            switch (StepNumber)
            {
                case 0:
                    // Reading through the property means an unchosen folder yields the placeholder
                    // text rather than an empty string, so the placeholder is rejected alongside
                    // blank input.
                    var destinationFolderPath = DestinationFolderPath?.Trim();
                    if (string.IsNullOrEmpty(destinationFolderPath) || m_DestinationFolderPath.Equals(Strings.ImageExport_SelectButton_Text))
                    {
                        ValidationErrorText = Strings.ImageExport_FolderPath_Required;
                        return;
                    }

                    // An unverified path ends the call without changing the step.
                    if (m_IsValidDestinationPath)
                    {
                        StepNumber = 1;

                        CanClose = false;
                        m_CancellationTokenSource = new CancellationTokenSource();

                        // Background jobs stay paused from here until the finally block, whether
                        // the run succeeds, fails or is cancelled.
                        m_BackgroundJobManagerService.Pause(true);

                        try
                        {
                            // This five-second window is when Cancel can still abort; cancelling
                            // throws out of this await, so the services are never shut down.
                            await Task.Delay(5000, m_CancellationTokenSource.Token);
                            if (!m_CancellationTokenSource.IsCancellationRequested)
                            {
                                // The face-location services are stopped before the archive is
                                // built, and they are restarted below in every outcome because a
                                // failure is caught rather than allowed to skip the restart.
                                m_faceLocateSdkManager.ShutdownServices();
                                object deferredException = null;
                                try
                                {
                                    // The destination and the current time are recorded before the
                                    // archive is made, so they are stored even when the backup
                                    // then fails.
                                    m_SystemSettingsService.SetLastSystemBackupParameters(destinationFolderPath, DateTime.Now);
                                    // Archive creation runs on the thread pool, which keeps the
                                    // awaiting UI context free while it works.
                                    await Task.Run(async () =>
                                    {
                                        await this.m_dataBackupAndRestoreService.CreateDataBackupArchive(destinationFolderPath);
                                    });
                                }
                                catch (Exception exception)
                                {
                                    deferredException = exception;
                                }

                                // The services start, then after a one-second pause their
                                // monitoring starts; this order runs whether or not the archive
                                // failed.
                                m_faceLocateSdkManager.StartServices();
                                await Task.Delay(1000);
                                m_faceLocateSdkManager.StartMonitoringServices();
                                CanClose = true;
                                // A failed backup returns to the folder step with the error shown,
                                // instead of reaching the confirmation step. The held exception is
                                // then rethrown and logged by OkCommandHandler.
                                StepNumber = deferredException is null ? 2 : 0;

                                if (!(deferredException is null))
                                {
                                    ValidationErrorText = ((Exception)deferredException).Message;
                                    if (deferredException is Exception deferredInnerException)
                                    {
                                        // ExceptionDispatchInfo rethrows the held exception with
                                        // its original stack trace, after the step, the error text
                                        // and CanClose have already been restored.
                                        ExceptionDispatchInfo.Capture(deferredInnerException).Throw();
                                    }
                                    else
                                    {
                                        throw (Exception)deferredException;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Background jobs resume however the try block ends, including a
                            // cancelled delay or a rethrown backup failure.
                            m_BackgroundJobManagerService.Pause(false);
                        }
                    }

                    break;

                // Step 2 is reached only after a successful backup, and OK there simply closes the
                // dialog.
                case 2:
                    await m_NavigationService.Close(this);
                    break;

                // Step 1 lands here if OK is invoked while a run is in progress, a state
                // IsOkButtonEnabled reports as disabled; the exception is logged by
                // OkCommandHandler.
                default:
                    if (m_Logger.IsWarnEnabled)
                    {
                        m_Logger.Warn("Unknown step of export: {0}.", StepNumber);
                    }
                    throw new ArgumentException("Unknown export step.");
            }
        }

        /// <summary>
        /// This is async void, so an exception from RunDataBackup, including cancellation or a
        /// backup failure, is caught and logged here rather than returned to the command.
        /// </summary>
        private async void OkCommandHandler()
        {
            try
            {
                await RunDataBackup();
            }
            catch (Exception exception)
            {
                m_Logger.Error(exception, "Data backup failed.");
            }
        }

        /// <summary>
        /// The commands take synchronous actions, so these async void handlers start and await the
        /// task-returning methods.
        /// </summary>
        private async void CancelCommandHandler() => await Cancel();

        private async void ChooseDestinationFolderCommandHandler() => await ShowFolderPickerDialog();
        /// <summary>
        /// The picker runs synchronously, and the method returns an already completed task. OK is
        /// disabled first, so closing the picker without OK leaves it disabled until an existing
        /// folder is picked.
        /// </summary>
        private Task ShowFolderPickerDialog()
        {
            CanStartDataBackup = false;

            // The picker opens at the last recorded backup destination.
            var initialDirectory = m_SystemSettingsService.GetLastSystemBackupPath();
            var dialogOptions = new FolderPickerDialogOptions
            {
                Title = Strings.AddLibrary_Title,
                InitialDirectory = initialDirectory
            };

            var dialogResult = m_DialogService.FolderPickerDialog(dialogOptions);
            if (dialogResult.DialogResult == DialogResult.OK)
            {
                ValidationErrorText = string.Empty;

                DestinationFolderPath = dialogResult.SelectedPath;
                // The verified flag is cleared before the check so that a previously valid folder
                // does not carry over to a new selection; only an existing directory sets it and
                // enables OK, and otherwise the invalid-path message is shown.
                m_IsValidDestinationPath = false;

                var isDir = Directory.Exists(DestinationFolderPath);
                if (isDir)
                {
                    CanStartDataBackup = true;
                    m_IsValidDestinationPath = true;
                }
                else
                {
                    ValidationErrorText = Strings.ImageExport_InvalidDirectoryPath;
                }
            }

            return Task.CompletedTask;
        }
    }
}
