/*
 * Drives a dialog that exports a set of images, given by id, to a folder the user picks.
 * StepNumber tracks the phase: 0 while the folder is chosen, 1 while the export runs, and 2 once
 * it has finished. The button-enabled properties are derived from the step.
 * ChooseDestinationFolder opens a folder picker and asks the export service whether that folder is
 * usable. OkAsync at step 0 starts the export on a background task with a cancellation token that
 * Cancel can trigger; at step 2 it closes the dialog. Prepare must run before ExportSummaryText is
 * read, because it supplies the id array.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Services.Export;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;
namespace Nordetia.ViewModels
{
	public class ImageExportDialogViewModelParameters
	{
		public long[] ImageIds { get; set; }
	}
	public class ImageExportDialogViewModel : MvxViewModel<ImageExportDialogViewModelParameters>
	{
		private Nordetia.Core.Services.Export.IPhotoExportService photoExportService;

		private Nordetia.Core.Services.Platform.IDialogService dialogService;

		/// <summary>
		/// Set by Prepare. ExportSummaryText reads its Length, which throws if this is still null.
		/// </summary>
		private long[] imageFileIds;

		private int stepNumber;

		private string destinationFolderPath;

		private string validationErrorText;

		private bool canStartExport;

		private MvxCommand okCommand;

		private MvxCommand cancelCommand;

		private MvxCommand chooseDestinationFolderCommand;

		private CancellationTokenSource cancellationTokenSource;

		private readonly IMvxNavigationService navigationService;

		private Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Set to true only when CanExportToDestination accepts the chosen folder. OkAsync requires
		/// it before starting.
		/// </summary>
		private bool isValidFolderPath = false;

		public int StepNumber
		{
			get
			{
				return stepNumber;
			}
			private set
			{
				SetProperty(ref stepNumber, value, "StepNumber");
				// Both button states are computed from stepNumber, so every step change announces
				// them again.
				RaisePropertyChanged("IsCancelButtonEnabled");
				RaisePropertyChanged("IsOkButtonEnabled");
			}
		}

		public string DestinationFolderPath
		{
			get
			{
				// While no folder has been chosen, this returns the select-button caption rather
				// than null.
				return destinationFolderPath ?? global::Nordetia.ViewModels.Resources.Strings.ImageExport_SelectButton_Text;
			}
			set
			{
				SetProperty(ref destinationFolderPath, value, "DestinationFolderPath");
			}
		}

		public string ValidationErrorText
		{
			get
			{
				return validationErrorText;
			}
			private set
			{
				SetProperty(ref validationErrorText, value, "ValidationErrorText");
			}
		}

		/// <summary>
		/// Cancel is enabled at steps 0 and 1, and disabled once the export has finished at step 2.
		/// </summary>
		public bool IsCancelButtonEnabled => stepNumber < 2;

		/// <summary>
		/// OK is disabled while the export runs. At step 2 it stays enabled as long as
		/// canStartExport is still true, which lets it close the dialog.
		/// </summary>
		public bool IsOkButtonEnabled => canStartExport && stepNumber != 1;

		public bool CanStartExport
		{
			get
			{
				return canStartExport;
			}
			set
			{
				SetProperty(ref canStartExport, value, "CanStartExport");
				RaisePropertyChanged("IsOkButtonEnabled");
			}
		}

		public bool CanClose { get; set; }

		public string ExportSummaryText => string.Format(global::Nordetia.ViewModels.Resources.Strings.ImportData_Execute_Summary, imageFileIds.Length);

		public MvxCommand OkCommand => okCommand ?? (okCommand = new MvxCommand(async delegate
		{
			await OkAsync();
		}));

		public MvxCommand CancelCommand => cancelCommand ?? (cancelCommand = new MvxCommand(async delegate
		{
			await Cancel();
		}));

		public MvxCommand ChooseDestinationFolderCommand => chooseDestinationFolderCommand ?? (chooseDestinationFolderCommand = new MvxCommand(async delegate
		{
			await ChooseDestinationFolder();
		}));

		public ImageExportDialogViewModel(IMvxNavigationService navigationService, Nordetia.Core.Services.Export.IPhotoExportService photoExportService, Nordetia.Core.Services.Platform.IDialogService dialogService)
			: base()
		{
			this.navigationService = navigationService;
			this.photoExportService = photoExportService;
			this.dialogService = dialogService;
		}

		private async Task Cancel()
		{
			// The token source exists only after an export has started. Before that, the call does
			// nothing.
			cancellationTokenSource?.Cancel();
			CanClose = true;
			await navigationService.Close(this);
		}

		private async Task OkAsync()
		{
			switch (StepNumber)
			{
			case 0:
			{
				string trimmedFolderPath = DestinationFolderPath?.Trim();
				// The property returns the placeholder caption while no folder is chosen, so the
				// trimmed value is compared against that caption.
				if (string.IsNullOrEmpty(trimmedFolderPath) || trimmedFolderPath.Equals(global::Nordetia.ViewModels.Resources.Strings.ImageExport_SelectButton_Text))
				{
					ValidationErrorText = global::Nordetia.ViewModels.Resources.Strings.ImageExport_FolderPath_Required;
				}
				else if (isValidFolderPath)
				{
					StepNumber = 1;
					CanClose = false;
					// A new source is created for each export, so cancelling an earlier run has no
					// effect on a later one.
					cancellationTokenSource = new CancellationTokenSource();
					// The task is started without being awaited. An exception inside it is logged
					// and shown, and the dialog returns to step 0.
					Task.Run(async delegate
					{
						try
						{
							await photoExportService.ExportPhotos(trimmedFolderPath, imageFileIds, cancellationTokenSource.Token);
							CanClose = true;
							StepNumber = 2;
						}
						catch (Exception ex)
						{
							logger.Error(ex, "OkAsync : export failed");
							ValidationErrorText = ex.Message;
							CanClose = true;
							StepNumber = 0;
						}
					}, cancellationTokenSource.Token);
				}
				break;
			}
			case 2:
				// At step 2, OK only closes the dialog.
				await navigationService.Close(this);
				break;
			// Step 1, while the export runs, and any other value are rejected: a warning is
			// logged, then an exception is thrown.
			default:
				if (logger.IsWarnEnabled)
				{
					logger.Warn<int>("OkAsync : Can only be invoked with steps 0 or 2, current = {0}", StepNumber);
				}
				throw new ArgumentException("OkAsync should only be invoked in steps 0 and 2");
			}
		}

		public override void Prepare(ImageExportDialogViewModelParameters parameter)
		{
			imageFileIds = parameter.ImageIds;
			// A freshly prepared dialog can be closed until an export starts.
			CanClose = true;
		}

		private Task ChooseDestinationFolder()
		{
			// Export stays disabled unless the newly picked folder passes the check. Cancelling
			// the picker also leaves it disabled, even if a folder was accepted before.
			CanStartExport = false;
			FolderPickerDialogOptions folderPickerDialogOptions = new FolderPickerDialogOptions
			{
				Title = global::Nordetia.ViewModels.Resources.Strings.AddLibrary_Title,
				InitialDirectory = ((destinationFolderPath != null && Directory.Exists(destinationFolderPath)) ? destinationFolderPath : null)
			};
			FilePickerDialogResult filePickerDialogResult = dialogService.FolderPickerDialog(folderPickerDialogOptions);
			if (filePickerDialogResult.DialogResult == Nordetia.Core.Services.Platform.DialogResult.OK)
			{
				ValidationErrorText = string.Empty;
				DestinationFolderPath = filePickerDialogResult.SelectedPath;
				string trimmedFolderPath = DestinationFolderPath.Trim();
				// A result of 0 means the folder is usable. The two known error codes map to
				// messages. Any other code sets no message and leaves export disabled.
				int exportCheckResult = photoExportService.CanExportToDestination(trimmedFolderPath);
				// Reset before the check, so a rejected folder never keeps an acceptance from an
				// earlier pick.
				isValidFolderPath = false;
				switch (exportCheckResult)
				{
				case 0:
					CanStartExport = true;
					isValidFolderPath = true;
					break;
				case ErrorCodes.ERR_EXPORT_INVALID_PATH:
					ValidationErrorText = global::Nordetia.ViewModels.Resources.Strings.ImageExport_InvalidDirectoryPath;
					break;
				case ErrorCodes.ERR_EXPORT_PATH_IS_LIBRARY:
					ValidationErrorText = global::Nordetia.ViewModels.Resources.Strings.ImageExport_LibraryPathSelected_Error;
					break;
				}
			}
			return Task.CompletedTask;
		}
	}
}
