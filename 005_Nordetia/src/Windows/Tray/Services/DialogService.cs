using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MsgBox;
using Nordetia.ApplicationServices;
using Nordetia.Core;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Windows.Tray.Properties;
using Microsoft.WindowsAPICodePack.Dialogs;
using MvvmCross;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.View.Suggestions;
using FaceScanStrings = Nordetia.ViewModels.Resources.Strings;

namespace Nordetia.Windows.Tray.Services
{
	/// <summary>
	/// Concrete implementation of <see cref="IDialogService"/> for displaying standard dialog boxes in Windows.
	/// </summary>
	public class DialogService : IDialogService
	{
		private IMessageBoxService _msgBoxService;

		/// <summary>
		/// Initializes a new instance of the <see cref="DialogService"/> class.
		/// </summary>
		public DialogService()
		{
			this._msgBoxService = new MsgBox.MessageBoxService();
			// The style is set once here and applies to every dialog this instance shows.
			this._msgBoxService.Style = MsgBoxStyle.ApplicationDefault;
		}

		/// <summary>
		/// Displays an alert dialog with the specified message and title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		public void AlertDialog(string message, string title)
		{
			_msgBoxService.Show(message, title, MsgBoxButtons.OK, MsgBoxImage.None);
		}

		/// <summary>
		/// Displays an informational dialog with the specified message and title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		public void InformationDialog(string message, string title)
		{
			_msgBoxService.Show(message, title, MsgBoxButtons.OK, MsgBoxImage.Information);
		}

		/// <summary>
		/// Displays an error dialog with the specified message and title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		public void ErrorDialog(string message, string title)
		{
			_msgBoxService.Show(message, title, MsgBoxButtons.OK, MsgBoxImage.Stop);
		}

		/// <summary>
		/// Displays an alert dialog with the specified message and the default title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		public void AlertDialog(string message)
		{
			AlertDialog(message, Resources.App_Title);
		}

		/// <summary>
		/// Displays an alert dialog on the dispatcher thread with the specified message and the default title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		public void DispatchAlertDialog(string message)
		{
			DispatchAlertDialog(message, Resources.App_Title);
		}

		/// <summary>
		/// Displays an alert dialog on the dispatcher thread with the specified message and title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		public void DispatchAlertDialog(string message, string title)
		{
			// Invoke runs the dialog synchronously on the UI thread, so a background caller blocks
			// until the user closes it. Application.Current must exist when this is called.
			Application.Current.Dispatcher.Invoke(() => { _msgBoxService.Show(message, title, MsgBoxButtons.OK, MsgBoxImage.None); });
		}

		/// <summary>
		/// Displays a success dialog on the dispatcher thread with the specified message and the default title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		public void DispatchSuccessDialog(string message)
		{
			DispatchSuccessDialog(message, Resources.App_Title);
		}

		/// <summary>
		/// Displays a success dialog on the dispatcher thread with the specified message and title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		public void DispatchSuccessDialog(string message, string title)
		{
			// Success uses the information icon, so it looks the same as InformationDialog but is
			// marshalled onto the UI thread.
			Application.Current.Dispatcher.Invoke(() => {
				_msgBoxService.Show(message, title, MsgBoxButtons.OK, MsgBoxImage.Information);
			});
		}

		/// <summary>
		/// Displays an alert dialog on the dispatcher thread with the specified message, title, help link, help link title, and help link label.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		/// <param name="helpLink">The help link URL.</param>
		/// <param name="helpLinkTitle">The title of the help link.</param>
		/// <param name="helpLinkLabel">The label of the help link.</param>
		public void DispatchAlertDialog(string message, string title, string helpLink, string helpLinkTitle, string helpLinkLabel, Func<object, bool> linkClickHandlerFunc = null )
		{
			// A null linkClickHandlerFunc is passed straight to the message box service.
			Application.Current.Dispatcher.Invoke(() => _msgBoxService.Show(message,title, MsgBoxButtons.OK, MsgBoxImage.Alert, MsgBoxResult.None, helpLink, helpLinkTitle, helpLinkLabel, linkClickHandlerFunc));
		}

		/// <summary>
		/// Displays a confirmation dialog with "Yes" and "No" options on the dispatcher thread with the specified message, title, and click handler.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		/// <param name="clickHandler">The action to perform based on the user's selection.</param>
		public void ConfirmDialogYesNo(string message, string title, Action<DialogResult> clickHandler)
		{
			// The handler runs on the UI thread after the dialog closes, and the calling thread
			// waits for both to finish.
			Application.Current.Dispatcher.Invoke(() =>
			{
				var res = ConfirmDialogYesNo(message, title);
				clickHandler(res); 
			});
		}

		/// <summary>
		/// Displays a confirmation dialog with "Yes" and "No" options and the default title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <returns>The result of the user's selection.</returns>
		public DialogResult ConfirmDialogYesNo(string message)
		{
			return ConfirmDialogYesNo(message, Resources.App_Title);
		}

		/// <summary>
		/// Displays a confirmation dialog with "Yes" and "No" options.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		/// <returns>The result of the user's selection.</returns>
		public DialogResult ConfirmDialogYesNo(string message, string title)
		{
			// No is passed as the default result. Any outcome other than an explicit Yes,
			// including closing the window, is reported as No.
			if (_msgBoxService.Show(message, title, MsgBoxButtons.YesNo, MsgBoxImage.Question, MsgBoxResult.No) == MsgBoxResult.Yes)
				return DialogResult.Yes;

			return DialogResult.No;
		}

		/// <summary>
		/// Displays a confirmation dialog with "OK" and "Cancel" options and the default title.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <returns>The result of the user's selection.</returns>
		public DialogResult ConfirmDialogOkCancel(string message)
		{
			return ConfirmDialogOkCancel(message, Resources.App_Title);
		}

		/// <summary>
		/// Displays a confirmation dialog with "OK" and "Cancel" options.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		/// <returns>The result of the user's selection.</returns>
		public DialogResult ConfirmDialogOkCancel(string message, string title)
		{
			// Cancel is the default, and anything but an explicit OK is reported as Cancel.
			if (_msgBoxService.Show(message, title, MsgBoxButtons.OKCancel, MsgBoxImage.Question, MsgBoxResult.Cancel) == MsgBoxResult.OK)
				return DialogResult.OK;

			return DialogResult.Cancel;
		}

		/// <summary>
		/// Displays a confirmation dialog with "Yes", "No", and "Cancel" options.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		/// <returns>The result of the user's selection.</returns>
		public DialogResult ConfirmDialogYesNoCancel(string message, string title)
		{
			// In this overload Yes is the default button. Every result other than Yes or No, such
			// as closing the window, maps to Cancel.
			switch (_msgBoxService.Show(message, title, MsgBoxButtons.YesNoCancel, MsgBoxImage.Question, MsgBoxResult.Yes))
			{
				case MsgBoxResult.Yes:
					return DialogResult.Yes;
				case MsgBoxResult.No:
					return DialogResult.No;
				default:
					return DialogResult.Cancel;
			}
		}

		/// <summary>
		/// Displays a folder picker dialog.
		/// </summary>
		/// <param name="options">The options for the folder picker dialog.</param>
		/// <returns>The result of the folder picker dialog.</returns>
		public FilePickerDialogResult FolderPickerDialog(FolderPickerDialogOptions options)
		{
			// The constructor string is immediately overridden by options.Title a few lines below.
			// The using block disposes the native dialog even when ShowDialog throws.
			using (var dlg = new CommonOpenFileDialog("Select a Folder"))
			{
				dlg.IsFolderPicker = true;
				dlg.InitialDirectory = options.InitialDirectory;
				dlg.AllowNonFileSystemItems = false;
				dlg.Multiselect = false;
				dlg.Title = options.Title;

				// The result starts as Cancel, so closing the dialog or any outcome other than Ok
				// reports Cancel with no SelectedPath.
				var result = new FilePickerDialogResult();
				result.DialogResult = DialogResult.Cancel;

				// SingleOrDefault returns the single active window or null when the app has no
				// active window, as is usual for a tray app. With a null owner the picker opens
				// unowned. If more than one window reports IsActive, SingleOrDefault throws.
				var owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
				if (dlg.ShowDialog(owner) == CommonFileDialogResult.Ok)
				{
					result.DialogResult = DialogResult.OK;
					result.SelectedPath = dlg.FileName;
				}

				return result;
			}
		}

		/// <summary>
		/// Displays a file picker dialog.
		/// </summary>
		/// <param name="options">The options for the file picker dialog.</param>
		/// <returns>The result of the file picker dialog.</returns>
		public FilePickerDialogResult FilePickerDialog(FilePickerDialogOptions options)
		{
			using (var dlg = new CommonOpenFileDialog("Select a File"))
			{
				dlg.IsFolderPicker = false;
				dlg.InitialDirectory = options.InitialDirectory;
				dlg.AllowNonFileSystemItems = false;
				dlg.Title = options.Title;
				// EnsureFileExists makes the dialog itself reject a typed name that does not
				// exist.
				dlg.EnsureFileExists = true;
				dlg.Multiselect = false;

				// Filters are added only when some are supplied. An empty list leaves the dialog
				// unfiltered. FileTypeFilters must not be null, because Any() is called on it.
				if (options.FileTypeFilters.Any())
				{
					foreach (var fileTypeFilter in options.FileTypeFilters.Select(a => new CommonFileDialogFilter(a.DisplayName, a.ExtensionList)))
					{
						dlg.Filters.Add(fileTypeFilter);
					}
				}

				var result = new FilePickerDialogResult();
				result.DialogResult = DialogResult.Cancel;

				// The owner is resolved the same way as in the folder picker, so the same null and
				// multiple-window rules apply.
				var owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
				if (dlg.ShowDialog(owner) == CommonFileDialogResult.Ok)
				{
					result.DialogResult = DialogResult.OK;
					result.SelectedPath = dlg.FileName;
				}

				return result;
			}
		}

		public DialogResult ConfirmDialogYesNo(string message, string title, DialogIconType iconType)
		{
			// Question is the fallback, so any icon type other than Question or Warning also shows
			// the question icon.
			MsgBoxImage iconToSet = MsgBoxImage.Question;
			switch (iconType)
			{
				case DialogIconType.Question:
					iconToSet = MsgBoxImage.Question;
					break;
				case DialogIconType.Warning:
					iconToSet = MsgBoxImage.Warning;
					break;
			}
			// No is the default button, so a careless Enter declines the action.
			if (_msgBoxService.Show(message, title, MsgBoxButtons.YesNo, iconToSet, MsgBoxResult.No) == MsgBoxResult.Yes)
				return DialogResult.Yes;

			return DialogResult.No;
		}

		/// <summary>
		/// Displays an exception dialog with the specified exception and message.
		/// </summary>
		/// <param name="ex">The exception to display.</param>
		/// <param name="message">The message to display in the dialog.</param>
		public void ExceptionDialog(Exception ex, string message)
		{
			ExceptionDialog(ex, message, Resources.Dialog_UnhandledExceptionTitle);
		}

		/// <summary>
		/// Displays an exception dialog with the specified exception, message, and title.
		/// </summary>
		/// <param name="ex">The exception to display.</param>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		public void ExceptionDialog(Exception ex, string message, string title)
		{
			// The exception object takes the place of the message text, and the message argument
			// goes into the help-link label slot, using the same argument order as the help-link
			// overload above. The support link always points at the registration URL.
			_msgBoxService.Show(ex, title, MsgBoxButtons.Details, MsgBoxImage.Stop, MsgBoxResult.None, ApplicationConstants.REGISTRATION_URL, "Support", message, null, true);
		}

		/// <summary>
		/// Displays a confirmation dialog with "Yes", "No", and "Cancel" options, including a help link.
		/// </summary>
		/// <param name="message">The message to display in the dialog.</param>
		/// <param name="title">The title of the dialog.</param>
		/// <param name="helpLink">The help link URL.</param>
		/// <param name="helpLinkTitle">The title of the help link.</param>
		/// <param name="helpLinkLabel">The label of the help link.</param>
		/// <returns>The result of the user's selection.</returns>
		public DialogResult ConfirmDialogYesNoCancel(string message, string title, string helpLink, string helpLinkTitle, string helpLinkLabel)
		{
		    // Unlike the overload without a help link, Cancel is the default button here.
		    switch (_msgBoxService.Show(message, title, MsgBoxButtons.YesNoCancel, MsgBoxImage.Question, MsgBoxResult.Cancel, helpLink, helpLinkTitle, helpLinkLabel))
		    {
			    case MsgBoxResult.Yes:
				    return DialogResult.Yes;
			    case MsgBoxResult.No:
				    return DialogResult.No;
			    default:
				    return DialogResult.Cancel;
		    }
		}

		public Task ShowLicenseExpiryReminderDialog(LicenseExpiryReminderViewModelParameters parameters)
		{
			// The dialog is queued with BeginInvoke and this method returns a completed task at
			// once, so awaiting it does not wait for the reminder to be shown or closed.
			// Exceptions raised inside the async lambda do not reach the caller.
			Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
			{
				var navigationService = Mvx.IoCProvider.Resolve<MvvmCross.Navigation.IMvxNavigationService>();
				var viewModelLoader = Mvx.IoCProvider.Resolve<IMvxViewModelLoader>();

				// The view model is loaded by hand so that the parameters are passed to it before
				// navigation. The plain generic Navigate call would not carry them.
				IMvxViewModel viewModel = viewModelLoader.LoadViewModel(
					MvxViewModelRequest.GetDefaultRequest(typeof(LicenseExpiryReminderViewModel)),
					parameters,
					null,
					null);

				await navigationService.Navigate(viewModel);
			}));

			return Task.CompletedTask;
		}

		public Task ShowLicenseDialog()
		{
			// Like the reminder dialog, this returns before navigation runs, and the caller cannot
			// observe completion or failure.
			Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
			{
				var navigationService = Mvx.IoCProvider.Resolve<MvvmCross.Navigation.IMvxNavigationService>();
				await navigationService.Navigate<LicenseViewModel>();
			}));

			return Task.CompletedTask;
		}

		public FaceScanMode? PromptForFaceScanMode(FaceScanMode defaultMode = FaceScanMode.AddNewFaces)
		{
			// Yes adds new faces, No scans existing faces only, Cancel (or closing) gives null.
			string message = string.Format("{0}\n\n{1}: {2}\n{3}: {4}",
				FaceScanStrings.FaceScanMode_Question,
				FaceScanStrings.FaceScanMode_AddNewFaces_Title, FaceScanStrings.FaceScanMode_AddNewFaces_Description,
				FaceScanStrings.FaceScanMode_ExistingOnly_Title, FaceScanStrings.FaceScanMode_ExistingOnly_Description);
			MsgBoxResult defaultResult = defaultMode == FaceScanMode.ExistingFacesOnly ? MsgBoxResult.No : MsgBoxResult.Yes;
			switch (_msgBoxService.Show(message, FaceScanStrings.FaceScanMode_DialogTitle, MsgBoxButtons.YesNoCancel, MsgBoxImage.Question, defaultResult))
			{
				case MsgBoxResult.Yes:
					return FaceScanMode.AddNewFaces;
				case MsgBoxResult.No:
					return FaceScanMode.ExistingFacesOnly;
				default:
					return null;
			}
		}

		public string PromptForLibraryFolder(Library library, string title)
		{
			return PromptForLibraryFolder(new List<Library> { library }, title);
		}

		public string PromptForLibraryFolder(IList<Library> libraries, string title)
		{
			// The picker opens in the first library; a folder outside every given library counts
			// as no valid selection.
			var options = new FolderPickerDialogOptions
			{
				Title = title,
				InitialDirectory = libraries.FirstOrDefault()?.Path
			};
			FilePickerDialogResult result = FolderPickerDialog(options);
			if (result.DialogResult != DialogResult.OK || string.IsNullOrEmpty(result.SelectedPath))
			{
				return null;
			}
			bool insideLibrary = libraries.Any(library => library != null && IOUtilities.IsSubPathOf(result.SelectedPath, library.Path));
			return insideLibrary ? result.SelectedPath : null;
		}

		public string ShowInputDialog(string message, string title, string defaultValue = "")
		{
			var dlg = new InputFilterDialog(message, title, defaultValue);

			// ShowDialog returns a nullable bool, so only an explicit true accepts the text.
			// Cancelling returns null, which callers can tell apart from an empty string the user
			// entered.
			if (dlg.ShowDialog() == true)
				return dlg.ResponseText;

			return null;
		}
	}
}
