/*
 * Lets the user pick a Google Takeout folder and checks it before any import. The choose command
 * resets the earlier outcome, shows a folder picker that starts in My Pictures, and asks the
 * provider whether the folder can be imported. A nonzero code is turned into a message. Otherwise
 * the folder is scanned on a worker thread, and a summary is built from the success and failure
 * counts. CanProceed becomes true only when the scan finds at least one photo, and IsBusy is
 * raised for the length of the scan.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels.Import
{
    public class GoogleTakeoutImportViewModel : MvxViewModel
    {
        private IDialogService dialogService;
        private string validationError;
        private string selectedGoogleTakeoutArchive;
        private bool canProceed;
        private bool isBusy;
        private string scanResultSummaryText;
        private IMvxCommand chooseArchiveCommand;

        public string ValidationError
        {
            get
            { return validationError; }
            set
            {
                SetProperty(ref validationError, value);
            }
        }
        public string SelectedGoogleTakeoutArchive
        {
            get { return selectedGoogleTakeoutArchive; }
            set
            {
                SetProperty(ref selectedGoogleTakeoutArchive, value);
            }
        }
        public bool CanProceed
        {
            get
            { return canProceed; }
            set
            {
                SetProperty(ref canProceed, value);
            }
        }
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set 
            { 
                SetProperty(ref isBusy, value);
            }
        }
        public string ScanResultSummaryText
        {
            get 
            { 
                return scanResultSummaryText;
            }
            set
            {
                SetProperty(ref scanResultSummaryText, value);
            }
        }
        public IMvxCommand ChooseArchiveCommand
        {
            get
            {
                // The lambda awaits the import, so a second click while a scan runs starts another
                // pass.
                chooseArchiveCommand ??= new MvxCommand(async () => await ExecuteImport());
                return chooseArchiveCommand;
            }
        }

        public GoogleTakeoutImportViewModel(IDialogService dialogService)
        {
            this.dialogService = dialogService;

            // Until a folder is chosen, the path property holds this prompt text, not a path. The
            // field is set directly, so no change notice is raised while the object is being
            // built.
            selectedGoogleTakeoutArchive = Resources.Strings.ImportData_GoogleTakeout_SelectPath;
        }

        private async Task ExecuteImport()
        {
            // The reset comes first, so an earlier good pick does not leave proceed enabled. If
            // the picker is cancelled, CanProceed stays false and the previous path remains shown.
            CanProceed = false;
            ValidationError = null;

            IImageImportProvider provider = GetImageImportProvider();

            FolderPickerDialogOptions folderPickerDialogOptions = new FolderPickerDialogOptions
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Title = Resources.Strings.ImportData_GoogleTakeout_ChooseFolderDialog_Title
            };
            FilePickerDialogResult folderPickerResult = dialogService.FolderPickerDialog(folderPickerDialogOptions);

            // Any other dialog result ends the method with the path unchanged.
            if (folderPickerResult.DialogResult == DialogResult.OK)
            {
                SelectedGoogleTakeoutArchive = folderPickerResult.SelectedPath;

                int canImportLibraryResult = provider.CanImportLibrary(SelectedGoogleTakeoutArchive);

                // A code of zero means the folder can be imported; any other value is an error
                // code.
                if (canImportLibraryResult != 0)
                {
                    switch (canImportLibraryResult)
                    {
                        case ErrorCodes.ERR_INVALID_GOOGLE_TAKEOUT_ARCHIVE:
                            ValidationError = Resources.Strings.ImportData_Invalid_Library_NotGoogleTakeout_Archive;
                            break;
                        case ErrorCodes.ERR_INVALID_LIBRARY_PATH:
                            ValidationError = Resources.Strings.ImportData_Invalid_Library;
                            break;
                        case ErrorCodes.ERR_FOLDER_NOT_EXIST:
                            ValidationError = "The selected folder does not exist.";
                            break;
                        // Codes without their own message are shown by number, for example "Cannot
                        // import from this location. Error code: 42".
                        default:
                            ValidationError = $"Cannot import from this location. Error code: {canImportLibraryResult}";
                            break;
                    }
                }
                else
                {
                    IsBusy = true;

                    try
                    {
                        // The scan runs off the UI thread. The await returns to the caller's
                        // context before the properties are set.
                        ImageImportResult verifyResult = await Task.Run(() => provider.Verify(folderPickerResult.SelectedPath));

                        if (verifyResult.CountSuccess > 0)
                        {
                            // For example, 120 successes and 3 failures give the summary text,
                            // then " Found 120 photos ready to import. 3 files could not be
                            // processed."
                            ScanResultSummaryText = Resources.Strings.ImportData_GoogleTakeout_Summary + $" Found {verifyResult.CountSuccess} photos ready to import.";

                            if(verifyResult.CountFailure > 0)
                            {
                                ScanResultSummaryText += $" {verifyResult.CountFailure} files could not be processed.";
                            }

                            CanProceed = true;
                        }
                        else
                        {
                            // Zero successes counts as a failure even when the provider accepted
                            // the folder.
                            ValidationError = "No valid photos found in the selected Google Takeout archive.";
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception message follows a line break. CanProceed stays false.
                        ValidationError = "Unable to verify Google Takeout archive data\r\n" + ex.Message;
                    }
                    finally
                    {
                        // Runs on every path, so the busy state always clears.
                        IsBusy = false;
                    }
                }
            }
        }

        private IImageImportProvider GetImageImportProvider()
        {
            return new GoogleTakeoutImportProvider();
        }
    }
}
