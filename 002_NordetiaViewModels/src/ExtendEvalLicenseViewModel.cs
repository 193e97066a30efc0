/*
 * Collects an e-mail address, asks the onboarding API for an extended evaluation license, and
 * installs the license it gets back. RequestTrialLicense clears any earlier error, then validates
 * the address. It shows the busy flag while the API call runs. It then either sets an error text
 * or passes the returned file content to LicensingUtils, closing itself if that succeeds.
 * ErrorMessageTextVisible is computed from the error text, so each change to the text is followed
 * by an explicit notification for it.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Api.Models;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Utility;
using Nordetia.ViewModels.Resources;
namespace Nordetia.ViewModels
{
	public class ExtendEvalLicenseViewModel : MvxViewModel
	{
		private readonly IMvxNavigationService navigationService;

		private readonly IOnboardingApi onboardingApi;

		private readonly Nordetia.Core.Services.Licensing.LicensingUtils licensingUtils;

		private string emailAddress;

		private bool showBusySpinner;

		private string errorMessageText;

		public string EmailAddress
		{
			get
			{
				return emailAddress;
			}
			set
			{
				SetProperty(ref emailAddress, value, "EmailAddress");
			}
		}

		/// <summary>
		/// Derived, with no backing field. SetProperty on ErrorMessageText announces only that
		/// name, hence the manual RaisePropertyChanged calls for this one.
		/// </summary>
		public bool ErrorMessageTextVisible => !string.IsNullOrEmpty(errorMessageText);

		public bool ShowBusySpinner
		{
			get
			{
				return showBusySpinner;
			}
			set
			{
				SetProperty(ref showBusySpinner, value, "ShowBusySpinner");
			}
		}

		public string ErrorMessageText
		{
			get
			{
				return errorMessageText;
			}
			set
			{
				SetProperty(ref errorMessageText, value, "ErrorMessageText");
			}
		}

		public IMvxCommand RequestTrialLicenseCommand { get; private set; }

		public ExtendEvalLicenseViewModel(IMvxNavigationService navigationService, IOnboardingApi onboardingApi, Nordetia.Core.Services.Licensing.LicensingUtils licensingUtils)
		{
			this.navigationService = navigationService;
			this.onboardingApi = onboardingApi;
			this.licensingUtils = licensingUtils;
			// The async lambda is wrapped as an Action, so the command does not wait for
			// RequestTrialLicense and does not observe its exceptions itself.
			RequestTrialLicenseCommand = (IMvxCommand)new MvxCommand((Action)async delegate
			{
				await RequestTrialLicense();
			});
		}

		private void ShowBusy()
		{
			ShowBusySpinner = true;
		}

		private void HideBusy()
		{
			ShowBusySpinner = false;
		}

		public async Task RequestTrialLicense()
		{
			// Clearing first means a message from an earlier attempt is never left visible during
			// a new one.
			ErrorMessageText = string.Empty;
			await RaisePropertyChanged("ErrorMessageTextVisible");
			if (!ValidateUserRegistrationForm())
			{
				// A validation failure returns before ShowBusy, so the spinner is not turned on
				// for it.
				return;
			}
			ShowBusy();
			try
			{
				EvalLicenseResponse evalLicenseResponse = await onboardingApi.GetExtendedEvaluationLicense(EmailAddress);
				// A null response gets the generic error text. A response whose license was not
				// issued gets the API's own failure text instead.
				if (evalLicenseResponse == null)
				{
					ErrorMessageText = global::Nordetia.ViewModels.Resources.Strings.Welcome_Error_Text;
					await RaisePropertyChanged("ErrorMessageTextVisible");
				}
				else if (!evalLicenseResponse.LicenseIssuedSuccessfully())
				{
					ErrorMessageText = onboardingApi.GetFailureMessageText(evalLicenseResponse);
					await RaisePropertyChanged("ErrorMessageTextVisible");
				}
				else if (await licensingUtils.LoadAndVerifyLicense(evalLicenseResponse.GetFileContent(), Nordetia.Core.Services.Licensing.LicenseType.Free, true))
				{
					// The dialog closes only if the license loads and verifies as the Free type.
					// If LoadAndVerifyLicense returns false, no error text is set and the dialog
					// stays open.
					await navigationService.Close((IMvxViewModel)this, default(System.Threading.CancellationToken));
				}
			}
			finally
			{
				// Runs after success, after an error text, and after an exception alike, so the
				// spinner is always cleared once the request ends.
				HideBusy();
			}
		}

		private bool ValidateUserRegistrationForm()
		{
			bool result = true;
			// Empty or whitespace-only input is rejected before MailUtility checks the format.
			if (string.IsNullOrWhiteSpace(EmailAddress) || !MailUtility.IsValidEmailAddress(EmailAddress))
			{
				ErrorMessageText = global::Nordetia.ViewModels.Resources.Strings.Welcome_EmailAddress_Failed_Text;
				// Not awaited, unlike the same notification in RequestTrialLicense.
				RaisePropertyChanged("ErrorMessageTextVisible");
				result = false;
			}
			return result;
		}
	}
}
