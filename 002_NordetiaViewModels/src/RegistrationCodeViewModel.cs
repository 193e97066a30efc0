/*
 * Drives a registration-code form. The user enters an email and a five-part code, which are
 * exchanged with the onboarding API for a licence file that is then loaded and checked as a Full
 * licence. Prepare must run first, because it supplies the required completion action and the
 * optional cancel command. SendLicenseFile clears earlier errors, validates locally, shows a
 * spinner, and maps each server outcome to one error display. The view learns of each state change
 * through explicit RaisePropertyChanged calls made after the update.
 */
using System;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.ViewModels.Resources;
using static System.Windows.Clipboard;
using static Nordetia.Core.Services.Licensing.LicenseType;
using static Nordetia.Core.Utility.MailUtility;
using static Nordetia.ViewModels.Resources.Strings;

namespace Nordetia.ViewModels;

public class RegistrationCodeViewModel : MvxViewModel<RegistrationCodeViewModelParams>
{
    private IOnboardingApi onboardingApi;
    public MvxCommand StartTrialCommand { get; private set; }
    public MvxCommand PasteCodeCommand { get; private set; }
    public MvxCommand CancelCommand { get; private set; }
    public bool ShowTitle { get; private set; }

    public string CodePart1 { get; set; }
    public string CodePart2 { get; set; }
    public string CodePart3 { get; set; }
    public string CodePart4 { get; set; }
    public string CodePart5 { get; set; }
    /// <summary>
    /// Joins the five boxes with hyphens, and string.Join treats a null part as empty; with only
    /// the first box filled as ABCDE, the result is "ABCDE----".
    /// </summary>
    public string CompleteCode => string.Join("-", CodePart1, CodePart2, CodePart3, CodePart4, CodePart5);

    public string RegistrationCodeErrorText { get; private set; }
    public bool ShowRegistrationCodeErrorText { get; private set; }

    public bool ShowWelcomeErrorText { get; private set; }

    public bool ShowRegistrationCodeEmailField { get; set; }

    public bool ShowEmailAddressErrorText { get; private set; }
    public string EmailAddress { get; set; }
    public string EmailAddressErrorText { get; private set; }

    public bool ShowBusySpinner { get; set; }

    private readonly Logger logger = LogManager.GetCurrentClassLogger();
    private readonly LicensingUtils licensingUtils;
    private readonly IDialogService dialogService;

    /// <summary>
    /// StartTrialCommand and PasteCodeCommand exist from construction; CancelCommand is set later,
    /// in Prepare.
    /// </summary>
    public RegistrationCodeViewModel(IOnboardingApi onboardingApi, LicensingUtils licensingUtils, IDialogService dialogService)
    {
        this.onboardingApi = onboardingApi;
        this.licensingUtils = licensingUtils;
        this.dialogService = dialogService;
        StartTrialCommand = new MvxCommand(SendLicenseFile);
        PasteCodeCommand = new(PasteCode);
    }

    private Action completionAction;
    /// <summary>
    /// SendLicenseFile invokes completionAction without a null check, so throwing here surfaces a
    /// missing action at setup rather than after a successful licence request. A null cancel action
    /// simply leaves CancelCommand null.
    /// </summary>
    public override void Prepare(RegistrationCodeViewModelParams parameter)
    {
        base.Prepare();
        CancelCommand = parameter.CancelAction is not null ? new MvxCommand(parameter.CancelAction) : null;
        if (parameter.CompleteAction is not null)
        {
            completionAction = parameter.CompleteAction;
        }
        else
        {
            throw new ArgumentException("Required completion action was not passed to RegistrationCodeViewModel");
        }
        ShowRegistrationCodeEmailField = parameter.ShowEmailField;
        ShowTitle = parameter.ShowTitle;
    }

    /// <summary>
    /// Checks both fields without stopping at the first failure, so the email and code errors can
    /// show together; an email that is blank or fails IsValidEmailAddress counts as invalid.
    /// </summary>
    private bool ValidateRegistrationCodeForm()
    {
        bool valid = true;
        if (string.IsNullOrWhiteSpace(EmailAddress) || !EmailAddress.IsValidEmailAddress())
        {
            ShowEmailAddressError();
            valid = false;
        }
        if (!RegistrationCode.IsValid(CompleteCode))
        {
            ShowRegistrationCodeError();
            valid = false;
        }
        return valid;
    }

    /// <summary>
    /// As an async void command handler, it cannot be awaited by callers. Validation failures
    /// return before the spinner appears, and exceptions inside the try are logged and reported as
    /// a server contact error.
    /// </summary>
    public async void SendLicenseFile()
    {
        HideAllErrorMessages();

        if (!ValidateRegistrationCodeForm()) return;

        ShowBusy();
        try
        {
            var result = await onboardingApi.GetLicenseFile(EmailAddress, CompleteCode);
            // A null result means no usable answer came back, so it is reported the same way as an
            // exception.
            if (result is null)
            {
                ReportServerContactError();
                return;
            }
            if (!result.RequestIsValid)
            {
                // This would mean our code is out of date.
                ShowGenericError();
                return;
            }
            if (!result.CodeIsValid)
            {
                // This happens if the user got the code wrong.
                ShowInvalidCodeError();
                return;
            }
            // A code that checks out but has no subscription behind it is shown under the email
            // field, not under the code field.
            if (!result.FoundSubscription)
            {
                ShowNoLicensesError();
                return;
            }
            // Empty file content gives nothing to decode or verify, so it gets the generic error
            // instead.
            if (string.IsNullOrEmpty(result.FileContentBase64))
            {
                ShowGenericError();
                return;
            }
            // The completion action runs only if the licence verifies as Full; when verification
            // fails, no error is shown here.
            if (await licensingUtils.LoadAndVerifyLicense(Convert.FromBase64String(result.FileContentBase64), Full, false))
            {
                completionAction();
            }
        }
        catch (Exception e)
        {
            // Logs the exception together with the email address the request was made for.
            logger.Error(e, "Failed to retrieve license file for {0}", EmailAddress);
            ReportServerContactError();
        }
        finally
        {
            // Runs on every path after ShowBusy, including each early return and the catch.
            HideBusy();
        }
    }

    /// <summary>
    /// Splits the clipboard text on hyphens and resizes the array to exactly five entries, which
    /// pads short input with nulls and drops any parts beyond five. For example, "AB-CD" gives AB,
    /// CD and three nulls; the null-conditional keeps those boxes null. Each non-null part is
    /// passed through Left(5).
    /// </summary>
    private void PasteCode()
    {
        var code = GetText();
        var parts = code.Split('-');
        Array.Resize(ref parts, 5);
        CodePart1 = parts[0]?.Left(5);
        CodePart2 = parts[1]?.Left(5);
        CodePart3 = parts[2]?.Left(5);
        CodePart4 = parts[3]?.Left(5);
        CodePart5 = parts[4]?.Left(5);
        // Each code part is a plain auto-property, so every box is announced separately for the
        // view to refresh.
        this.RaisePropertyChanged(nameof(CodePart1));
        this.RaisePropertyChanged(nameof(CodePart2));
        this.RaisePropertyChanged(nameof(CodePart3));
        this.RaisePropertyChanged(nameof(CodePart4));
        this.RaisePropertyChanged(nameof(CodePart5));
    }

    /// <summary>
    /// Paired with HideBusy, which SendLicenseFile calls from its finally block.
    /// </summary>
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
    /// Shares EmailAddressErrorText with ShowNoLicensesError; whichever of the two ran last decides
    /// the text shown.
    /// </summary>
    private void ShowEmailAddressError()
    {
        EmailAddressErrorText = Welcome_EmailAddress_Failed_Text;
        ShowEmailAddressErrorText = true;
        this.RaisePropertyChanged(nameof(EmailAddressErrorText));
        this.RaisePropertyChanged(nameof(ShowEmailAddressErrorText));
    }

    private void ShowNoLicensesError()
    {
        EmailAddressErrorText = Welcome_NoLicenses_Text;
        ShowEmailAddressErrorText = true;
        this.RaisePropertyChanged(nameof(EmailAddressErrorText));
        this.RaisePropertyChanged(nameof(ShowEmailAddressErrorText));
    }

    /// <summary>
    /// Shares RegistrationCodeErrorText with ShowInvalidCodeError; the local format failure and the
    /// server's rejection both appear under the code field.
    /// </summary>
    private void ShowRegistrationCodeError()
    {
        RegistrationCodeErrorText = Welcome_RegistrationCode_Failed_Text;
        ShowRegistrationCodeErrorText = true;
        this.RaisePropertyChanged(nameof(RegistrationCodeErrorText));
        this.RaisePropertyChanged(nameof(ShowRegistrationCodeErrorText));
    }

    private void ShowInvalidCodeError()
    {
        RegistrationCodeErrorText = Welcome_InvalidCode_Text;
        ShowRegistrationCodeErrorText = true;
        this.RaisePropertyChanged(nameof(RegistrationCodeErrorText));
        this.RaisePropertyChanged(nameof(ShowRegistrationCodeErrorText));
    }

    /// <summary>
    /// Sets only the visibility flag; unlike the field errors, it assigns no text.
    /// </summary>
    private void ShowGenericError()
    {
        ShowWelcomeErrorText = true;
        this.RaisePropertyChanged(nameof(ShowWelcomeErrorText));
    }

    /// <summary>
    /// Used both for a null response and for a caught exception: it logs a warning, shows the
    /// inline generic error and also opens an alert dialog.
    /// </summary>
    private void ReportServerContactError()
    {
        logger.Warn("License file request failed before a server response was received");
        ShowGenericError();
        dialogService.AlertDialog(Welcome_Error_Text);
    }

    /// <summary>
    /// Resets only the visibility flags; the error texts stay set until the next show call replaces
    /// them.
    /// </summary>
    public void HideAllErrorMessages()
    {
        ShowRegistrationCodeErrorText = false;
        ShowEmailAddressErrorText = false;
        ShowWelcomeErrorText = false;
        this.RaisePropertyChanged(nameof(ShowRegistrationCodeErrorText));
        this.RaisePropertyChanged(nameof(ShowEmailAddressErrorText));
        this.RaisePropertyChanged(nameof(ShowWelcomeErrorText));
    }
}
