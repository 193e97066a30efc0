/*
 * Hosts the two license screens of the welcome flow: a user-info view model and a
 * registration-code view model, both loaded once in the constructor with callbacks back into this
 * class. Two flags select which screen is visible. Initialize shows user info first, bypassing
 * from it shows the registration code, and cancelling there returns to user info. When either
 * child completes, or a license file picked here verifies, the license details are logged and
 * LicenseChanged is raised for the host to react.
 */
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class WelcomeViewModel : MvxViewModel<bool, bool>
    {
        static NLog.ILogger logger = LogManager.GetCurrentClassLogger();

        private ILicenseManagerService licenseManagerService;

        private IDialogService dialogService;

        private IPlatformServices platformServices;

        private readonly LicensingUtils licensingUtils;

        /// <summary>
        /// Raised only through NotifyLicenseChanged, after the license details have been logged.
        /// </summary>
        public event EventHandler LicenseChanged;

        public RegistrationCodeViewModel RegistrationCodeDataContext { get; private set; }

        public UserInfoViewModel UserInfoDataContext { get; private set; }

        /// <summary>
        /// Both flags are false until Initialize runs; after each navigation exactly one is true.
        /// </summary>
        public bool ShowUserInfoScreen { get; private set; } = false;

        public bool ShowRegistrationCodeScreen { get; private set; } = false;


        public WelcomeViewModel(ILicenseManagerService licenseManagerService, IDialogService dialogService, IPlatformServices platformServices, IMvxViewModelLoader viewModelLoader, LicensingUtils licensingUtils)
        {
            this.licenseManagerService = licenseManagerService;
            this.dialogService = dialogService;
            this.platformServices = platformServices;
            this.licensingUtils = licensingUtils;

            // Completing either child ends in NotifyLicenseChanged; from user info the bypass
            // opens the registration screen with the email field shown, and the file option runs
            // ChooseLicenseFile.
            UserInfoViewModelParams userInfoViewModelParams = new UserInfoViewModelParams()
            {
                CompleteAction = NotifyLicenseChanged,
                BypassAction = () => NavigateToRegistrationCode(true),
                SpecifyLicenseFileAction = ChooseLicenseFile,
                ShowTitle = true
            };
            // The loader is given the parameter object directly; the "as" cast leaves the property
            // null if a different type comes back.
            UserInfoDataContext = viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(UserInfoViewModel)), userInfoViewModelParams, null, null) as UserInfoViewModel;


            RegistrationCodeViewModelParams regCodeVMP = new RegistrationCodeViewModelParams()
            {
                CompleteAction = NotifyLicenseChanged,
                CancelAction = NavigateToUserInfo,
                ShowTitle = true
            };
            RegistrationCodeDataContext = viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(RegistrationCodeViewModel)), regCodeVMP, null, null) as RegistrationCodeViewModel;
        }

        public override void Prepare(bool parameter)
        {

        }

        public override Task Initialize()
        {
            // Sets the initial screen before the base initialization finishes.
            NavigateToUserInfo();

            return base.Initialize();
        }

        private void NotifyLicenseChanged()
        {
            LogLicenseDetails();
            LicenseChanged?.Invoke(this, EventArgs.Empty);
        }

        private bool LoadAndVerifyLicense(string licenseFilePath)
        {
            bool wasLicenseChanged = false;
            try
            {
                licenseManagerService.LoadLicense(licenseFilePath);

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
                    licenseManagerService.ReplaceLicense(licenseFilePath);
                    dialogService.AlertDialog(Strings.ChooseLicense_LicenseUpdated);
                    wasLicenseChanged = true;
                }
            }
            catch (Exception e)
            {
                dialogService.AlertDialog("Unexpected error occurred. Details: {0}", e.Message);
            }

            return wasLicenseChanged;
        }

        /// <summary>
        /// Writes each license property at Info level so the state after a change can be traced in
        /// the log.
        /// </summary>
        private void LogLicenseDetails()
        {
            logger.Info($"IsValidLicenseAvailable: {licenseManagerService.IsValidLicenseAvailable()}");
            logger.Info($"LicenseId: {licenseManagerService.LicenseId}");
            logger.Info($"GetSubscriptionId: {licenseManagerService.GetSubscriptionId()}");
            logger.Info($"GetLicenseType: {licenseManagerService.GetLicenseType()}");
            logger.Info($"GetLicenseExpiryDate: {licenseManagerService.GetLicenseExpiryDate()}");
            logger.Info($"IsLicenseExpired: {licenseManagerService.IsLicenseExpired()}");
            logger.Info($"GetLicenseeEmail: {licenseManagerService.GetLicenseeEmail()}");
            logger.Info($"GetLicenseEnvironment: {licenseManagerService.GetLicenseEnvironment()}");
        }

        private async Task ChooseLicenseFile()
        {
            FilePickerDialogOptions dialogOptions = new FilePickerDialogOptions()
            {
                Title = "Select a valid Lumina License",
                InitialDirectory = platformServices.GetKnownFolderPath(KnownFolder.Documents) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            dialogOptions.FileTypeFilters.Add(new FileTypeFilter()
            {
                DisplayName = "NORDETIA License Files",
                ExtensionList = "*.lic"
            });
            dialogOptions.FileTypeFilters.Add(new FileTypeFilter()
            {
                DisplayName = "All Files",
                ExtensionList = "*.*"
            });

            FilePickerDialogResult dialogResult = dialogService.FilePickerDialog(dialogOptions);
            if (dialogResult.DialogResult == DialogResult.OK)
            {
                // Picking the file that is already the current license does nothing, so no
                // re-verification or event occurs.
                if (licenseManagerService.GetLicenseFilePath() != dialogResult.SelectedPath)
                {
                    byte[] fileContent = System.IO.File.ReadAllBytes(dialogResult.SelectedPath);

                    // The file bytes are checked through LicensingUtils with LicenseType.None and
                    // false; only a true result raises the license change.
                    if (await licensingUtils.LoadAndVerifyLicense(fileContent, LicenseType.None, false))
                    {
                        NotifyLicenseChanged();
                    }
                }
            }
        }

        private void NavigateToRegistrationCode(bool showEmailAddressField)
        {
            // The email field is shown only when this screen is reached through the user-info
            // bypass, and the busy spinner is cleared in case a previous attempt left it on.
            RegistrationCodeDataContext.ShowRegistrationCodeEmailField = showEmailAddressField;
            RegistrationCodeDataContext.ShowBusySpinner = false;

            ShowUserInfoScreen = false;
            ShowRegistrationCodeScreen = true;
            // The child screen is told to refresh all its bindings so the reset spinner and
            // email-field values reach the view.
            RegistrationCodeDataContext.RaiseAllPropertiesChanged();
            RaiseNavChanged();
        }

        private void NavigateToUserInfo()
        {
            ShowRegistrationCodeScreen = false;
            ShowUserInfoScreen = true;
            UserInfoDataContext.ShowBusySpinner = false;
            UserInfoDataContext.RaiseAllPropertiesChanged();
            RaiseNavChanged();
        }

        /// <summary>
        /// The two screen flags are plain auto-properties with private setters and raise nothing
        /// themselves, so both navigation methods call this to notify the view.
        /// </summary>
        private void RaiseNavChanged()
        {
            RaisePropertyChanged(() => ShowUserInfoScreen);
            RaisePropertyChanged(() => ShowRegistrationCodeScreen);
        }
    }
}
