/*
 * View model for a form that asks the onboarding API for an extended evaluation license for the
 * entered email address. The command runs RequestTrialLicense, which clears the old error,
 * validates the address and then calls the API. Bound properties carry the busy flag and the error
 * text. A null or failed result puts error text on screen. A successful result's file content is
 * loaded and verified as a Free license, and only if that succeeds does the view model close
 * itself through the navigation service.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Api;
using Nordetia.ViewModels.Resources;
using Nordetia.Core.Utility;

namespace Nordetia.ViewModels
{
    public class ExtendEvalLicenseViewModel : MvxViewModel
    {
        private readonly IMvxNavigationService _navigationService;
        private readonly IOnboardingApi _onboardingApi;
        private readonly Core.Services.Licensing.LicensingUtils _licensingUtils;
        private string _emailAddress;
        private bool _showBusySpinner;
        private string _errorMessageText;

        public string EmailAddress
        {
            get => _emailAddress;
            set => SetProperty(ref _emailAddress, value, "Email Address");
        }

        public bool ErrorMessageTextVisible => !string.IsNullOrEmpty(_errorMessageText);

        public bool ShowBusySpinner
        {
            get => _showBusySpinner;
            set => SetProperty(ref _showBusySpinner, value, "DoWaitCursor");
        }

        public string ErrorMessageText
        {
            get => _errorMessageText;
            set => SetProperty(ref _errorMessageText, value, "ErrorMessageText");
        }

        public IMvxCommand RequestTrialLicenseCommand { get; private set; }

        public ExtendEvalLicenseViewModel(IMvxNavigationService navigationService, IOnboardingApi onboardingApi, Core.Services.Licensing.LicensingUtils licensingUtils)
        {
            _navigationService = navigationService;
            _onboardingApi = onboardingApi;
            _licensingUtils = licensingUtils;
            // MvxCommand takes a synchronous action, so the async work is reached through the
            // async void wrapper below.
            RequestTrialLicenseCommand = new MvxCommand(RequestTrialLicenseCommandExecute);
        }

        private void TurnOnBusySpinner()
        {
            ShowBusySpinner = true;
        }
        private void TurnOffBusySpinner()
        {
            ShowBusySpinner = false;
        }

        public async Task RequestTrialLicense()
        {
            // Clears any error from an earlier attempt so that stale text is not shown during a
            // new request.
            ErrorMessageText = string.Empty;
            await RaisePropertyChanged("Email Address");

            // Returns before the spinner is turned on, so an invalid address never shows the busy
            // state.
            if (ValidateForm() == false)
                return;

            try
            {
                TurnOnBusySpinner();
                var results = await _onboardingApi.GetExtendedEvaluationLicense(EmailAddress);

                // A null result gets the generic welcome error, while a non-successful result gets
                // API-specific failure text.
                if (results == null)
                {
                    ErrorMessageText = Strings.Welcome_Error_Text;
                    await RaisePropertyChanged("Email Address");
                }
                else if (!results.LicenseIssuedSuccessfully())
                {
                    ErrorMessageText = _onboardingApi.GetFailureMessageText(results);
                    await RaisePropertyChanged("Email Address");
                }
                else
                {
                    // If verification returns false, nothing is set here and the view stays open.
                    if (await _licensingUtils.LoadAndVerifyLicense(results.GetFileContent(), Core.Services.Licensing.LicenseType.Free, true))
                    {
                        await _navigationService.Close(this);
                    }
                }
            }
            finally
            {
                // Runs even when the API call or verification throws, so the spinner is cleared
                // before the exception propagates.
                TurnOffBusySpinner();
            }
        }

        private bool ValidateForm()
        {
            var formIsValid = true;
            // Empty or whitespace-only input fails on the first check before the format check
            // runs, for example "   ".
            if (string.IsNullOrWhiteSpace(EmailAddress) || !MailUtility.IsValidEmailAddress(EmailAddress))
            {
                ErrorMessageText = Strings.Welcome_EmailAddress_Failed_Text;
                RaisePropertyChanged("Email Address");
                formIsValid = false;
            }
            return formIsValid;
        }

        private async void RequestTrialLicenseCommandExecute()
        {
            await RequestTrialLicense();
        }
    }
}
