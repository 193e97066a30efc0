/*
 * A dialog that receives a Library in Prepare, lets the user pick a new root path for it, and runs
 * the migration through ILibraryPathMigrationService, returning a DialogResult. Each change to
 * NewPath starts an asynchronous validation, which sets the message, the error and warning flags,
 * and CanMigrate. MigrateCommand is enabled only when CanMigrate is true and no migration is
 * running. Migrating validates the path again, asks for confirmation if it does not exist, and
 * sets IsMigrating while the service works. On success it shows a message and closes with OK.
 * Exceptions are logged and shown in dialogs rather than thrown to the caller.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels.Dialogs;

public class LibraryPathMigrationViewModel : MvxViewModel<Library, DialogResult>
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly IMvxNavigationService navigationService;
    private readonly ILibraryPathMigrationService pathMigrationService;
    private readonly IDialogService dialogService;

    private string currentPath;
    private string newPath;
    private string validationMessage;
    private bool isValidationError;
    private bool isValidationWarning;
    private bool isMigrating;
    private bool canMigrate;

    public Library Library { get; private set; }

    public string CurrentPath
    {
        get => currentPath;
        set => SetProperty(ref currentPath, value);
    }

    public string NewPath
    {
        get => newPath;
        set
        {
            if(SetProperty(ref newPath, value))
            {
                // The validation Task is not awaited here. The setter returns at once, and the
                // message, flags and CanMigrate update when the service call completes.
                ValidatePath();
            }
        }
    }

    public string ValidationMessage
    {
        get => validationMessage;
        set => SetProperty(ref validationMessage, value);
    }

    public bool IsValidationError
    {
        get => isValidationError;
        set => SetProperty(ref isValidationError, value);
    }

    public bool IsValidationWarning
    {
        get => isValidationWarning;
        set => SetProperty(ref isValidationWarning, value);
    }

    public bool IsMigrating
    {
        get => isMigrating;
        set => SetProperty(ref isMigrating, value);
    }

    public bool CanMigrate
    {
        get => canMigrate;
        set => SetProperty(ref canMigrate, value);
    }

    public string Title => Strings.LibraryPathMigration_Title;
    public string CurrentPathLabel => Strings.LibraryPathMigration_CurrentPath;
    public string NewPathLabel => Strings.LibraryPathMigration_NewPath;
    public string BrowseButtonText => Strings.LibraryPathMigration_Browse;
    public string MigrateButtonText => Strings.LibraryPathMigration_Migrate;
    public string CancelButtonText => Strings.Dialog_Cancel;
    public string MigratingMessage => Strings.LibraryPathMigration_Migrating;

    public MvxCommand BrowseCommand { get; }
    public MvxCommand MigrateCommand { get; }
    public MvxCommand CancelCommand { get; }

    public LibraryPathMigrationViewModel(
        IMvxNavigationService navigationService,
        ILibraryPathMigrationService pathMigrationService,
        IDialogService dialogService)
    {
        this.navigationService = navigationService;
        this.pathMigrationService = pathMigrationService;
        this.dialogService = dialogService;

        BrowseCommand = new MvxCommand(BrowseForFolder);
        // Both flags gate the command, so Migrate stays disabled during validation failures and
        // while a migration is running.
        MigrateCommand = new MvxCommand(async () => await MigratePath(), () => CanMigrate && !IsMigrating);
        CancelCommand = new MvxCommand(Cancel);
    }

    /// <summary>
    /// Library must be assigned before NewPath, because setting NewPath starts validation and that
    /// reads Library.Id. newPath starts as null, so assigning the current path counts as a change
    /// and validates it at once.
    /// </summary>
    public override void Prepare(Library library)
    {
        Library = library;
        CurrentPath = library.Path;
        NewPath = library.Path;
    }

    private void BrowseForFolder()
    {
        try
        {
            // The picker opens at whatever path is currently entered.
            FolderPickerDialogOptions options = new FolderPickerDialogOptions
            {
                Title = Strings.LibraryPathMigration_SelectNewPath,
                InitialDirectory = NewPath
            };

            FilePickerDialogResult result = dialogService.FolderPickerDialog(options);

            // NewPath changes, and therefore validation runs, only when the user confirms with OK
            // and picks a non-blank path.
            if(result.DialogResult == DialogResult.OK && !string.IsNullOrWhiteSpace(result.SelectedPath))
            {
                NewPath = result.SelectedPath;
            }
        }
        catch(Exception ex)
        {
            Logger.Error(ex, "Error browsing for folder");
            dialogService.ErrorDialog(Strings.LibraryPathMigration_BrowseError, Strings.Dialog_Error);
        }
    }

    private async Task ValidatePath()
    {
        try
        {
            // A blank path clears all feedback and disables Migrate without calling the service.
            if(string.IsNullOrWhiteSpace(NewPath))
            {
                ValidationMessage = string.Empty;
                IsValidationError = false;
                IsValidationWarning = false;
                CanMigrate = false;
                MigrateCommand.RaiseCanExecuteChanged();
                return;
            }

            PathValidationResult validationResult = await pathMigrationService.ValidateMigrationPath(Library.Id, NewPath);

            if(validationResult.IsValid)
            {
                // Check if path exists and warn if not
                if(!validationResult.PathExists)
                {
                    ValidationMessage = Strings.LibraryPathMigration_PathDoesNotExist;
                    IsValidationError = false;
                    IsValidationWarning = true;
                    CanMigrate = true; // Can still migrate, but warn user
                }
                else
                {
                    ValidationMessage = string.Empty;
                    IsValidationError = false;
                    IsValidationWarning = false;
                    CanMigrate = true;
                }
            }
            else
            {
                // For an invalid path, the service's own message is shown as an error and Migrate
                // is disabled.
                ValidationMessage = validationResult.ErrorMessage;
                IsValidationError = true;
                IsValidationWarning = false;
                CanMigrate = false;
            }

            MigrateCommand.RaiseCanExecuteChanged();
        }
        catch(Exception ex)
        {
            // Any validation failure is treated as an error state with Migrate disabled, so an
            // exception cannot leave an earlier result enabled.
            Logger.Error(ex, "Error validating path");
            ValidationMessage = Strings.LibraryPathMigration_ValidationError;
            IsValidationError = true;
            IsValidationWarning = false;
            CanMigrate = false;
            MigrateCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task MigratePath()
    {
        try
        {
            // Check if path exists, if not show confirmation
            PathValidationResult validationResult = await pathMigrationService.ValidateMigrationPath(Library.Id, NewPath);
            
            // This fresh result decides only whether to show the missing-path confirmation.
            if(!validationResult.PathExists)
            {
                DialogResult confirmResult = dialogService.ConfirmDialogYesNo(
                    Strings.LibraryPathMigration_PathDoesNotExistConfirm,
                    Strings.Dialog_Confirm,
                    DialogIconType.Warning);

                // Any answer other than Yes returns before IsMigrating is set, so no state has
                // changed.
                if(confirmResult != DialogResult.Yes)
                {
                    return;
                }
            }

            // Setting IsMigrating makes the command's CanExecute false, so it cannot start again
            // while the service call runs.
            IsMigrating = true;
            MigrateCommand.RaiseCanExecuteChanged();

            // Perform migration
            bool success = await pathMigrationService.MigrateLibraryPath(Library.Id, NewPath);

            // The flag is reset before the outcome dialogs, so Migrate becomes usable again after
            // a failure.
            IsMigrating = false;
            MigrateCommand.RaiseCanExecuteChanged();

            // The service reports failure by returning false. In that case the dialog stays open
            // for another attempt.
            if(success)
            {
                dialogService.DispatchSuccessDialog(
                    string.Format(Strings.LibraryPathMigration_Success, NewPath),
                    Strings.Dialog_Success);
                // Closing with OK returns the success result to whoever navigated to this dialog.
                await navigationService.Close(this, DialogResult.OK);
            }
            else
            {
                dialogService.ErrorDialog(Strings.LibraryPathMigration_Failed, Strings.Dialog_Error);
            }
        }
        catch(Exception ex)
        {
            Logger.Error(ex, "Error during path migration");
            // The flag is also reset here, because the exception may be thrown after IsMigrating
            // was set.
            IsMigrating = false;
            MigrateCommand.RaiseCanExecuteChanged();
            dialogService.ExceptionDialog(ex, Strings.LibraryPathMigration_Failed);
        }
    }

    private void Cancel()
    {
        // The Task returned by Close is not awaited.
        navigationService.Close(this, DialogResult.Cancel);
    }
}
