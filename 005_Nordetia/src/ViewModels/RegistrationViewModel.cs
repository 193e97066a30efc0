/*
 * Drives a registration popup that returns a bool when it closes, letting the user choose a
 * license file or enter a registration code in an embedded child view model. The screen flags are
 * changed together and then announced with RaiseScreenPropertiesChanged, so the view switches
 * between the top menu and the code screen in one step. A chosen license file is checked on a
 * background task through the license manager service, and the result is reported in an alert
 * dialog on the main thread. _popupCloseDialogResult records whether a later plain close should
 * report success to the caller.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels
{
    public class RegistrationViewModel : MvxViewModel<bool, bool>
    {
        private readonly MvvmCross.Navigation.IMvxNavigationService _navigationService;
        private readonly ILicenseManagerService _licenseManagerService;
        private readonly IDialogService _dialogService;
        private readonly IPlatformServices _platformServices;
        private readonly IMvxViewModelLoader _viewModelLoader;
        private const string _pathGap = " ... ";
        
        /// <summary>
        /// Starts as the localized prompt text rather than a path, so the view shows the prompt
        /// until the user picks a file.
        /// </summary>
        private string _licenseFilePath = Resources.Strings.Registration_SelectLicenseFile;
        private IMvxCommand _enterRegistrationCodeCommand;
        public IMvxCommand EnterRegistrationCodeCommand => _enterRegistrationCodeCommand ?? (_enterRegistrationCodeCommand = new MvxCommand(EnterRegistrationCode));

        public RegistrationCodeViewModel RegistrationCodeDataContext { get; private set; }

        private bool _showRegistrationCodeScreen;
        /// <summary>
        /// The setters for the screen flags raise no change notification themselves; callers change
        /// the flags first and then call RaiseScreenPropertiesChanged.
        /// </summary>
        public bool ShowRegistrationCodeScreen
        {
            get => _showRegistrationCodeScreen;
            private set
            {
                _showRegistrationCodeScreen = value;
            }
        }

        private bool _showTopMenuScreen;
        public bool ShowTopMenuScreen
        {
            get => _showTopMenuScreen;
            private set
            {
                _showTopMenuScreen = value;
            }
        }

        private bool _showUserInfoScreen;
        public bool ShowUserInfoScreen
        {
            get => _showUserInfoScreen;
            private set
            {
                _showUserInfoScreen = value;
            }
        }

        public string LicenseFilePath
        {
            get => _licenseFilePath;
            // EllipsizedLicenseFilePath is computed from this value, so its change notification is
            // raised here as well.
            set
            {
                SetProperty(ref _licenseFilePath, value);
                RaisePropertyChanged(nameof(EllipsizedLicenseFilePath));
            }
        }

        /// <summary>
        /// Paths up to 39 characters are returned unchanged. Longer paths keep the first and last
        /// 18 characters joined by _pathGap: a 50-character path becomes 18 + 5 + 18 = 41
        /// characters.
        /// </summary>
        public string EllipsizedLicenseFilePath
        {
            get
            {
                return LicenseFilePath.Length > 39
                    ? LicenseFilePath.Substring(0, 18) + _pathGap + LicenseFilePath.Substring(LicenseFilePath.Length - 18)
                    : LicenseFilePath;
            }
        }

        private IMvxCommand _closeCommand;
        public IMvxCommand CloseCommand => _closeCommand ?? (_closeCommand = new MvxCommand(Close));
        
        private IMvxCommand _selectLicenseFileCommand;
        public IMvxCommand SelectLicenseFileCommand => _selectLicenseFileCommand ?? (_selectLicenseFileCommand = new MvxCommand(ShowLicenseFileDialog));

        private IMvxCommand _purchaseLicenseKeyCommand;
        public IMvxCommand PurchaseLicenseKeyCommand => _purchaseLicenseKeyCommand ?? (_purchaseLicenseKeyCommand = new MvxCommand(OpenPurchaseLicensePage));
        
        private IMvxCommand _viewLicenseAgreementCommand;
        public IMvxCommand ViewLicenseAgreementCommand => _viewLicenseAgreementCommand ?? (_viewLicenseAgreementCommand = new MvxCommand(ViewLicenseAgreement));

        private bool _isVerifyingLicense;
        public bool IsVerifyingLicense
        {
            get => _isVerifyingLicense;
            set => SetProperty(ref _isVerifyingLicense, value);
        }

        /// <summary>
        /// Stays false unless a registration code or a license update succeeds, so Close reports
        /// false after a cancelled or failed attempt.
        /// </summary>
        private bool _popupCloseDialogResult;

        public RegistrationViewModel(MvvmCross.Navigation.IMvxNavigationService navigationService, ILicenseManagerService licenseManagerService,
            IDialogService dialogService, IPlatformServices platformServices, IMvxViewModelLoader viewModelLoader)
        {
            _navigationService = navigationService;
            _licenseManagerService = licenseManagerService;
            _dialogService = dialogService;
            _platformServices = platformServices;
            _viewModelLoader = viewModelLoader;

            // The child view model calls back into this instance through these actions. It
            // finishes with RegistrationCodeComplete and goes back with RegistrationCodeCancel.
            RegistrationCodeViewModelParams leftParam = new RegistrationCodeViewModelParams
            {
                CompleteAction = RegistrationCodeComplete,
                CancelAction = RegistrationCodeCancel,
                ShowTitle = false,
                ShowEmailField = true,
                BackButtonText = Resources.Strings.Registration_BackFromEnterRegistrationCode
            };

            // The child is built here instead of by navigation, so it can be bound inside this
            // popup as a nested data context.
            RegistrationCodeDataContext = (RegistrationCodeViewModel)viewModelLoader.LoadViewModel
                (MvxViewModelRequest.GetDefaultRequest(typeof(RegistrationCodeViewModel)), leftParam, null, null);
            
            ShowTopMenuScreen = true;
        }

        /// <summary>
        /// The file dialog opens in the Downloads known folder when the platform provides one, and
        /// otherwise in the personal folder. Executable files are listed first, followed by all
        /// files.
        /// </summary>
        private void ShowLicenseFileDialog()
        {
            FilePickerDialogOptions filePickerOptions =
                new FilePickerDialogOptions
                {
                    Title = Resources.Strings.Registration_ChooseLicenseFile_DialogTitle,
                    InitialDirectory = _platformServices.GetKnownFolderPath(KnownFolder.Downloads)
                                       ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                };

            filePickerOptions.FileTypeFilters.Add(new FileTypeFilter
            {
                DisplayName = Resources.Strings.ChooseLicense_FileFilterDescriptionExe,
                ExtensionList = "*.exe"
            });

            filePickerOptions.FileTypeFilters.Add(new FileTypeFilter
            {
                DisplayName = Resources.Strings.ChooseLicense_FileFilterDescriptionAll,
                ExtensionList = "*.*"
            });

            FilePickerDialogResult openFileResult = _dialogService.FilePickerDialog(filePickerOptions);
            
            if (openFileResult.DialogResult == DialogResult.OK)
            {
                // Picking the path the license manager already reports does nothing, so no
                // verification is started and the displayed path is left as it was.
                if (_licenseManagerService.GetLicenseFilePath() != openFileResult.SelectedPath)
                {
                    LicenseFilePath = openFileResult.SelectedPath;
                    LoadLicense();
                }
            }
        }

        private void OpenPurchaseLicensePage()
        {
            _platformServices.LaunchExternalUrl("https://www.beldeno.com/purchase");
        }

        /// <summary>
        /// Sets the busy flag before the work moves to a thread-pool task, so the view can show
        /// progress while NewThread runs.
        /// </summary>
        private void LoadLicense()
        {
            IsVerifyingLicense = true;

            Task.Run(() => NewThread());
        }

        private void ViewLicenseAgreement()
        {
            _platformServices.LaunchExternalUrl("https://www.beldeno.com/eulaw");
        }

        /// <summary>
        /// The incoming parameter is not used.
        /// </summary>
        public override void Prepare(bool parameter)
        {
        }

        private void HideScreens()
        {
            ShowRegistrationCodeScreen = false;
            ShowTopMenuScreen = false;
        }

        private void RaiseScreenPropertiesChanged()
        {
            RaisePropertyChanged(nameof(ShowRegistrationCodeScreen));
            RaisePropertyChanged(nameof(ShowTopMenuScreen));
        }

        /// <summary>
        /// Clears the child's spinner and error messages before showing it, so an earlier attempt
        /// leaves nothing visible behind.
        /// </summary>
        private void EnterRegistrationCode()
        {
            HideScreens();
            RegistrationCodeDataContext.ShowBusySpinner = false;
            RegistrationCodeDataContext.HideAllErrorMessages();
            ShowRegistrationCodeScreen = true;
            RaiseScreenPropertiesChanged();
        }

        private void RegistrationCodeCancel()
        {
            HideScreens();
            ShowTopMenuScreen = true;
            RaiseScreenPropertiesChanged();
        }

        /// <summary>
        /// Sets the success flag before closing, so the stored result matches the true passed to
        /// Close.
        /// </summary>
        private async void RegistrationCodeComplete()
        {
            _popupCloseDialogResult = true;
            await _navigationService.Close(this, true);
        }

        private void Close()
        {
            _navigationService.Close(this, _popupCloseDialogResult);
        }

        /// <summary>
        /// Runs off the UI thread. Each outcome's dialog and navigation are marshalled with
        /// InvokeOnMainThread, and every path returns after its report. The new license is loaded
        /// from LicenseFilePath, but it is only made permanent through ReplaceLicense when it is
        /// valid and not expired.
        /// </summary>
        private void NewThread()
        {
            try
            {
                _licenseManagerService.LoadLicense(LicenseFilePath);

                // For an invalid license, the parameterless LoadLicense overload is called before
                // the alert, and the popup stays open.
                if (!_licenseManagerService.IsValidLicenseAvailable())
                {
                    _licenseManagerService.LoadLicense();
                    InvokeOnMainThread(() => { IsVerifyingLicense = false; _dialogService.AlertDialog(Resources.Strings.ChooseLicense_InvalidLicense); }, true);
                    return;
                }

                // For an expired license, the alert is shown and the popup closes with true, but
                // _popupCloseDialogResult is left unchanged.
                if (_licenseManagerService.IsLicenseExpired())
                {
                    _licenseManagerService.LoadLicense();
                    InvokeOnMainThread(async () =>
                    {
                        IsVerifyingLicense = false;
                        _dialogService.AlertDialog(Resources.Strings.ChooseLicense_LicenseExpired);
                        await _navigationService.Close(this, true);
                    }, true);
                    return;
                }

                _licenseManagerService.ReplaceLicense(LicenseFilePath);
                InvokeOnMainThread(async () =>
                {
                    IsVerifyingLicense = false;
                    _dialogService.AlertDialog(Resources.Strings.ChooseLicense_LicenseUpdated);
                    _popupCloseDialogResult = true;
                    await _navigationService.Close(this, true);
                }, true);
            }
            catch (Exception exc)
            {
                // The error title and the exception message are shown, and the popup stays open so
                // another file can be chosen.
                InvokeOnMainThread(() => _dialogService.AlertDialog(Resources.Strings.GenericError_TitleBar, exc.Message), true);
            }
            finally
            {
                // Runs after every outcome, including the early returns, so the busy flag is
                // cleared even when an exception was caught.
                IsVerifyingLicense = false;
            }
        }
    }
}
