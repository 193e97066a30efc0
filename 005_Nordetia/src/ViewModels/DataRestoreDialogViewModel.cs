/*
 * Drives a modal dialog that restores application data from an archive file the user picks, moving
 * through numbered steps. ChooseRestoreArchiveCommand runs the file picker, checks that the file
 * exists and passes the restore service's validity check, and only then enables OK. OK at step 0
 * moves to step 1, pauses background jobs, waits five seconds, shuts the application down and runs
 * the restore on a worker thread, which leaves the dialog at step 2 or 3. OK at either of those
 * closes the dialog and restarts the process. StepNumber is the shared state that the command
 * handlers and the button-enable properties all read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Services;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class DataRestoreDialogViewModel : NordetiaViewModel
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly IMvxNavigationService _navigationService;
        private readonly IDialogService _dialogService;
        private readonly IPlatformServices _platformServices;
        private readonly IBackgroundJobManagerService _backgroundJobManagerService;
        private readonly IApplicationManagerService _applicationManagerService;
        private readonly IDataBackupAndRestoreService _dataBackupAndRestoreService;
        private readonly ISystemSettingsService _systemSettingsService;

        /// <summary>
        /// Step values handled: 0 chooses the archive, 1 is the restore in progress, 2 is a
        /// successful restore and 3 a failed one; any other value makes OK throw.
        /// </summary>
        private int _stepNumber;
        private string _archiveFilePath;
        private string _validationErrorText;

        // marks whether we've already used the file picker or have valid archive file path
        private bool _archiveFileValidated = false;
        private bool _canStartDataBackup;
        private bool _canClose;
        private MvxCommand _okCommand;
        private MvxCommand _cancelCommand;
        private MvxCommand _chooseRestoreArchiveCommand;

        /// <summary>
        /// Created anew each time OK starts a restore at step 0 and null before that, hence the
        /// null-conditional call in OnCancel, which cancels it to end the five-second wait early.
        /// </summary>
        private CancellationTokenSource _waitForApplicationQuitCancellationTokenSource;

        #region Public Properties

        /// <summary>
        /// The setter raises change notifications for both button properties because they are
        /// computed from StepNumber and have no setters; without this the view would keep stale
        /// enabled states.
        /// </summary>
        public int StepNumber
        {
            get => _stepNumber; 
            private set
            {
                SetProperty(ref _stepNumber, value);
                RaisePropertyChanged(nameof(IsCancelButtonEnabled));
                RaisePropertyChanged(nameof(IsOkButtonEnabled));
            }
        }

        public string ArchiveFilePath
        {
            // A null path falls back to the select-button caption, so the view shows that text
            // until a file is chosen; OnOkClicked compares against the same caption to detect that
            // nothing was picked.
            get => _archiveFilePath ?? Strings.DataRestore_SelectButton_Text;
            set => SetProperty(ref _archiveFilePath, value);
        }
        
        public string ValidationErrorText
        {
            get => _validationErrorText;
            private set => SetProperty(ref _validationErrorText, value);
        }

        /// <summary>
        /// Cancel is available only at step 0; from step 1 onward the user can only go forward with
        /// OK.
        /// </summary>
        public bool IsCancelButtonEnabled => StepNumber < 1;

        /// <summary>
        /// OK is disabled during step 1 so a running restore cannot be started again; at steps 2
        /// and 3 it is enabled only while CanStartDataBackup is still true from the earlier valid
        /// pick.
        /// </summary>
        public bool IsOkButtonEnabled => _canStartDataBackup && StepNumber != 1;

        public bool CanStartDataBackup
        {
            get => _canStartDataBackup;
            set
            {
                SetProperty(ref _canStartDataBackup, value);
                RaisePropertyChanged(nameof(IsOkButtonEnabled));
            }
        }
        
        /// <summary>
        /// Marks that the dialog is allowed to close without aborting.
        /// </summary>
        public bool CanClose
        {
            get => _canClose;
            set => _canClose = value;
        }

        public string ExportSummaryText => Strings.DataRestore_Execute_Summary;

        /// <summary>
        /// Each command is created on first access and cached, so every binding gets the same
        /// instance.
        /// </summary>
        public MvxCommand OkCommand => _okCommand ?? (_okCommand = new MvxCommand(async () => await OnOkClicked()));

        public MvxCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new MvxCommand(async () => await OnCancel()));

        // Attach file picker to the button
        public MvxCommand ChooseRestoreArchiveCommand => _chooseRestoreArchiveCommand ?? (_chooseRestoreArchiveCommand = new MvxCommand(async () => await OnChooseRestoreArchive()));
        
        #endregion

        public DataRestoreDialogViewModel(
            IMvxNavigationService navigationService, IDialogService dialogService, IPlatformServices platformServices,
            IBackgroundJobManagerService backgroundJobManagerService, IApplicationManagerService applicationManagerService,
            IDataBackupAndRestoreService dataBackupAndRestoreService, ISystemSettingsService systemSettingsService)
        {
            // The dialog needs navigation service to able to close itself
            _navigationService = navigationService;
            _dialogService = dialogService;
            _platformServices = platformServices;
            _backgroundJobManagerService = backgroundJobManagerService;
            _applicationManagerService = applicationManagerService;
            _dataBackupAndRestoreService = dataBackupAndRestoreService;
            _systemSettingsService = systemSettingsService;
        }

        private async Task OnCancel()
        {
            // Stop waiting for the application to shut down
            _waitForApplicationQuitCancellationTokenSource?.Cancel();

            // Set before closing so the close counts as allowed rather than as an abort.
            CanClose = true;
            await _navigationService.Close(this);
        }

        private async Task OnOkClicked()
        {
            switch (StepNumber)
            {
                case 0:
                    // Example: with no file picked the getter returns the caption, which matches
                    // the check below; a path of "  " trims to "", which is empty; both show the
                    // required-file error and stay at step 0.
                    var archiveFilePath = ArchiveFilePath?.Trim();

                    if (string.IsNullOrEmpty(archiveFilePath) || archiveFilePath.Equals(Strings.DataRestore_SelectButton_Text))
                    {
                        ValidationErrorText = Strings.DataRestore_ArchiveFileRequired;
                        return;
                    }

                    // A path that was picked but failed the existence or validity check falls
                    // through to break with no change, leaving the picker's error text on display.
                    if (_archiveFileValidated)
                    {
                        StepNumber = 1;
                        CanClose = false;

                        _waitForApplicationQuitCancellationTokenSource = new CancellationTokenSource();
                        // Background jobs are paused before the wait and shutdown and are not
                        // resumed here, since the process is restarted once the restore finishes.
                        _backgroundJobManagerService.Pause(true);

                        // NOTE: this is a safety net to ensure drop of connection to database
                        await Task.Delay(5000, _waitForApplicationQuitCancellationTokenSource.Token);

                        // If the wait was not cancelled, shut down the application and restore the archive.
                        if (!_waitForApplicationQuitCancellationTokenSource.IsCancellationRequested)
                        {
                            // The shutdown is awaited before the restore starts, which is why
                            // steps 2 and 3 restart the process instead of just closing the
                            // dialog.
                            await _applicationManagerService.ShutdownApplication();

                            try
                            {
                                // Task.Run moves the restore off the calling thread;
                                // RestoreArchive turns a failed restore into step 3 itself.
                                await Task.Run(() => RestoreArchive(archiveFilePath));
                            }
                            finally
                            {
                                // always wait few seconds to ensure whatever is running really closes down
                                await Task.Delay(1000);
                            }
                        }
                    }
                    break;
                
                // Reached only through the success path of RestoreArchive.
                case 2:
                    await _navigationService.Close(this);
                    _platformServices.RestartSelf();
                    break;
                
                case 3:
                    CanClose = true;
                    await _navigationService.Close(this);
                    // The application was shut down before the restore, so the process restarts.
                    _platformServices.RestartSelf();
                    break;
                
                // Step 1 normally never arrives here because OK is disabled during it; any step
                // value without a case is logged and raises an exception.
                default:
                    if (_logger.IsWarnEnabled) _logger.Warn("No proper step? : {0}", StepNumber);
                    throw new ArgumentException("No implementation for current StepNumber");
            }
        }

        /// <summary>
        /// On success it moves to step 2, where OK restarts the program. On any exception it shows
        /// the message and moves to step 3, where OK closes the dialog and restarts as well. Either
        /// way the dialog never remains at step 1 once the restore ends.
        /// </summary>
        private async Task RestoreArchive(string archiveFilePath)
        {
            try
            {
                await _dataBackupAndRestoreService.RestoreFromArchive(archiveFilePath);
                // Moving to step 2 keeps Cancel disabled and enables OK again if
                // CanStartDataBackup is still true, so the only way on is the restart in
                // OnOkClicked.
                StepNumber = 2;
            }
            catch (Exception ex)
            {
                // The exception's message becomes the error text; it is set through the
                // main-thread dispatcher because this code runs inside Task.Run.
                await InvokeOnMainThreadAsync(() => ValidationErrorText = ex.Message, true);
                StepNumber = 3;
            }
        }

        private async Task OnChooseRestoreArchive()
        {
            // OK is disabled while picking; if the user cancels the picker it stays disabled even
            // when an earlier pick was valid.
            CanStartDataBackup = false;

            var options = new FilePickerDialogOptions
            {
                Title = Strings.AddLibrary_Title,
                FileTypeFilters = new List<FileTypeFilter>
                {
                    new FileTypeFilter { DisplayName = "ZIP Files", ExtensionList = "*.ZIP" },
                    new FileTypeFilter { DisplayName = "All Files", ExtensionList = "*.*" }
                },
                InitialDirectory = _systemSettingsService.GetLastSystemBackupPath()
            };

            // The picker result is read directly with no await; only an OK result changes the
            // path, the error text or the validation flag.
            var result = _dialogService.FilePickerDialog(options);

            if (result.DialogResult == DialogResult.OK)
            {
                // Clears any earlier message so it does not remain after a new pick that passes
                // both checks.
                ValidationErrorText = string.Empty;
                ArchiveFilePath = result.SelectedPath;

                // Reset first so a previously valid archive does not carry over when the new file
                // fails either check; existence is tested before ArchiveIsValid, so that call only
                // gets a path that exists.
                _archiveFileValidated = false;

                if (File.Exists(ArchiveFilePath))
                {
                    if (_dataBackupAndRestoreService.ArchiveIsValid(ArchiveFilePath))
                    {
                        CanStartDataBackup = true;
                        _archiveFileValidated = true;
                    }
                    else
                        ValidationErrorText = Strings.DataRestore_InvalidArchive;
                }
                else
                    ValidationErrorText = Strings.DataRestore_FileNotFound;
            }

            // Nothing above awaits, so this lets the method complete synchronously while still
            // returning a Task for the command's async lambda.
            await Task.CompletedTask;
        }
    }
}
