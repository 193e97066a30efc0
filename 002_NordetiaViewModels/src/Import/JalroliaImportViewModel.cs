/*
 * The choose command shows a folder picker that starts in My Pictures. If the user picked the
 * library's data subfolder, the path is trimmed back to its parent. The provider's
 * CanImportLibrary code is then mapped to a message. No scan of the photos is done here: a zero
 * code alone sets a fixed summary and turns on CanProceed.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels.Import
{
    /// <summary>
    /// Lets the user pick a Jalrolia library folder and reports why it cannot be imported,
    /// enabling proceed only when it can.
    /// </summary>
    public class JalroliaImportViewModel : MvxViewModel
    {
        private IDialogService dialogService;
        private string validationError;
        private string selectedJalroliaLibrary;
        private bool canProceed;
        private bool isBusy;
        private string scanResultSummaryText;
        private IMvxCommand chooseLibraryCommand;

        public string ValidationError
        {
            get
            { return validationError; }
            set
            {
                SetProperty(ref validationError, value);
            }
        }
        public string SelectedJalroliaLibrary
        {
            get { return selectedJalroliaLibrary; }
            set
            {
                SetProperty(ref selectedJalroliaLibrary, value);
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
        public IMvxCommand ChooseLibraryCommand
        {
            get
            {
                // The command calls the synchronous method directly, so the picker and the check
                // run on the calling thread.
                chooseLibraryCommand ??= new MvxCommand(() => ExecuteImport());
                return chooseLibraryCommand;
            }
        }

        public JalroliaImportViewModel(IDialogService dialogService)
        {
            this.dialogService = dialogService;

            // The prompt text fills the path field until a pick is made. No change notice is
            // raised here.
            selectedJalroliaLibrary = Resources.Strings.ImportData_Jalrolia_SelectPath;
        }

        void ExecuteImport()
        {
            // Clearing first means a cancelled or failed pick never leaves proceed enabled from an
            // earlier pick.
            CanProceed = false;
            ValidationError = null;

            IImageImportProvider provider = GetImageImportProvider();

            FolderPickerDialogOptions folderPickerDialogOptions = new FolderPickerDialogOptions
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Title = Resources.Strings.ImportData_Jalrolia_ChooseFolderDialog_Title
            };
            FilePickerDialogResult folderPickerResult = dialogService.FolderPickerDialog(folderPickerDialogOptions);

            // Any other dialog result leaves the path unchanged and CanProceed false.
            if (folderPickerResult.DialogResult == DialogResult.OK)
            {
                SelectedJalroliaLibrary = folderPickerResult.SelectedPath;

                //Remove trailing subdir if user has selected it
                const string jalroliaDataDir = @"\Jalrolia Data";
                // A pick of the data subfolder itself is cut back to its parent, e.g.
                // "D:\Photos\Jalrolia Data" becomes "D:\Photos".
                if (SelectedJalroliaLibrary.EndsWith(jalroliaDataDir))
                {
                    // The string comparison is case sensitive, and a path that ends with a
                    // trailing backslash does not match, so in both cases the path is left as
                    // picked.
                    SelectedJalroliaLibrary = SelectedJalroliaLibrary.Substring(0, SelectedJalroliaLibrary.Length - jalroliaDataDir.Length);
                }

                int result = provider.CanImportLibrary(SelectedJalroliaLibrary);
                // Zero means importable. Nonzero codes other than the three listed set no message,
                // though CanProceed still stays false.
                if (result != 0)
                {
                    switch (result)
                    {
                        case ErrorCodes.ERR_INVALID_JALROLIA_LIBRARY_PATH:
                            ValidationError = Resources.Strings.ImportData_Invalid_Library_NotJalrolia_Library;
                            break;
                        case ErrorCodes.ERR_INVALID_JALROLIA_NO_EXPORT_FILE:
                            ValidationError = Resources.Strings.ImportData_Invalid_Library_Jalrolia_NoExportFile;
                            break;
                        case ErrorCodes.ERR_INVALID_LIBRARY_PATH:
                            ValidationError = Resources.Strings.ImportData_Invalid_Library;
                            break;
                    }
                }
                else
                {
                    IsBusy = true;

                    try
                    {
                        // The summary is a fixed resource string with no photo count, because
                        // nothing is scanned at this step.
                        ScanResultSummaryText = Resources.Strings.ImportData_Jalrolia_Summary;
                        CanProceed = true;
                    }
                    catch (Exception ex)
                    {
                        ValidationError = "Unable to verify Jalrolia Library data\r\n" + ex.Message;
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
            }
        }

        private IImageImportProvider GetImageImportProvider()
        {
            return new JalroliaImportProvider();
        }
    }
}
