/*
 * Lets the user pick a Jalrolia library folder and checks whether it can be imported before going
 * on. Choosing a folder resets the state and opens a folder picker in the user's Pictures folder.
 * If the selection ends with the export data file path, that part is cut off, and the import
 * provider then validates the folder. A nonzero result is mapped to an error message; zero sets
 * the summary text and enables proceeding.
 */
using System;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;
using IDialogService = Nordetia.Core.Services.Platform.IDialogService;

namespace Nordetia.ViewModels.Import
{
    public class JalroliaImportViewModel : MvvmCross.ViewModels.MvxViewModel
    {
        private readonly IDialogService _dialogService;
        private string _validationError;
        private string _selectedJalroliaLibrary;
        private bool _canProceed;
        private bool _isBusy;
        private string _scanResultSummaryText;
        private MvvmCross.Commands.IMvxCommand _chooseLibraryCommand;

        public string ValidationError
        {
            get
            {
                var result = _validationError;
                return result;
            }
            set
            {
                SetProperty(ref _validationError, value);
            }
        }

        public string SelectedJalroliaLibrary
        {
            get => _selectedJalroliaLibrary;
            set => SetProperty(ref _selectedJalroliaLibrary, value);
        }

        public bool CanProceed
        {
            get => _canProceed;
            set => SetProperty(ref _canProceed, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public string ScanResultSummaryText
        {
            get => _scanResultSummaryText;
            set => SetProperty(ref _scanResultSummaryText, value);
        }

        public JalroliaImportViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
            // Until a folder is chosen, this property holds prompt text rather than a path.
            _selectedJalroliaLibrary = Strings.ImportData_Jalrolia_SelectPath;
        }

        public MvvmCross.Commands.IMvxCommand ChooseLibraryCommand
        {
            get
            {
                // The command is created on first access and reused afterwards.
                return _chooseLibraryCommand ?? (_chooseLibraryCommand = new MvvmCross.Commands.MvxCommand(ChooseLibraryClick));
            }
        }

        private void ChooseLibraryClick()
        {
            // These are cleared first so that a cancelled or rejected selection does not keep an
            // earlier approval or error.
            CanProceed = false;
            ValidationError = null;

            var imageImportProvider = GetImageImportProvider();
            var options = new FolderPickerDialogOptions()
            {
                InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
                Title = Strings.ImportData_Jalrolia_ChooseFolderDialog_Title
            };

            var filePickerDialogResult = _dialogService.FolderPickerDialog(options);

            var dialogResult = filePickerDialogResult.DialogResult == DialogResult.OK;

            // Cancelling the picker leaves the earlier selection text in place, with the cleared
            // state.
            if (dialogResult)
            {
                SelectedJalroliaLibrary = filePickerDialogResult.SelectedPath;

                var fileName = "\\Export\\ExportData.xml";

                // A selection such as C:\Lib\Export\ExportData.xml is cut back to C:\Lib, so
                // validation sees the library folder itself.
                if (SelectedJalroliaLibrary.EndsWith(fileName))
                {
                    SelectedJalroliaLibrary = SelectedJalroliaLibrary.Substring(0, SelectedJalroliaLibrary.Length - fileName.Length);
                }
                var validateImportLibraryResult = imageImportProvider.CanImportLibrary(SelectedJalroliaLibrary);
                // A nonzero result marks a failed validation here, and zero means success.
                var succeeded = validateImportLibraryResult != 0;

                if (succeeded)
                {
                    // Codes other than the three listed leave ValidationError null, so no message
                    // appears and CanProceed stays false.
                    switch (validateImportLibraryResult)
                    {
                        case 65553:
                            ValidationError = Strings.ImportData_Invalid_Library_NotJalrolia_Library;
                            break;
                        case 65554:
                            ValidationError = Strings.ImportData_Invalid_Library_Jalrolia_NoExportFile;
                            break;
                        case 65552:
                            ValidationError = Strings.ImportData_Invalid_Library;
                            break;
                    }


                }
                else
                {
                    IsBusy = true;
                    // Any exception's message is appended to the validation error text, and IsBusy
                    // is reset in finally whatever happens.
                    try
                    {

                        ScanResultSummaryText = Strings.ImportData_Jalrolia_Summary;

                        CanProceed = true;
                    }
                    catch (Exception e)
                    {
                        ValidationError = Strings.ImportData_Error_Validating_Folder_Selection + e.Message;
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
            }
        }
        /// <summary>
        /// A new provider is created for each selection.
        /// </summary>
        private IImageImportProvider GetImageImportProvider()
        {
            return new JalroliaImportProvider();
        }
    }
}
