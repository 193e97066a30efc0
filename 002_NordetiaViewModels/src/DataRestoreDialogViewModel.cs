/*
 * Drives a dialog that restores application data from a backup archive and then restarts the
 * process. ChooseArchiveFilePath lets the user pick a file and marks it usable only when it exists
 * and ArchiveIsValid accepts it. In step 0, OkAsync pauses background jobs, waits five seconds
 * that Cancel can cut short, shuts down the FaceLocate application and restores on a worker
 * thread. The step moves to 2 on success or to 3 with the error text on failure. OK in step 2 or 3
 * closes the dialog and calls RestartSelf, and StepNumber decides which buttons are enabled.
 */
using System;
using System.Collections.Generic;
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
    public class DataRestoreDialogViewModel : NordetiaViewModel
    {
        private readonly IMvxNavigationService navigationService;
        private readonly IDialogService dialogService;
        private readonly IPlatformServices platformServices;
        private readonly IBackgroundJobManagerService backgroundJobManagerService;
        private readonly IApplicationManagerService applicationManagerService;
        private readonly IDataBackupAndRestoreService dataBackupAndRestoreService;
        private readonly ISystemSettingsService systemSettingsService;

        /// <summary>
        /// Step 0 : Archive file selection
        /// Step 1 : Restore progress
        /// Step 2 : Archive restore confirmation
        /// Step 3 : Archive restore report errors
        /// </summary>
        public int StepNumber { get => stepNumber; private set { SetProperty(ref stepNumber, value); RaisePropertyChanged(nameof(IsCancelButtonEnabled)); RaisePropertyChanged(nameof(IsOkButtonEnabled)); } }

        /// <summary>
        /// While no archive has been chosen, this falls back to the select-button caption, so
        /// OkAsync checks for that caption.
        /// </summary>
        public string ArchiveFilePath { get => archiveFilePath ?? Resources.Strings.DataRestore_SelectButton_Text; set => SetProperty(ref archiveFilePath, value); }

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
        /// IsOkButtonEnabled depends on this value, so its change is raised here as well.
        /// </summary>
        public bool CanStartDataBackup { get => canStartDataBackup; set { SetProperty(ref canStartDataBackup, value); RaisePropertyChanged(nameof(IsOkButtonEnabled)); } }

        /// <summary>
        /// Set to false when a restore starts and back to true only by Cancel or by OK in step 3.
        /// </summary>
        public bool CanClose { get; set; }

        public string ExportSummaryText => Resources.Strings.DataRestore_Execute_Summary;

        public MvxCommand OkCommand => okCommand ?? (okCommand = new MvxCommand(async () => await OkAsync()));
        
        public MvxCommand CancelCommand => cancelCommand ?? (cancelCommand = new MvxCommand(async () => await Cancel()));

        public MvxCommand ChooseRestoreArchiveCommand => chooseRestoreArchiveCommand ?? (chooseRestoreArchiveCommand = new MvxCommand(async () => await ChooseArchiveFilePath()));

        private NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        
        private int stepNumber;
        /// <summary>
        /// Set by ChooseArchiveFilePath only when the chosen file exists and ArchiveIsValid accepts
        /// it; OkAsync will not start a restore without it.
        /// </summary>
        private bool isValidFolderPath = false;

        private string archiveFilePath;
        private string validationErrorText;
        private bool canStartDataBackup;

        private MvxCommand okCommand;
        private MvxCommand cancelCommand;
        private MvxCommand chooseRestoreArchiveCommand;

        /// <summary>
        /// Created for each restore run; only the opening delay observes its token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="navigationService">The navigation service instance</param>
        /// <param name="dialogService">The dialog service instance</param>
        public DataRestoreDialogViewModel(
            IMvxNavigationService navigationService,
            IDialogService dialogService,
            IPlatformServices platformServices,
            IBackgroundJobManagerService backgroundJobManagerService,
            IApplicationManagerService applicationManagerService,
            IDataBackupAndRestoreService dataBackupAndRestoreService,
            ISystemSettingsService systemSettingsService)
        {
            this.navigationService = navigationService;            
            this.dialogService = dialogService;
            this.platformServices = platformServices;
            this.backgroundJobManagerService = backgroundJobManagerService;
            this.applicationManagerService = applicationManagerService;
            this.dataBackupAndRestoreService = dataBackupAndRestoreService;
            this.systemSettingsService = systemSettingsService;
        }
        
        /// <summary>
        /// Cancel
        /// </summary>
        private async Task Cancel()
        {
            // Cancel is enabled only in step 0, before any restore work has started.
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
            switch(StepNumber)
            {
                case 0:
                    // Confirm step 0, begin restore
                    var processedFilePath = ArchiveFilePath?.Trim();

                    // An empty path, or one equal to the select caption, counts as no archive
                    // chosen and only shows the required-file message.
                    if (string.IsNullOrEmpty(processedFilePath) || archiveFilePath.Equals(Resources.Strings.DataRestore_SelectButton_Text))
                    {
                        ValidationErrorText = Resources.Strings.DataRestore_ArchiveFileRequired;
                    }
                    else if (isValidFolderPath)
                    {
                        // Entering step 1 disables both buttons through the StepNumber setter.
                        StepNumber = 1;

                        CanClose = false;

                        cancellationTokenSource = new CancellationTokenSource();

                        // Pause all background processing
                        backgroundJobManagerService.Pause(true);

                        // If Cancel fires during these five seconds, Task.Delay throws
                        // TaskCanceledException, ending OkAsync before the application is shut
                        // down.
                        await Task.Delay(5000, cancellationTokenSource.Token);

                        // Covers a cancel that arrives after the delay has finished.
                        if (!cancellationTokenSource.IsCancellationRequested)
                        {
                            // Shut down FaceLocate application first
                            await applicationManagerService.ShutdownApplication();

                            try
                            {
                                // Both outcomes are handled inside the worker lambda, so after the
                                // application shutdown the step always ends at 2 or 3.
                                await Task.Run(async () =>
                                {
                                    try
                                    {
                                        await dataBackupAndRestoreService.RestoreFromArchive(processedFilePath);
                                        // Reached only when RestoreFromArchive returned without
                                        // throwing; step 2 shows the success confirmation.
                                        StepNumber = 2;
                                    }
                                    catch (Exception ex)
                                    {
                                        // The error text is set through the main thread because it
                                        // raises a property change for the bound view.
                                        await InvokeOnMainThreadAsync(() => ValidationErrorText = ex.Message);
                                        // Step 3 shows the error report; OK from there also
                                        // restarts the process.
                                        StepNumber = 3;
                                    }
                                });                                    
                            }
                            finally
                            {
                                // Background jobs are never unpaused on either outcome. The app is
                                // restarted after either step 2 or step 3.
                                await Task.Delay(1000);
                            }
                        }
                    }

                    // In step 0, an invalid or missing archive only updates the error text and the
                    // dialog stays open.
                    break;

                case 2:
                    // Restore completed successfully
                    await navigationService.Close(this);
                    // The dialog is closed first so navigation completes before the process
                    // restarts itself.
                    platformServices.RestartSelf();
                    break;

                case 3:
                    // Restore completed with errors
                    CanClose = true;
                    await navigationService.Close(this);
                    // The application was shut down before the restore, so the process restarts.
                    platformServices.RestartSelf();
                    break;

                default:
                    // Step 1, when OK is disabled, or any unknown step lands here; it logs a
                    // warning and then throws.
                    logger.Warn("OkAsync : Can only be invoked with steps 0 or 2, current = {0}", StepNumber);
                    throw new ArgumentException("OkAsync should only be invoked in steps 0 and 2");
            }
        }
        
        /// <summary>
        /// Prompt the user to choose the archive file path
        /// </summary>
        private async Task ChooseArchiveFilePath()
        {
            // OK stays disabled unless this pick ends on an existing, valid archive.
            CanStartDataBackup = false;

            // The .bak filter is listed first, then all files, and the picker opens at the last
            // backup folder.
            FilePickerDialogOptions options = new FilePickerDialogOptions()
            {
                Title = Resources.Strings.AddLibrary_Title,
                FileTypeFilters = new List<FileTypeFilter>() {
                    new FileTypeFilter() { DisplayName = "Tag That Photo Data Backup", ExtensionList = ".bak" },
                    new FileTypeFilter() { DisplayName = "All File Types", ExtensionList = "*.*" }
                },
                InitialDirectory = systemSettingsService.GetLastSystemBackupPath()
            };

            FilePickerDialogResult result = dialogService.FilePickerDialog(options);
            // Cancelling the picker leaves the previous path, message and validity flag untouched.
            if (result.DialogResult == DialogResult.OK)
            {
                ValidationErrorText = string.Empty;
                ArchiveFilePath = result.SelectedPath;

                // Reset before checking, so a failed new pick also clears an earlier valid choice.
                isValidFolderPath = false;

                // The file must exist and also pass ArchiveIsValid, and each failure shows its own
                // message.
                if (File.Exists(ArchiveFilePath))
                {
                    if (dataBackupAndRestoreService.ArchiveIsValid(ArchiveFilePath))
                    {
                        CanStartDataBackup = true;
                        isValidFolderPath = true;
                    }
                    else
                    {
                        ValidationErrorText = Resources.Strings.DataRestore_InvalidArchive;
                    }
                }
                else 
                {
                    ValidationErrorText = Resources.Strings.DataRestore_FileNotFound;
                }
            }
        }
    }
}
