/*
 * Lets the user activate a license in two ways, by entering a registration code in an embedded
 * child form or by picking a license file, and returns a bool to the caller that navigated here.
 * Picking a file starts verification on a background task through ILicenseManagerService. The
 * chosen file is loaded and checked for validity and then for expiry. When a check fails, the
 * previously saved license is reloaded. When both checks pass, the saved license is replaced.
 * Dialogs and navigation are marshalled back to the main thread. The isValidLicense field is
 * shared between the verification path, the code-completion callback and CloseCommand, which
 * returns its current value.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using MvvmCross.Navigation;


namespace Nordetia.ViewModels
{
    /// <summary>
    /// The second type argument is the result that navigationService.Close hands back to the
    /// caller. The incoming bool parameter is ignored in Prepare.
    /// </summary>
    public class RegistrationViewModel : MvxViewModel<bool, bool>
    {
        #region - Fields -
        private readonly IMvxNavigationService navigationService;
        private readonly ILicenseManagerService licenseManagerService;
        private readonly IDialogService dialogService;
        private readonly IPlatformServices platformServices;
        private readonly IMvxViewModelLoader viewModelLoader;

        private IMvxCommand enterRegistrationCodeCommand;
        private IMvxCommand closeCommand;
        private IMvxCommand selectLicenseFileCommand;
        private IMvxCommand purchaseLicenseKeyCommand;
        private IMvxCommand viewLicenseAgreementCommand;

        private readonly string ELLIPSIS = "...";
        /// <summary>
        /// The path starts out as the resource prompt text, so the bound label shows that prompt
        /// until the user picks a file.
        /// </summary>
        private string licenseFilePath = Nordetia.ViewModels.Resources.Strings.Registration_SelectLicenseFile;
        #endregion

        #region - MVVM properties -

        public IMvxCommand EnterRegistrationCodeCommand
        {
            get { return enterRegistrationCodeCommand ?? (enterRegistrationCodeCommand = new MvxCommand(ShowRegistrationCodeView)); }
        }

        public RegistrationCodeViewModel RegistrationCodeDataContext { get; private set; }

        public bool ShowRegistrationCodeScreen { get; private set; }

        public bool ShowTopMenuScreen { get; private set; }

        public bool ShowUserInfoScreen { get; private set; }

        public string LicenseFilePath
        {
            get => licenseFilePath;
            set
            {
                // EllipsizedLicenseFilePath is derived from this value, so its change is raised as
                // well.
                SetProperty(ref licenseFilePath, value);
                RaisePropertyChanged(nameof(EllipsizedLicenseFilePath));
            }
        }

        /// <summary>
        /// A path longer than 39 characters keeps its first 18 and last 18 characters around "...".
        /// For example, a 60-character path becomes 18 + 3 + 18 = 39 characters. Paths of 39
        /// characters or fewer are shown unchanged.
        /// </summary>
        public string EllipsizedLicenseFilePath => LicenseFilePath.Length > 39 ? LicenseFilePath.Substring(0, 18) + ELLIPSIS + LicenseFilePath.Substring(LicenseFilePath.Length - 18) : LicenseFilePath;

        public IMvxCommand CloseCommand
        {
            // This returns isValidLicense, which stays false unless a registration code was
            // completed or a picked file passed verification.
            get { return closeCommand ?? (closeCommand = new MvxCommand(() => navigationService.Close(this, isValidLicense))); }
        }

        public IMvxCommand SelectLicenseFileCommand
        {
            get { return selectLicenseFileCommand ?? (selectLicenseFileCommand = new MvxCommand(() => OnSelectLicenseFile())); }
        }

        public IMvxCommand PurchaseLicenseKeyCommand
        {
            get { return purchaseLicenseKeyCommand ?? (purchaseLicenseKeyCommand = new MvxCommand(() => OnPurchaseLicenseKey())); }
        }

        public IMvxCommand ViewLicenseAgreementCommand
        {
            get { return viewLicenseAgreementCommand ?? (viewLicenseAgreementCommand = new MvxCommand(() => OnViewOnlineLicenseAgreement())); }
        }

        public bool IsVerifyingLicense
        {
            get => isVerifyingLicense;
            set
            {
                SetProperty(ref isVerifyingLicense, value);
            }
        }

        /// <summary>
        /// This is true while the background verification is running.
        /// </summary>
        private bool isVerifyingLicense = false;
        private bool isValidLicense = false;

        #endregion

        #region - Constructors / Destructors -
        public RegistrationViewModel(IMvxNavigationService navigationService,
                                     ILicenseManagerService licenseManagerService,
                                     IDialogService dialogService,
                                     IPlatformServices platformServices,
                                     IMvxViewModelLoader viewModelLoader
                                     )
        {
            this.navigationService = navigationService;
            this.licenseManagerService = licenseManagerService;
            this.dialogService = dialogService;
            this.platformServices = platformServices;
            this.viewModelLoader = viewModelLoader;

            // Completing the child form marks the license valid and closes with true. Cancelling
            // it only returns to the top menu panel.
            var registrationCodeViewModelParameters = new RegistrationCodeViewModelParams()
            {
                CompleteAction = new Action(SetValidAndCloseRegistration),
                CancelAction = new Action(ShowTopMenuView),
                ShowTitle = false,
                ShowEmailField = true,
                BackButtonText = "Back to License"
            };

            this.RegistrationCodeDataContext = (RegistrationCodeViewModel)this.viewModelLoader.LoadViewModel<RegistrationCodeViewModelParams>(
                MvxViewModelRequest.GetDefaultRequest(typeof(RegistrationCodeViewModel)),
                registrationCodeViewModelParameters,
                null,
                null);

            this.ShowTopMenuScreen = true;
        }

        #endregion

        #region - Methods -
        private void OnSelectLicenseFile()
        {
            var fileDialogOptions = new FilePickerDialogOptions
            {
                Title = "Select a valid Fotomark License",
                InitialDirectory = platformServices.GetKnownFolderPath(KnownFolder.Documents) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),

            };
            // The .lic filter is added first, followed by a catch-all filter.
            fileDialogOptions.FileTypeFilters.Add(new FileTypeFilter { DisplayName = "NORDETIA License Files", ExtensionList = "*.lic" });
            fileDialogOptions.FileTypeFilters.Add(new FileTypeFilter { DisplayName = "All Files", ExtensionList = "*.*" });

            var result = dialogService.FilePickerDialog(fileDialogOptions);
            // When the dialog is cancelled, nothing changes.
            if (result.DialogResult == DialogResult.OK)
            {
                // Picking the file that is already the saved license path skips verification, and
                // LicenseFilePath is left as it was.
                if (licenseManagerService.GetLicenseFilePath() != result.SelectedPath)
                {
                    LicenseFilePath = result.SelectedPath;
                    VerifyLicense();
                }
            }

        }

        private void OnPurchaseLicenseKey()
        {
            platformServices.LaunchExternalUrl("https://fotomark.example/plans");
        }

        private void VerifyLicense()
        {
            // This is set on the calling thread before the work moves to a background task, so the
            // busy state is visible at once.
            IsVerifyingLicense = true;

            Task.Run(() =>
            {
                try
                {
                    // The candidate file is loaded first, so the validity and expiry checks below
                    // apply to it and not to the saved license.
                    licenseManagerService.LoadLicense(LicenseFilePath);
                    if (!licenseManagerService.IsValidLicenseAvailable())
                    {
                        // Revert back to the previously saved (and valid) license file
                        licenseManagerService.LoadLicense();
                        // Dialog and property updates go through InvokeOnMainThread because this
                        // code runs on a thread-pool thread.
                        this.InvokeOnMainThread(() =>
                        {
                            IsVerifyingLicense = false;
                            dialogService.AlertDialog(Nordetia.ViewModels.Resources.Strings.ChooseLicense_InvalidLicense);
                        });
                    }
                    else
                    {
                        if (licenseManagerService.IsLicenseExpired())
                        {
                            // Revert back to the previously saved (and valid) license file
                            licenseManagerService.LoadLicense();
                            // For an expired license, the saved license is reloaded, the alert is
                            // shown, and the screen then closes with result true.
                            this.InvokeOnMainThread(async () =>
                            {
                                IsVerifyingLicense = false;
                                dialogService.AlertDialog(Nordetia.ViewModels.Resources.Strings.ChooseLicense_LicenseExpired);
                                await navigationService.Close(this, true);
                            });
                        }
                        else
                        {
                            // The saved license is replaced only after the candidate has passed
                            // both the validity check and the expiry check.
                            licenseManagerService.ReplaceLicense(LicenseFilePath);
                            this.InvokeOnMainThread(async () =>
                            {
                                IsVerifyingLicense = false;
                                dialogService.AlertDialog(Nordetia.ViewModels.Resources.Strings.ChooseLicense_LicenseUpdated);
                                // The field is set inside the main-thread callback, before Close,
                                // so the closing path reads true.
                                isValidLicense = true;
                                await navigationService.Close(this, true);
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from loading or replacing the license ends up here, and its
                    // message is passed as an argument to the alert.
                    this.InvokeOnMainThread(() =>
                    {
                        dialogService.AlertDialog("Unexpected error occurred. Details: {0}", ex.Message);
                    });
                }
                finally
                {
                    // This runs on the worker thread for every outcome, exceptions included. The
                    // success and failure callbacks also clear the flag on the main thread.
                    IsVerifyingLicense = false;
                }
            });
        }

        private void OnViewOnlineLicenseAgreement()
        {
            platformServices.LaunchExternalUrl("https://fotomark.example/end-user-license-agreement/");
        }

        /// <summary>
        /// The navigation parameter is not used.
        /// </summary>
        public override void Prepare(bool parameter)
        {
        }

        /// <summary>
        /// Only the two panel flags are cleared here. ShowUserInfoScreen is not touched.
        /// </summary>
        private void HideAllViews()
        {
            this.ShowRegistrationCodeScreen = false;
            this.ShowTopMenuScreen = false;
        }

        private void NotifyAllViews()
        {
            this.RaisePropertyChanged(nameof(ShowRegistrationCodeScreen));
            this.RaisePropertyChanged(nameof(ShowTopMenuScreen));
        }

        /// <summary>
        /// The child's spinner and error messages are reset so that the form opens in a clean state
        /// every time it is shown.
        /// </summary>
        private void ShowRegistrationCodeView()
        {
            this.HideAllViews();
            this.RegistrationCodeDataContext.ShowBusySpinner = false;
            this.RegistrationCodeDataContext.HideAllErrorMessages();
            ShowRegistrationCodeScreen = true;
            NotifyAllViews();
        }

        /// <summary>
        /// This is the child form's CancelAction, so the back button on the form lands here.
        /// </summary>
        private void ShowTopMenuView()
        {
            this.HideAllViews();
            ShowTopMenuScreen = true;
            NotifyAllViews();
        }

        /// <summary>
        /// The flag is set before Close so that both this call and any later CloseCommand report a
        /// valid license. The method is async void because it serves as an Action callback.
        /// </summary>
        private async void SetValidAndCloseRegistration()
        {
            isValidLicense = true;
            await navigationService.Close(this, true);
        }
        #endregion

    }
}
