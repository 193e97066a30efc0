using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Service for displaying user dialogs and confirmations.
    /// Provides convenient access to various dialog types and user prompts.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Displays a simple alert dialog with a message.
        /// </summary>
        void AlertDialog(string message);

        /// <summary>
        /// Displays an alert dialog with a message and title.
        /// </summary>
        void AlertDialog(string message, string title);

        /// <summary>
        /// Displays an information dialog with a title and message.
        /// </summary>
        void InformationDialog(string message, string title);

        /// <summary>
        /// Displays an error dialog with a title and error message.
        /// </summary>
        void ErrorDialog(string message, string title);

        /// <summary>
        /// Dispatches an alert dialog with a message to the UI thread.
        /// </summary>
        void DispatchAlertDialog(string message);

        /// <summary>
        /// Dispatches an alert dialog with a message and title to the UI thread.
        /// </summary>
        void DispatchAlertDialog(string message, string title);

        /// <summary>
        /// Dispatches a message to the UI thread.
        /// </summary>
        void DispatchAlertDialog(string message, string title, string helpLink, string helpLinkTitle, string helpLinkLabel, Func<object, bool> linkClickHandlerFunc = null);

        /// <summary>
        /// Success dialogs are dispatched to the UI thread, like the other Dispatch methods.
        /// </summary>
        void DispatchSuccessDialog(string message);
        /// <summary>
        /// Same as above, with a title.
        /// </summary>
        void DispatchSuccessDialog(string message, string title);

        /// <summary>
        /// Displays a confirmation dialog with Yes/No options.
        /// </summary>
        /// <returns>Yes or No result</returns>
        DialogResult ConfirmDialogYesNo(string message);

        /// <summary>
        /// Displays a confirmation dialog with Yes/No options and a title.
        /// </summary>
        /// <param name="message">The confirmation message.</param>
        /// <param name="title">The dialog title.</param>
        /// <returns>Yes or No result.</returns>
        DialogResult ConfirmDialogYesNo(string message, string title);

        /// <summary>
        /// Displays a confirmation dialog with Yes/No options, a title, and an icon type.
        /// </summary>
        /// <param name="message">The confirmation message.</param>
        /// <param name="title">The dialog title.</param>
        /// <param name="iconType">The icon type (Question or Warning).</param>
        /// <returns>Yes or No result.</returns>
        DialogResult ConfirmDialogYesNo(string message, string title, DialogIconType iconType);

        /// <summary>
        /// Displays a confirmation dialog with OK/Cancel options.
        /// </summary>
        /// <returns>OK or Cancel result</returns>
        DialogResult ConfirmDialogOkCancel(string message);

        /// <summary>
        /// Displays a confirmation dialog with OK/Cancel options.
        /// </summary>
        DialogResult ConfirmDialogOkCancel(string message, string title);

        /// <summary>
        /// Displays a confirmation dialog with Yes/No/Cancel options.
        /// </summary>
        DialogResult ConfirmDialogYesNoCancel(string message, string title);

        /// <summary>
        /// Displays a confirmation dialog with Yes/No/Cancel options, with an optional help link.
        /// </summary>
        DialogResult ConfirmDialogYesNoCancel(string message, string title, string helpLink, string helpLinkTitle, string helpLinkLabel);

        /// <summary>
        /// Displays a Yes/No confirmation dialog and invokes a callback with the result.
        /// </summary>
        /// <param name="message">The confirmation message.</param>
        /// <param name="title">The dialog title.</param>
        /// <param name="clickHandler">Callback invoked with the user's Yes/No choice.</param>
        void ConfirmDialogYesNo(string message, string title, Action<DialogResult> clickHandler);

        /// <summary>
        /// Displays an error dialog with an exception and message.
        /// </summary>
        void ExceptionDialog(Exception ex, string message);

        /// <summary>
        /// Displays an error dialog with an exception, message and title.
        /// </summary>
        void ExceptionDialog(Exception ex, string message, string title);

        /// <summary>
        /// Displays a folder picker dialog.
        /// </summary>
        /// <param name="options">The FolderPickerDialogOptions object with our choices in.</param>
        FilePickerDialogResult FolderPickerDialog(FolderPickerDialogOptions options);

        /// <summary>
        /// Displays a file picker dialog to choose a specific file by type
        /// </summary>
        /// <param name="options">The FilePickerDialogOptions object with our choices in.</param>
        FilePickerDialogResult FilePickerDialog(FilePickerDialogOptions options);

        /// <summary>
        /// Displays a license expiry reminder dialog with a provided title, message, and link text.
        /// </summary>
        Task ShowLicenseExpiryReminderDialog(LicenseExpiryReminderViewModelParameters parameters);

        /// <summary>
        /// Displays a standard license dialog to the user.
        /// </summary>
        /// <returns>A task that completes when the license dialog is closed.</returns>
        Task ShowLicenseDialog();

        /// <summary>
        /// Displays a dialog with a message and a value where the user can enter a value.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="title"></param>
        /// <param name="defaultValue"></param>
        /// <returns>Returns the value entered by the user or null if cancelled.</returns>
        string ShowInputDialog(string message, string title, string defaultValue = "");

        /// <summary>
        /// Prompts the user to choose a face scan mode.
        /// </summary>
        /// <param name="defaultMode">The default selection.</param>
        /// <returns>The selected FaceScanMode, or null if cancelled.</returns>
        FaceScanMode? PromptForFaceScanMode(FaceScanMode defaultMode = FaceScanMode.AddNewFaces);

        /// <summary>
        /// Prompts user to select a folder in the library to import.
        /// </summary>
        /// <param name="library">The library to show in the library selection dialog.</param>
        /// <param name="title">The title for the folder picker dialog.</param>
        /// <returns>The selected folder path, or null if cancelled or no valid folder selected.</returns>
        string PromptForLibraryFolder(Library library, string title);

        /// <summary>
        /// Prompts the user to select a folder, choosing a library from the provided list.
        /// </summary>
        /// <param name="libraries">The libraries to present in the library selection dialog.</param>
        /// <param name="title">The title for the folder picker dialog.</param>
        /// <returns>The selected folder path, or null if cancelled or no valid folder selected.</returns>
        string PromptForLibraryFolder(IList<Library> libraries, string title);
    }
}
