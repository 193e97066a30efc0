/*
 * Drives a modal dialog that exports a set of images to a folder the user picks, as a three-step
 * flow: step 0 chooses and validates a destination, step 1 runs the export in the background, and
 * step 2 shows completion. Prepare supplies the image ids. The folder picker command asks the
 * export service whether the destination is acceptable and sets a flag and CanStartExport.
 * OkCommand reads that flag to start the export with a cancellation token, which CancelCommand can
 * trip before closing. StepNumber changes re-raise the button-enabled properties so the view
 * follows the flow.
 */
using FontAwesome5;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using MvvmCross.WeakSubscription;
using NLog;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Services.Export;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class ImageExportDialogViewModel : MvxViewModel<ImageExportDialogViewModelParameters>
    {
        private ILogger logger;

        private readonly IMvxNavigationService navigationService;
        private IPhotoExportService _photoExportService;
        private IDialogService _dialogService;
        /// <summary>
        /// Supplied by Prepare; its length feeds ExportSummaryText and the whole array is passed to
        /// ExportPhotos.
        /// </summary>
        private long[] _imageIds;
        /// <summary>
        /// True only when CanExportToDestination returned Success for the latest picked folder;
        /// each confirmed pick resets it before checking, so a rejected re-pick blocks Ok.
        /// </summary>
        private bool _validSelectedDestination;

        private int stepNumber;
        private string destinationFolderPath;
        private string validationErrorText;
        private bool canStartExport;
        private bool canClose;

        public int StepNumber
        {
            get => stepNumber;
            // Both button properties are computed from stepNumber, so each step change re-raises
            // them. Cancel is enabled in steps 0 and 1, OK in steps 0 and 2 when canStartExport is
            // set.
            private set
            {
                SetProperty(ref stepNumber, value, nameof(StepNumber));
                RaisePropertyChanged(nameof(IsCancelButtonEnabled));
                RaisePropertyChanged(nameof(IsOkButtonEnabled));
            }
        }

        public string DestinationFolderPath
        {
            // Falls back to the select-button caption while no folder has been chosen, so the view
            // shows that text; Ok compares the field against the caption to detect an unchosen
            // folder.
            get => destinationFolderPath ?? Strings.ImageExport_SelectButton_Text;
            set => SetProperty(ref destinationFolderPath, value, nameof(DestinationFolderPath));
        }

        public string ValidationErrorText
        {
            get => validationErrorText;
            private set => SetProperty(ref validationErrorText, value, nameof(ValidationErrorText));
        }

        public bool IsCancelButtonEnabled => stepNumber < 2;
        /// <summary>
        /// For example, step 0 with a validated folder gives true, while step 1 always gives false,
        /// so OK cannot restart a running export.
        /// </summary>
        public bool IsOkButtonEnabled => canStartExport && stepNumber != 1;

        public bool CanStartExport
        {
            get => canStartExport;
            set
            {
                SetProperty(ref canStartExport, value, nameof(CanStartExport));
                RaisePropertyChanged(nameof(IsOkButtonEnabled));
            }
        }

        public bool CanClose
        {
            get => canClose;
            // Raises no change notification, unlike the other settable properties; it is false
            // only while an export is running.
            set => canClose = value;
        }

        public string ExportSummaryText => string.Format(Strings.ImportData_Execute_Summary, _imageIds.Length);

        private MvxCommand okCommand;
        public MvxCommand OkCommand => okCommand ?? (okCommand = new MvxCommand(async () => await Ok()));

        private MvxCommand cancelCommand;
        public MvxCommand CancelCommand => cancelCommand ?? (cancelCommand = new MvxCommand(async () => await Cancel()));

        private MvxCommand chooseDestinationFolderCommand;
        public MvxCommand ChooseDestinationFolderCommand => chooseDestinationFolderCommand ?? (chooseDestinationFolderCommand = new MvxCommand(async () => await ExecuteFolderPicker()));

        public ImageExportDialogViewModel(IMvxNavigationService navigationService, IPhotoExportService photoExportService, IDialogService dialogService)
        {
            logger = LogManager.GetCurrentClassLogger();
            _validSelectedDestination = false;
            this.navigationService = navigationService;
            _photoExportService = photoExportService;
            _dialogService = dialogService;
        }

        private Task Cancel()
        {
            // The null-conditional covers closing before any export was started.
            cancellationTokenSource?.Cancel();
            CanClose = true;
            return navigationService.Close(this);
        }

        private CancellationTokenSource cancellationTokenSource;

        private async Task Ok()
        {
            switch (StepNumber)
            {
                case 0:
                    var filePath = DestinationFolderPath?.Trim();
                    // Rejects both an empty path and the placeholder caption that the getter
                    // returns when nothing was picked.
                    if (string.IsNullOrEmpty(filePath) || this.destinationFolderPath.Equals(Strings.ImageExport_SelectButton_Text))
                    {
                        ValidationErrorText = Strings.ImageExport_FolderPath_Required;
                        return;
                    }

                    // If the folder was not validated, the step stays at 0 and the error text set
                    // by the picker remains.
                    if (_validSelectedDestination)
                    {
                        StepNumber = 1;
                        CanClose = false;

                        cancellationTokenSource = new CancellationTokenSource();
                        // The export runs on a thread-pool task that Ok does not await, so the
                        // command returns at once while step 1 is shown. Success moves to step 2;
                        // any exception, cancellation included, is logged, its message shown, and
                        // the flow returns to step 0.
                        Task.Run(async () =>
                        {
                            try
                            {
                                await _photoExportService.ExportPhotos(filePath, _imageIds, cancellationTokenSource.Token);
                                CanClose = true;
                                StepNumber = 2;
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex, "Photo export failed.");
                                ValidationErrorText = ex.Message;
                                CanClose = true;
                                StepNumber = 0;
                            }
                        }, cancellationTokenSource.Token);
                    }
                    break;

                // In step 2 the OK button acts as a close button.
                case 2:
                    await navigationService.Close(this);
                    break;
                // Step 1 lands here, although IsOkButtonEnabled keeps the button disabled during
                // that step.
                default:
                    if (logger.IsWarnEnabled)
                        logger.Warn(Strings.ErrorMessage_Invalid_StepNumber, StepNumber);

                    throw new ArgumentException(Strings.ErrorMessage_Invalid_StepNumber);
            }
        }

        public override void Prepare(ImageExportDialogViewModelParameters parameter)
        {
            // CanClose starts true so the dialog can be closed before any export begins.
            _imageIds = parameter.ImageIds;
            CanClose = true;
        }

        private Task ExecuteFolderPicker()
        {
            // Turned off before the picker opens, so cancelling the picker or choosing a rejected
            // folder leaves OK disabled.
            CanStartExport = false;

            // Reopens at the last chosen folder only if it still exists on disk; otherwise the
            // picker uses its own default.
            var dialogOptions = new FolderPickerDialogOptions { Title = Strings.AddLibrary_Title, InitialDirectory = destinationFolderPath != null && Directory.Exists(destinationFolderPath) ? destinationFolderPath : null };
            FilePickerDialogResult result = _dialogService.FolderPickerDialog(dialogOptions);

            if (result.DialogResult == DialogResult.OK)
            {
                ValidationErrorText = string.Empty;
                DestinationFolderPath = result.SelectedPath;
                var destinationPath = this.DestinationFolderPath.Trim();

                // Result values other than the three handled below leave OK disabled with an empty
                // error text.
                var canExport = _photoExportService.CanExportToDestination(destinationPath);
                _validSelectedDestination = false;

                if (canExport == PhotoExportResults.Success)
                {
                    CanStartExport = true;
                    _validSelectedDestination = true;
                }
                else if (canExport == PhotoExportResults.InvalidDirectoryPath)
                {
                    ValidationErrorText = Strings.ImageExport_InvalidDirectoryPath;
                }
                else if (canExport == PhotoExportResults.LibraryPathSelected)
                {
                    ValidationErrorText = Strings.ImageExport_LibraryPathSelected_Error;
                }
            }
            return Task.CompletedTask;
        }
    }
}
