/*
 * Drives a first-run licensing flow that switches between a user-info screen and a
 * registration-code screen, each backed by a child view model that the constructor creates with
 * callbacks into this class. Initialize starts on the user-info screen; the bypass callback moves
 * to the registration-code screen and cancel moves back. Completing either child, or picking a
 * license file that verifies, logs the loaded license details and raises LicenseChanged.
 * Visibility flags change only through private setters, so every switch raises change
 * notifications explicitly afterwards.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using NLog;

using Nordetia.Core;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utils;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class WelcomeViewModel : MvxViewModel<bool, bool>
    {
        public WelcomeViewModel(ILicenseManagerService licenseManagerService, 
                            IDialogService dialogService, 
                            IPlatformServices platformServices, 
                            IMvxViewModelLoader viewModelLoader,
                            LicensingUtils licensingUtils)
        {
            this.licenseManagerService = licenseManagerService;
            this.dialogService = dialogService;
            this.platformServices = platformServices;
            this.licensingUtils = licensingUtils;

            showUserInfoScreen = false;
            showRegistrationCodeScreen = false;

            // The bypass lambda always passes true, so reaching the registration-code screen from
            // user info shows its email field.
            var userInfoParameters = new UserInfoViewModelParams()
            {
                CompleteAction = UserInfoCompleteButtonClickedAction,
                BypassAction = () => RegistrationCodeBypassButtonClicked(true),
                SpecifyLicenseFileAction = SpecifyLicenseLicenseFileActionAsync,
                ShowTitle = true
            };
            UserInfoDataContext = viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(UserInfoViewModel)), userInfoParameters, null, null) as UserInfoViewModel;

            // Both children share one completion callback, so finishing either one logs the
            // license and raises LicenseChanged.
            var registrationCodeViewModelParams = new RegistrationCodeViewModelParams()
            {
                CompleteAction = UserInfoCompleteButtonClickedAction,
                CancelAction = RegistrationViewCancelButtonClicked,
                ShowTitle = true,
            };
            RegistrationCodeDataContext = viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(RegistrationCodeViewModel)), registrationCodeViewModelParams, null, null) as RegistrationCodeViewModel;
        }

        public override void Prepare(bool parameter) { }
        
        public override Task Initialize()
        {
            // Reuses the cancel handler to set the starting state: user-info visible,
            // registration-code hidden, spinner off.
            RegistrationViewCancelButtonClicked();
            return base.Initialize();
        }

        public event EventHandler LicenseChanged;

        private void UserInfoCompleteButtonClickedAction()
        {
            OnUserInfoCompleted();
            // Listeners are notified only after the license details have been logged.
            LicenseChanged?.Invoke(this, EventArgs.Empty);
        }

        private bool OnLoadLicense(string newFile)
        {
            bool isLicenseValid = false;

            // A file that fails validation or is expired is not kept: the parameterless
            // LoadLicense is called, an alert explains why, and the result stays false. Only a
            // valid, unexpired file is passed to ReplaceLicense and returns true. Any exception
            // from these calls is shown in an alert and also yields false.
            try
            {
                licenseManagerService.LoadLicense(newFile);
                if (!licenseManagerService.IsValidLicenseAvailable())
                {
                    licenseManagerService.LoadLicense();
                    dialogService.AlertDialog(Strings.ChooseLicense_InvalidLicense);
                }
                else if (licenseManagerService.IsLicenseExpired())
                {
                    licenseManagerService.LoadLicense();
                    dialogService.AlertDialog(Strings.ChooseLicense_LicenseExpired);
                }
                else
                {
                    licenseManagerService.ReplaceLicense(newFile);
                    dialogService.AlertDialog(Strings.ChooseLicense_LicenseUpdated);
                    isLicenseValid = true;
                }
            }
            catch (Exception e)
            {
                dialogService.AlertDialog("Unable to open the specified license file.", e.Message);
            }

            return isLicenseValid;
        }

        private void OnUserInfoCompleted()
        {
            // Records the currently loaded license at Info level, whether or not it is valid.
            logger.Info($"Valid license: {licenseManagerService.IsValidLicenseAvailable()}");
            logger.Info($"License ID: {licenseManagerService.LicenseId}");
            logger.Info($"Subscription ID: {licenseManagerService.GetSubscriptionId()}");
            logger.Info($"License type: {licenseManagerService.GetLicenseType()}");
            logger.Info($"License expiry date: {licenseManagerService.GetLicenseExpiryDate()}");
            logger.Info($"Is license expired? {licenseManagerService.IsLicenseExpired()}");
            logger.Info($"Licensee: {licenseManagerService.GetLicenseeEmail()}");
            logger.Info($"Environment: {licenseManagerService.GetLicenseEnvironment()}");
        }

        private async Task SpecifyLicenseLicenseFileActionAsync()
        {
            var fileDialogOptions = new FilePickerDialogOptions
            {
                Title = Strings.ChooseLicense_DialogTitle,
                InitialDirectory = platformServices.GetKnownFolderPath(KnownFolder.Downloads) ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            fileDialogOptions.FileTypeFilters.Add(new FileTypeFilter { DisplayName = "License Files (*.txt)", ExtensionList = "*.txt" });
            fileDialogOptions.FileTypeFilters.Add(new FileTypeFilter { DisplayName = "All Files (*.*)", ExtensionList = "*.*" });

            var dialogResult = dialogService.FilePickerDialog(fileDialogOptions);
            if (dialogResult.DialogResult == DialogResult.OK)
            {
                // Do not process file if the file path is the current one
                var licenseFileName = licenseManagerService.GetLicenseFilePath();
                // Picking the file that is already the current license does nothing, so it is
                // neither re-read nor re-verified.
                if (licenseFileName != dialogResult.SelectedPath)
                {
                    var bytes = File.ReadAllBytes(dialogResult.SelectedPath);
                    // Verification of the raw bytes is left to the licensing utilities. Only a
                    // true result runs the completion path that logs and raises LicenseChanged;
                    // false leaves this screen as it was.
                    var validLicense = await licensingUtils.LoadAndVerifyLicense(bytes, LicenseType.None, false);
                    if (validLicense)
                        UserInfoCompleteButtonClickedAction();
                }
            }
        }

        /// <summary>
        /// These setters raise no notifications themselves; each switch method follows them with
        /// RaiseWelcomeScreensPropertyChanged.
        /// </summary>
        private bool showUserInfoScreen;
        public bool ShowUserInfoScreen
        {
            get => showUserInfoScreen;
            private set => showUserInfoScreen = value;
        }
        private bool showRegistrationCodeScreen;
        public bool ShowRegistrationCodeScreen
        {
            get => showRegistrationCodeScreen;
            private set => showRegistrationCodeScreen = value;
        }
        public RegistrationCodeViewModel RegistrationCodeDataContext
        {
            get => registrationCodeDataContext;
            private set => registrationCodeDataContext = value;
        }
        RegistrationCodeViewModel registrationCodeDataContext;
        public UserInfoViewModel UserInfoDataContext
        {
            get => userInfoDataContext;
            private set => userInfoDataContext = value;
        }
        UserInfoViewModel userInfoDataContext;

        private void RegistrationCodeBypassButtonClicked(bool showRegistrationCodeEmailField)
        {
            RegistrationCodeDataContext.ShowRegistrationCodeEmailField = showRegistrationCodeEmailField;
            RegistrationCodeDataContext.ShowBusySpinner = false;
            ShowUserInfoScreen = false;
            ShowRegistrationCodeScreen = true;
            // The child's properties were set directly, so it refreshes all its bindings before
            // this view model announces the screen switch.
            RegistrationCodeDataContext.RaiseAllPropertiesChanged();
            RaiseWelcomeScreensPropertyChanged();
        }

        private void RegistrationViewCancelButtonClicked()
        {
            ShowRegistrationCodeScreen = false;
            ShowUserInfoScreen = true;
            UserInfoDataContext.ShowBusySpinner = false;
            UserInfoDataContext.RaiseAllPropertiesChanged();
            RaiseWelcomeScreensPropertyChanged();
        }

        /// <summary>
        /// Bindings learn of a screen switch through these two property names rather than through
        /// ShowUserInfoScreen or ShowRegistrationCodeScreen.
        /// </summary>
        private void RaiseWelcomeScreensPropertyChanged()
        {
            RaisePropertyChanged("WelcomeScreensDataContext");
            RaisePropertyChanged("ShowWelcomeScreens");
        }

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly ILicenseManagerService licenseManagerService;
        private readonly IDialogService dialogService;
        private readonly IPlatformServices platformServices;
        private readonly LicensingUtils licensingUtils;
    }
}
