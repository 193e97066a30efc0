/*
 * Runs a screen where a user either enters an email address to get a free license or asks for an
 * anonymous evaluation license. Prepare has to run before the request methods do anything useful.
 * It turns the optional callbacks in the parameters into commands and stores the required
 * completion callback. Each request clears old errors, shows the spinner and calls the onboarding
 * API. It then either shows an error message or moves on, and the completion callback runs only
 * after a successful verify or navigation. The spinner is cleared in a finally block, so it goes
 * away even when the API call throws.
 */
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Utility;
using Nordetia.Core.Extensions;
using Nordetia.Core.Services.Api.Models;
using Nordetia.ViewModels.Parameters;
using Nordetia.ViewModels.Resources;
using Nordetia.ViewModels.Interface;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using MvvmCross.Navigation;


namespace Nordetia.ViewModels
{
    public class UserInfoViewModel 
        : MvxViewModel<UserInfoViewModelParams>
    {
        private readonly IOnboardingApi onboardingApi;
        private readonly LicensingUtils licensingUtils;
        private readonly IPlatformServices platformServices;

        /// <summary>
        /// Set only by Prepare. The request methods still check it for null, so calling them before
        /// Prepare skips completion instead of throwing.
        /// </summary>
        private Action displayCompleteAction;

        private readonly IMvxNavigationService _navigationService;

        private IMvxCommand _displaysPlansCommand;

        public MvxCommand RequestFreeLicenseCommand { get; private set; }
        public bool SendACodeCommandIsEnabled { get; private set; } = true;
        public MvxCommand AlreadyHaveCodeCommand { get; private set; }
        public MvxCommand AlreadyHaveLicenseCommand { get; private set; }
        public MvxCommand CancelCommand { get; private set; }
        public bool ShowTitle { get; private set; }
        public string EmailAddress { get; set; }
        public string EmailAddressErrorText { get; private set; }
        public bool ShowEmailAddressErrorText { get; private set; }
        public string WelcomeErrorMessage { get; private set; }
        public bool ShowWelcomeErrorText { get; private set; }
        public bool ShowBusySpinner { get; set; }
        /// <summary>
        /// These three flags depend only on whether Prepare built the matching command. For
        /// example, a null BypassAction leaves AlreadyHaveCodeCommand null, so
        /// ShowAlreadyHaveCodeButton is false.
        /// </summary>
        public bool ShowAlreadyHaveCodeButton => AlreadyHaveCodeCommand != null;
        public bool ShowAlreadyHaveLicenseButton => AlreadyHaveLicenseCommand != null;
        public bool ShowBackButton => CancelCommand != null;

        public UserInfoViewModel(
            IOnboardingApi onboardingApi,
            LicensingUtils licensingUtils,
            IPlatformServices platformServices,
            IMvxNavigationService navigationService)
        {
            this.onboardingApi = onboardingApi;
            this.licensingUtils = licensingUtils;
            this.platformServices = platformServices;
            this._navigationService = navigationService;

            // MvxCommand takes a plain Action, so running this command starts RequestFreeLicense
            // and returns before the request finishes.
            RequestFreeLicenseCommand = new MvxCommand(async () => await RequestFreeLicense());
        }

        public override void Prepare(UserInfoViewModelParams parameter)
        {
            base.Prepare();

            // Each optional callback becomes a command only when one is supplied. A null callback
            // leaves its command null, which hides the matching button.
            this.AlreadyHaveCodeCommand = parameter.BypassAction != null ? new MvxCommand(parameter.BypassAction) : null;
            this.AlreadyHaveLicenseCommand = parameter.SpecifyLicenseFileAction != null ? new MvxCommand(async () => await parameter.SpecifyLicenseFileAction()) : null;
            this.CancelCommand = parameter.CancelAction != null ? new MvxCommand(parameter.CancelAction) : null;

            // This check runs after the three commands are assigned. If it throws, those commands
            // stay set but no completion callback is stored.
            if (parameter.CompleteAction == null)
            {
                throw new ArgumentException(Internal.NullArgumentExceptionString(nameof(parameter.CompleteAction)));
            }
            
            displayCompleteAction = parameter.CompleteAction;

            this.ShowTitle = parameter.ShowTitle;
        }

        private bool ValidateEmail()
        {
            bool result = true;

            // The address must be non-blank and accepted by MailUtility. A value of only spaces
            // fails the first test, so MailUtility is never called for it.
            if (String.IsNullOrWhiteSpace(EmailAddress) || !MailUtility.IsValidEmailAddress(EmailAddress))
            {
                ShowInvalidEmailAddressError();
                result = false;
            }

            return result;
        }

        private void DisplayDuplicateAddressError()
        {
            ShowEmailAddressErrorText = true;
            EmailAddressErrorText = Strings.Welcome_DuplicateEmail_Text;
            RaisePropertyChanged(() => EmailAddressErrorText);
            RaisePropertyChanged(() => ShowEmailAddressErrorText);
        }

        private void ShowInvalidEmailAddressError()
        {
            ShowEmailAddressErrorText = true;
            EmailAddressErrorText = Strings.Welcome_EmailAddress_Failed_Text;
            RaisePropertyChanged(() => EmailAddressErrorText);
            RaisePropertyChanged(() => ShowEmailAddressErrorText);
        }

        /// <summary>
        /// Only the spinner flag is changed and announced here.
        /// </summary>
        private void ShowBusySpinnerAndDisableButtons()
        {
            ShowBusySpinner = true;
            RaisePropertyChanged(() => ShowBusySpinner);
        }

        private void HideBusySpinnerAndEnableButtons()
        {
            ShowBusySpinner = false;
            RaisePropertyChanged(() => ShowBusySpinner);
        }

        /// <summary>
        /// EmailAddressErrorText keeps its old text. It is only hidden through its flag and gets
        /// replaced the next time an email error is shown.
        /// </summary>
        public void HideAllErrorMessages()
        {
            ShowEmailAddressErrorText = false;
            ShowWelcomeErrorText = false;
            WelcomeErrorMessage = string.Empty;
            
            RaisePropertyChanged(() => ShowEmailAddressErrorText);
            RaisePropertyChanged(() => ShowWelcomeErrorText);
            RaisePropertyChanged(() => WelcomeErrorMessage);
        }

        public async Task RequestAnonymousLicense()
        {
            HideAllErrorMessages();
            ShowBusySpinnerAndDisableButtons();

            try
            {
                EvalLicenseResponse result = await onboardingApi.GetAnonymousEvaluationLicense();
                // There are three outcomes. A null response shows the generic welcome error, a
                // response that reports failure shows the text the API derives from it, and any
                // other response goes on to verification.
                if (result == null)
                {
                    this.ShowWelcomeErrorText = true;
                    this.WelcomeErrorMessage = Strings.Welcome_Error_Text;
                    await this.RaisePropertyChanged(nameof(this.ShowWelcomeErrorText));
                    await this.RaisePropertyChanged(nameof(this.WelcomeErrorMessage));
                }
                else if (!result.LicenseIssuedSuccessfully())
                {
                    this.ShowWelcomeErrorText = true;
                    this.WelcomeErrorMessage = onboardingApi.GetFailureMessageText(result);
                    await this.RaisePropertyChanged(nameof(this.ShowWelcomeErrorText));
                    await this.RaisePropertyChanged(nameof(this.WelcomeErrorMessage));
                }
                else
                {
                    // The downloaded content is verified as an Evaluation license with saving
                    // turned off. Completion runs only when verification returns true.
                    bool success = await licensingUtils.LoadAndVerifyLicense(result.GetFileContent(), LicenseType.Evaluation, saveLicenseOnSuccess: false);
                    if (success && displayCompleteAction != null)
                    {
                        displayCompleteAction();
                    }
                }
            }
            finally
            {
                HideBusySpinnerAndEnableButtons();
            }
        }

        public async Task RequestFreeLicense()
        {
            HideAllErrorMessages();

            // Validation runs before the spinner and the network call. An invalid address
            // therefore only shows the email error, and no request is sent.
            if (ValidateEmail())
            {
                ShowBusySpinnerAndDisableButtons();

                try
                {
                    FreeLicenseResponse result = await onboardingApi.GetFreeLicense(EmailAddress);
                    
                    if (result == null)
                    {
                        this.ShowWelcomeErrorText = true;
                        this.WelcomeErrorMessage = Strings.Welcome_Error_Text;
                        await this.RaisePropertyChanged(nameof(this.ShowWelcomeErrorText));
                        await this.RaisePropertyChanged(nameof(this.WelcomeErrorMessage));
                    }
                    else if (!result.LicenseIssuedSuccessfully())
                    {
                        this.ShowWelcomeErrorText = true;
                        this.WelcomeErrorMessage = onboardingApi.GetFailureMessageText(result);
                        await this.RaisePropertyChanged(nameof(this.ShowWelcomeErrorText));
                        await this.RaisePropertyChanged(nameof(this.WelcomeErrorMessage));
                    }
                    else
                    {
                        // Navigate returns a bool for whether navigation succeeded. The completion
                        // callback runs only on true, so a failed navigation leaves the user on
                        // this screen with no error shown.
                        bool success = await _navigationService.Navigate(new RegistrationEmailCheckViewModel(EmailAddress));
                        if (success && displayCompleteAction != null)
                        {
                            displayCompleteAction();
                        }
                    }
                }
                finally
                {
                    HideBusySpinnerAndEnableButtons();
                }
            }
        }

        /// <summary>
        /// The command is created on first access and reused after that.
        /// </summary>
        public IMvxCommand DisplayPlansCommand => _displaysPlansCommand ?? (_displaysPlansCommand = new MvxCommand(ExecuteDisplaysPlansCommand));

        private void ExecuteDisplaysPlansCommand()
        {
            // "products" is appended straight after API_URL with no separator added.
            platformServices.LaunchExternalUrl($"{Constants.API_URL}products");
        }

    }
}
