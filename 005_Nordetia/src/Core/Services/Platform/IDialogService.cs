/*
 * Defines the dialog surface: alert, information, error, success, exception and input messages,
 * yes/no, ok/cancel and yes/no/cancel confirmations, file and folder pickers, and two license
 * dialogs.
 */
using System;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Platform
{
    public interface IDialogService
    {
        void AlertDialog(string message);
        void AlertDialog(string message, string title);
        void InformationDialog(string message, string title);
        void ErrorDialog(string message, string title);
        void DispatchAlertDialog(string message);
        void DispatchAlertDialog(string message, string title);

        /// <summary>
        /// The click handler is optional and defaults to null, so callers can supply help link text
        /// without handling the click.
        /// </summary>
        void DispatchAlertDialog(string message, string title, string helpLink, 
            string helpLinkTitle, string helpLinkLabel, Func<object,bool> linkClickHandlerFunc=null);
        

        void DispatchSuccessDialog(string message);
        void DispatchSuccessDialog(string message, string title);

        /// <summary>
        /// These overloads hand the chosen DialogResult back as the method's return value.
        /// </summary>
        DialogResult ConfirmDialogYesNo(string message);
        DialogResult ConfirmDialogYesNo(string message, string title);
        DialogResult ConfirmDialogYesNo(string message, string title, DialogIconType iconType);

        DialogResult ConfirmDialogOkCancel(string message);
        DialogResult ConfirmDialogOkCancel(string message, string title);
    
        DialogResult ConfirmDialogYesNoCancel(string message, string title);

        DialogResult ConfirmDialogYesNoCancel(string message, string title, string helpLink,
            string helpLinkTitle, string helpLinkLabel);
        /// <summary>
        /// Unlike the returning overloads, this one passes the result to clickHandler and returns
        /// nothing.
        /// </summary>
        void ConfirmDialogYesNo(string message, string title, Action<DialogResult> clickHandler);

        void ExceptionDialog(Exception ex, string message);
        void ExceptionDialog(Exception ex, string message, string title);

        FilePickerDialogResult FolderPickerDialog(FolderPickerDialogOptions options);
        FilePickerDialogResult FilePickerDialog(FilePickerDialogOptions options);

        /// <summary>
        /// Both license dialogs return Task, so callers can await them.
        /// </summary>
        Task ShowLicenseExpiryReminderDialog(LicenseExpiryReminderViewModelParameters parameters);
        Task ShowLicenseDialog();
        /// <summary>
        /// Omitting defaultValue passes an empty string.
        /// </summary>
        string ShowInputDialog(string message, string title, string defaultValue = "");
    }

    
}
