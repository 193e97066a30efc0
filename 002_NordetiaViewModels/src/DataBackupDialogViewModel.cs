/*
 * Drives a three-step dialog that writes a data backup archive into a folder the user picks.
 * ChooseDestinationFolder fills DestinationFolderPath from a folder picker and marks the choice
 * usable only when the directory exists. In step 0, OkAsync pauses background jobs and waits five
 * seconds, which Cancel can cut short. It then stops the FaceLocate SDK services, creates the
 * archive on a worker thread, restarts the services and resumes the jobs. StepNumber decides which
 * buttons are enabled, and CanClose is false from the start of a backup until the services are
 * restarted.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Nordetia.Core.Services;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels
{
    public class DataBackupDialogViewModel : NordetiaViewModel
    {
        private readonly IMvxNavigationService navigationService;
        private readonly IDialogService dialogService;
        private readonly IBackgroundJobManagerService backgroundJobManagerService;
        private readonly IFaceLocateSdkManager faceLocateSdkManager;
        private readonly IDataBackupAndRestoreService dataBackupAndRestoreService;
        private readonly ISystemSettingsService systemSettingsService;

        /// <summary>
        /// Step 0 : Destination folder selection
        /// Step 1 : Backup / Restore progress
        /// Step 2 : Backup / Restore confirmation
        /// </summary>
        public int StepNumber { get => stepNumber; private set { SetProperty(ref stepNumber, value); RaisePropertyChanged(nameof(IsCancelButtonEnabled)); RaisePropertyChanged(nameof(IsOkButtonEnabled)); } }

        /// <summary>
        /// While no folder has been chosen, this falls back to the select-button caption, so the
        /// view shows the caption in the path field and OkAsync has to test for it.
        /// </summary>
        public string DestinationFolderPath { get => destinationFolderPath ?? Resources.Strings.ImageExport_SelectButton_Text; set => SetProperty(ref destinationFolderPath, value); }

        public string ValidationErrorText { get => validationErrorText; private set => SetProperty(ref validationErrorText, value); }

        /// <summary>
        /// Cancel button enabled only before step 1
        /// </summary>
        public bool IsCancelButtonEnabled => stepNumber < 1;

        /// <summary>
        /// OK button disabled during step 1
        /// </summary>
        public bool IsOkButtonEnabled => CanStartDataBackup && (stepNumber != 1);

        /// <summary>
        /// IsOkButtonEnabled is computed from this value and has no backing field, so its change is
        /// raised here as well.
        /// </summary>
        public bool CanStartDataBackup { get => canStartDataBackup; set { SetProperty(ref canStartDataBackup, value); RaisePropertyChanged(nameof(IsOkButtonEnabled)); } }

        /// <summary>
        /// This class only writes it: false from the start of a backup run, true again after Cancel
        /// or once the services are restarted.
        /// </summary>
        public bool CanClose { get; set; }

        public string ExportSummaryText => Resources.Strings.DataBackup_Execute_Summary;

        /// <summary>
        /// Each command is built on first access and then cached, so bindings always get the same
        /// instance; the async lambda runs as an async void action, so the command returns at the
        /// first await.
        /// </summary>
        public MvxCommand OkCommand => okCommand ?? (okCommand = new MvxCommand(async () => await OkAsync()));

        public MvxCommand CancelCommand => cancelCommand ?? (cancelCommand = new MvxCommand(async () => await Cancel()));

        public MvxCommand ChooseDestinationFolderCommand => chooseDestinationFolderCommand ?? (chooseDestinationFolderCommand = new MvxCommand(async () => await ChooseDestinationFolder()));

        private NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        
        private int stepNumber;
        /// <summary>
        /// Set only by ChooseDestinationFolder when the picked directory exists, and cleared at the
        /// start of every successful pick; OkAsync will not start a backup without it, even when a
        /// path string is present.
        /// </summary>
        private bool isValidFolderPath = false;

        private string destinationFolderPath;
        private string validationErrorText;
        private bool canStartDataBackup;

        private MvxCommand okCommand;
        private MvxCommand cancelCommand;
        private MvxCommand chooseDestinationFolderCommand;

        /// <summary>
        /// A new source is created for each backup run, and it stays null until the first run,
        /// which is why Cancel uses a null-conditional call.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="navigationService">The navigation service instance</param>
        /// <param name="dialogService">The dialog service instance</param>
        public DataBackupDialogViewModel(
            IMvxNavigationService navigationService,
            IDialogService dialogService,
            IBackgroundJobManagerService backgroundJobManagerService,
            IFaceLocateSdkManager faceLocateSdkManager,
            IDataBackupAndRestoreService dataBackupAndRestoreService,
            ISystemSettingsService systemSettingsService)
        {
            this.navigationService = navigationService;
            this.backgroundJobManagerService = backgroundJobManagerService;
            this.dialogService = dialogService;
            this.faceLocateSdkManager = faceLocateSdkManager;
            this.dataBackupAndRestoreService = dataBackupAndRestoreService;
            this.systemSettingsService = systemSettingsService;
        }

        /// <summary>
        /// Cancel
        /// </summary>
        private async Task Cancel()
        {
            // The token reaches only the opening five-second delay, so cancelling can stop a
            // backup only before the SDK services are shut down.
            cancellationTokenSource?.Cancel();
            CanClose = true;
            await navigationService.Close(this);
        }

        /// <summary>
        /// Confirm or done processing
        /// </summary>
        /// <returns>Task instance</returns>
        private async Task OkAsync()
        {
            switch (StepNumber)
            {
                case 0:
                    // Confirm step 0
                    var processedFolderPath = DestinationFolderPath?.Trim();

                    // While no folder is chosen the getter returns the caption, so the trimmed value
                    // is compared against it.
                    if (string.IsNullOrEmpty(processedFolderPath) || processedFolderPath.Equals(Resources.Strings.ImageExport_SelectButton_Text))
                    {
                        ValidationErrorText = Resources.Strings.ImageExport_FolderPath_Required;
                    }
                    else if (isValidFolderPath)
                    {
                        // Entering step 1 disables both buttons through the StepNumber setter.
                        StepNumber = 1;

                        CanClose = false;

                        cancellationTokenSource = new CancellationTokenSource();

                        // Pause all background processing
                        backgroundJobManagerService.Pause(true);

                        try
                        {
                            // If Cancel fires during this grace period, Task.Delay throws
                            // TaskCanceledException; the backup is skipped and the outer finally
                            // still resumes background jobs.
                            await Task.Delay(5000, cancellationTokenSource.Token);

                            // Covers a cancel that arrives after the delay has completed but
                            // before this check.
                            if (!cancellationTokenSource.IsCancellationRequested)
                            {
                                // Shut down all FaceLocate SDK services
                                faceLocateSdkManager.ShutdownServices();

                                bool backupSucceeded = false;
                                try
                                {
                                    // The folder and time are stored before the archive is
                                    // attempted, so they are kept even when creation then fails;
                                    // ChooseDestinationFolder reads the path back as the picker's
                                    // starting directory.
                                    systemSettingsService.SetLastSystemBackupParameters(processedFolderPath, DateTime.Now);

                                    // Archive creation runs on a thread-pool thread so the dialog
                                    // stays responsive; the fixed name is passed as the archive
                                    // base name.
                                    await Task.Run(async () =>
                                    {
                                        await dataBackupAndRestoreService.CreateDataBackupArchive(processedFolderPath, "TagThatPhotoBackup");
                                    });
                                    // Reached only when CreateDataBackupArchive completed without
                                    // throwing.
                                    backupSucceeded = true;
                                }
                                catch (Exception ex)
                                {
                                    logger.Error(ex, "OkAsync : Data backup archive creation failed");
                                    // The exception message becomes the validation text, which is
                                    // visible again once the step falls back to 0.
                                    ValidationErrorText = ex.Message;
                                }
                                finally
                                {
                                    // Start all FaceLocate SDK services
                                    faceLocateSdkManager.StartServices();
                                    // Services are started first and monitoring begins one second
                                    // later; this runs on both success and failure, before the
                                    // step changes.
                                    await Task.Delay(1000);
                                    faceLocateSdkManager.StartMonitoringServices();
                                    CanClose = true;
                                    // A failed backup returns to the folder selection step with
                                    // the error shown, instead of reaching the confirmation step.
                                    StepNumber = backupSucceeded ? 2 : 0;
                                }
                            }
                        }
                        finally
                        {
                            // Resume background processing
                            backgroundJobManagerService.Pause(false);
                        }
                    }

                    // In step 0, an invalid or missing folder only updates the error text and the
                    // dialog stays where it is.
                    break;

                // Step 2 is the confirmation page, and OK there only closes the dialog.
                case 2:
                    // Dialog is complete
                    await navigationService.Close(this);
                    break;

                default:
                    // Step 1, when OK is disabled, and any unexpected value land here; the
                    // exception escapes through the async command.
                    logger.Warn("OkAsync : Can only be invoked with steps 0 or 2, current = {0}", StepNumber);
                    throw new ArgumentException("OkAsync should only be invoked in steps 0 and 2");
            }
        }

        /// <summary>
        /// Prompt the user to choose the output folder path
        /// </summary>
        private async Task ChooseDestinationFolder()
        {
            // OK stays disabled unless this pick ends on an existing directory.
            CanStartDataBackup = false;

            // The picker opens at the folder of the last recorded backup.
            var suggestedDirectory = systemSettingsService.GetLastSystemBackupPath();

            FolderPickerDialogOptions options = new FolderPickerDialogOptions()
            {
                Title = Resources.Strings.AddLibrary_Title,
                InitialDirectory = suggestedDirectory
            };

            FilePickerDialogResult result = dialogService.FolderPickerDialog(options);
            // Cancelling the picker leaves the path, error text and validity flag as they were.
            if (result.DialogResult == DialogResult.OK)
            {
                ValidationErrorText = string.Empty;
                DestinationFolderPath = result.SelectedPath;

                // Reset before the check, so a new pick that fails also clears an earlier valid
                // choice.
                isValidFolderPath = false;

                // Only the folder's existence is checked here.
                if (Directory.Exists(DestinationFolderPath))
                {
                    CanStartDataBackup = true;
                    isValidFolderPath = true;
                }
                else
                {
                    ValidationErrorText = Resources.Strings.ImageExport_InvalidDirectoryPath;
                }
            }
        }
    }
}
