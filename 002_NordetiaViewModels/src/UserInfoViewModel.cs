/*
 * Runs the email step of onboarding. It validates an address and asks the onboarding API for a
 * free licence; on success it opens an email-check screen, whose result decides whether the
 * completion action runs. Prepare turns the optional actions in its parameter into commands, and
 * the Show...Button properties depend on whether those commands exist. RequestAnonymousLicense
 * skips the email and loads the returned file as an Evaluation licence. Both requests clear old
 * errors, show a spinner during the call, and send a null or refused result to the welcome error.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using static Nordetia.Core.Services.Licensing.LicenseType;
using static Nordetia.Core.Utility.MailUtility;
using static Nordetia.ViewModels.Resources.Strings;

namespace Nordetia.ViewModels;

public class UserInfoViewModel : MvxViewModel<UserInfoViewModelParams>
{
    private readonly IOnboardingApi onboardingApi;
    private readonly LicensingUtils licensingUtils;
    private readonly IPlatformServices platformServices;
    private Action completionAction;
    public MvxCommand RequestFreeLicenseCommand { get; private set; }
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

    public bool SendACodeCommandIsEnabled { get; private set; } = true;

    /// <summary>
    /// Each one checks whether Prepare built the matching command, so an action left null in the
    /// parameter hides its button.
    /// </summary>
    public bool ShowAlreadyHaveCodeButton => AlreadyHaveCodeCommand is not null;
    public bool ShowAlreadyHaveLicenseButton => AlreadyHaveLicenseCommand is not null;
    public bool ShowBackButton => CancelCommand is not null;

    private readonly IMvxNavigationService navigationService;
    public UserInfoViewModel(IOnboardingApi onboardingApi, LicensingUtils licensingUtils, IPlatformServices platformServices, IMvxNavigationService navigationService)
    {
        this.onboardingApi = onboardingApi;
        this.licensingUtils = licensingUtils;
        this.platformServices = platformServices;
        this.navigationService = navigationService;
        // This is the only command created at construction; the others depend on the parameter
        // passed to Prepare.
        RequestFreeLicenseCommand = new MvxCommand(async () => await RequestFreeLicense());
    }

    /// <summary>
    /// The licence-file action is wrapped in an async lambda so that its Task is awaited inside the
    /// command. A missing completion action throws, while any other null action just leaves its
    /// command null.
    /// </summary>
    public override void Prepare(UserInfoViewModelParams parameter)
    {
        base.Prepare();
        AlreadyHaveCodeCommand = parameter.BypassAction is not null ? new MvxCommand(parameter.BypassAction) : null;
        AlreadyHaveLicenseCommand = parameter.SpecifyLicenseFileAction is not null ? new MvxCommand(async () => await parameter.SpecifyLicenseFileAction()) : null;
        CancelCommand = parameter.CancelAction is not null ? new MvxCommand(parameter.CancelAction) : null;
        if (parameter.CompleteAction is not null)
        {
            completionAction = parameter.CompleteAction;
        }
        else
        {
            throw new ArgumentException("Required completion action was not passed to RegistrationCodeViewModel");
        }
        ShowTitle = parameter.ShowTitle;
    }

    /// <summary>
    /// Email is the only field checked; a blank address or one that fails IsValidEmailAddress shows
    /// the email error.
    /// </summary>
    private bool ValidateUserRegistrationForm()
    {
        bool valid = true;
        if (string.IsNullOrWhiteSpace(EmailAddress) || !EmailAddress.IsValidEmailAddress())
        {
            ShowEmailAddressError();
            valid = false;
        }

        return valid;
    }

    /// <summary>
    /// Built on first access; the command asks the platform services to open an external plans
    /// page.
    /// </summary>
    public IMvxCommand DisplayPlansCommand => displayPlansCommand ??= new MvxCommand(() => platformServices.LaunchExternalUrl("https://vendor.example/plans"));
    private IMvxCommand displayPlansCommand;

    /// <summary>
    /// No form validation runs here, because the request sends no email; the returned file must
    /// verify as an Evaluation licence before completionAction runs.
    /// </summary>
    public async Task RequestAnonymousLicense()
    {
        HideAllErrorMessages();

        ShowBusy();
        try
        {
            var result = await onboardingApi.GetAnonymousEvaluationLicense();
            // A null result means no answer came back, so the fixed welcome error text is used; a
            // refused licence shows the API's own failure text instead.
            if (result is null)
            {
                ShowWelcomeErrorText = true;
                WelcomeErrorMessage = Welcome_Error_Text;
                await this.RaisePropertyChanged(nameof(ShowWelcomeErrorText));
                await this.RaisePropertyChanged(nameof(WelcomeErrorMessage));
            }
            else if (!result.LicenseIssuedSuccessfully())
            {
                ShowWelcomeErrorText = true;
                WelcomeErrorMessage = onboardingApi.GetFailureMessageText(result);
                await this.RaisePropertyChanged(nameof(ShowWelcomeErrorText));
                await this.RaisePropertyChanged(nameof(WelcomeErrorMessage));
            }
            else
            {
                // If verification returns false, no error is set here; the spinner still clears in
                // the finally block.
                if (await licensingUtils.LoadAndVerifyLicense(result.GetFileContent(), Evaluation, false))
                {
                    completionAction?.Invoke();
                }
            }
        }
        finally
        {
            HideBusy();
        }
    }

    /// <summary>
    /// Validation runs before the spinner appears, so an invalid email never reaches the API.
    /// </summary>
    public async Task RequestFreeLicense()
    {
        HideAllErrorMessages();

        if (!ValidateUserRegistrationForm())
        {
            return;
        }

        ShowBusy();

        try
        {
            var result = await onboardingApi.GetFreeLicense(EmailAddress);
            if (result is null)
            {
                ShowWelcomeErrorText = true;
                WelcomeErrorMessage = Welcome_Error_Text;
                await this.RaisePropertyChanged(nameof(ShowWelcomeErrorText));
                await this.RaisePropertyChanged(nameof(WelcomeErrorMessage));
            }
            else if (!result.LicenseIssuedSuccessfully())
            {
                ShowWelcomeErrorText = true;
                WelcomeErrorMessage = onboardingApi.GetFailureMessageText(result);
                await this.RaisePropertyChanged(nameof(ShowWelcomeErrorText));
                await this.RaisePropertyChanged(nameof(WelcomeErrorMessage));
            }
            else
            {
                // Success here loads no licence; the boolean result of the email-check screen
                // alone decides whether completion runs, and the spinner stays on while that
                // screen is open.
                var checkEmail = await navigationService.Navigate(new RegistrationEmailCheckViewModel(EmailAddress));
                if (checkEmail)
                {
                    completionAction?.Invoke();
                }
            }
        }
        finally
        {
            HideBusy();
        }
    }

    private void ShowDuplicateEmailAddress()
    {
        ShowEmailAddressErrorText = true;
        EmailAddressErrorText = Welcome_DuplicateEmail_Text;
        this.RaisePropertyChanged(nameof(EmailAddressErrorText));
        this.RaisePropertyChanged(nameof(ShowEmailAddressErrorText));
    }

    /// <summary>
    /// Shares EmailAddressErrorText with ShowDuplicateEmailAddress; the text set by the last caller
    /// is the one shown.
    /// </summary>
    private void ShowEmailAddressError()
    {
        ShowEmailAddressErrorText = true;
        EmailAddressErrorText = Welcome_EmailAddress_Failed_Text;
        this.RaisePropertyChanged(nameof(EmailAddressErrorText));
        this.RaisePropertyChanged(nameof(ShowEmailAddressErrorText));
    }

    private void ShowBusy()
    {
        ShowBusySpinner = true;
        this.RaisePropertyChanged(nameof(ShowBusySpinner));
    }
    private void HideBusy()
    {
        ShowBusySpinner = false;
        this.RaisePropertyChanged(nameof(ShowBusySpinner));
    }

    /// <summary>
    /// Unlike the registration-code form, this also blanks WelcomeErrorMessage, so an old API
    /// failure text cannot show up with a new error flag.
    /// </summary>
    public void HideAllErrorMessages()
    {
        ShowEmailAddressErrorText = false;
        ShowWelcomeErrorText = false;
        WelcomeErrorMessage = string.Empty;
        this.RaisePropertyChanged(nameof(ShowEmailAddressErrorText));
        this.RaisePropertyChanged(nameof(ShowWelcomeErrorText));
        this.RaisePropertyChanged(nameof(WelcomeErrorMessage));
    }
}
