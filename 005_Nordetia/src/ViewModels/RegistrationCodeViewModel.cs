/*
 * Runs a registration-code form that collects an email address and a five-part code, and turns a
 * valid pair into an installed license. Prepare must run before use because it supplies the
 * completion callback and optional cancel command. SendLicenseFile validates the fields, calls the
 * onboarding API, checks the response in order, and on success passes the decoded file to
 * LicensingUtils before calling the completion callback. Each visible flag is set and then
 * announced with RaisePropertyChanged, since the properties are plain auto-properties that raise
 * no change events themselves.
 */
using System;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Utility;
using Nordetia.ViewModels.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using FontAwesome5;

namespace Nordetia.ViewModels
{
    public class RegistrationCodeViewModel : MvxViewModel<RegistrationCodeViewModelParams>
    {
        /// <summary>
        /// Fetches license files for an email and code pair.
        /// </summary>
        private readonly IOnboardingApi onboardingApi;
        /// <summary>
        /// Decodes and verifies the downloaded license bytes.
        /// </summary>
        private readonly LicensingUtils licensingUtils;
        /// <summary>
        /// Completion callback from Prepare, called only after a license loads and verifies.
        /// </summary>
        private Action closeAction;

        public MvxCommand StartTrialCommand { get; private set; }
        public MvxCommand PasteCodeCommand { get; private set; }
        public MvxCommand CancelCommand { get; private set; }

        public bool ShowTitle { get; private set; }

        /// <summary>
        /// Form item 1 of 5 Welcome Code Form
        /// </summary>
        public string CodePart1 { get; set; }

        /// <summary>
        /// Form item 2 of 5 Welcome Code Form
        /// </summary>
        public string CodePart2 { get; set; }

        /// <summary>
        /// Form item 3 of 5 Welcome Code Form
        /// </summary>
        public string CodePart3 { get; set; }

        /// <summary>
        /// Form item 4 of 5 Welcome Code Form
        /// </summary>
        public string CodePart4 { get; set; }

        /// <summary>
        /// Form item 5 of 5 Welcome Code Form
        /// </summary>
        public string CodePart5 { get; set; }

        /// <summary>
        /// string.Join writes null parts as empty text, so parts "A" and "B" with the rest null
        /// give "A-B---".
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

        public RegistrationCodeViewModel(IOnboardingApi onboardingApi,
            LicensingUtils licensingUtils)
        {
            this.onboardingApi = onboardingApi;
            this.licensingUtils = licensingUtils;

            // CancelCommand is not built here because it depends on the parameters given to
            // Prepare.
            StartTrialCommand = new MvxCommand(SendLicenseFile);
            PasteCodeCommand = new MvxCommand(RegistrationCodePasteAttempt);
        }

        public override void Prepare(RegistrationCodeViewModelParams parameter)
        {
            base.Prepare();

            // A null CancelAction leaves CancelCommand null, so a bound cancel control gets no
            // command.
            CancelCommand = parameter.CancelAction != null
                ? new MvxCommand(parameter.CancelAction)
                : null;
            // CancelCommand is already assigned when this throws, but no completion callback has
            // been stored.
            if (parameter.CompleteAction != null)
            {
                closeAction = parameter.CompleteAction;
            }
            else
            {
                throw new ArgumentException("CompleteAction must be set");
            }
            ShowRegistrationCodeEmailField = parameter.ShowEmailField;
            ShowTitle = parameter.ShowTitle;
        }

        /// <summary>
        /// Both checks always run, so a bad email and a bad code are flagged together rather than
        /// one at a time.
        /// </summary>
        private bool ValidateWelcomeCodeFields()
        {
            var validationResult = true;
            // A blank address fails here without being passed to MailUtility.
            if (string.IsNullOrWhiteSpace(EmailAddress) || !MailUtility.IsValidEmailAddress(EmailAddress))
            {
                ShowEmailAddressFailed();
                validationResult = false;
            }

            if (!RegistrationCode.IsValid(CompleteCode))
            {
                ShowRegistrationCodeFailed();
                validationResult = false;
            }

            return validationResult;
        }

        /// <summary>
        /// Because this is async void, exceptions from the API call, the Base64 decode or license
        /// loading are not returned to the command that calls it.
        /// </summary>
        public async void SendLicenseFile()
        {
            // Clears earlier code and email errors so only the results of this attempt are shown.
            HideAllErrorMessages();
            if (ValidateWelcomeCodeFields())
            {
                ShowBusy();
                var response = await onboardingApi.GetLicenseFile(EmailAddress, CompleteCode);
                // The checks run in a fixed order: a missing or rejected request, then a bad code,
                // then no subscription, then an empty file. Only the first failing check shows its
                // message.
                if (response == null || !response.RequestIsValid)
                {
                    ShowWelcomeFailed();
                    HideBusy();
                }
                else if (!response.CodeIsValid)
                {
                    ShowInvalidRegistrationCode();
                    HideBusy();
                }
                else if (!response.FoundSubscription)
                {
                    ShowNoLicenses();
                    HideBusy();
                }
                else if (string.IsNullOrEmpty(response.FileContentBase64))
                {
                    ShowWelcomeFailed();
                    HideBusy();
                }
                else
                {
                    // LicenseType.None is passed unchanged to LicensingUtils; a false result only
                    // hides the spinner and leaves the form open.
                    var result = await licensingUtils.LoadAndVerifyLicense(Convert.FromBase64String(response.FileContentBase64), LicenseType.None);
                    if (result)
                    {
                        HideBusy();
                        // Called after HideBusy so the spinner is cleared before the completion
                        // action runs.
                        closeAction();
                    }
                    else
                    {
                        HideBusy();
                    }
                }
            }
        }

        private void ShowBusy()
        {
            ShowBusySpinner = true;
            RaisePropertyChanged(() => ShowBusySpinner);
        }

        private void HideBusy()
        {
            ShowBusySpinner = false;
            RaisePropertyChanged(() => ShowBusySpinner);
        }

        private void ShowEmailAddressFailed()
        {
            EmailAddressErrorText = Strings.Welcome_EmailAddress_Failed_Text;
            ShowEmailAddressErrorText = true;
            RaisePropertyChanged(() => EmailAddressErrorText);
            RaisePropertyChanged(() => ShowEmailAddressErrorText);
        }

        /// <summary>
        /// Uses the email error slot, so a missing subscription is shown next to the address field.
        /// </summary>
        private void ShowNoLicenses()
        {
            EmailAddressErrorText = Strings.Welcome_NoLicenses_Text;
            ShowEmailAddressErrorText = true;
            RaisePropertyChanged(() => EmailAddressErrorText);
            RaisePropertyChanged(() => ShowEmailAddressErrorText);
        }

        private void ShowRegistrationCodeFailed()
        {
            RegistrationCodeErrorText = Strings.Welcome_RegistrationCode_Failed_Text;
            ShowRegistrationCodeErrorText = true;
            RaisePropertyChanged(() => RegistrationCodeErrorText);
            RaisePropertyChanged(() => ShowRegistrationCodeErrorText);
        }

        /// <summary>
        /// Server-side rejection of the code, as opposed to ShowRegistrationCodeFailed, which
        /// reports a failed local format check.
        /// </summary>
        private void ShowInvalidRegistrationCode()
        {
            RegistrationCodeErrorText = Strings.Welcome_InvalidCode_Text;
            ShowRegistrationCodeErrorText = true;
            RaisePropertyChanged(() => RegistrationCodeErrorText);
            RaisePropertyChanged(() => ShowRegistrationCodeErrorText);
        }

        /// <summary>
        /// Sets only the flag, with no text of its own; HideAllErrorMessages does not clear it.
        /// </summary>
        private void ShowWelcomeFailed()
        {
            ShowWelcomeErrorText = true;
            RaisePropertyChanged(() => ShowWelcomeErrorText);
        }

        public void HideAllErrorMessages()
        {
            ShowRegistrationCodeErrorText = false;
            ShowEmailAddressErrorText = false;
            RaisePropertyChanged(() => ShowRegistrationCodeErrorText);
            RaisePropertyChanged(() => ShowEmailAddressErrorText);
        }

        /// <summary>
        /// Fills all five code boxes from one clipboard string split on dashes.
        /// </summary>
        private void RegistrationCodePasteAttempt()
        {
            var clipboard = Clipboard.GetText();
            var codeParts = clipboard.Split('-');
            // Resizing to five drops any extra segments and pads short input with nulls. For
            // example, "A-B" becomes A, B, null, null, null.
            System.Array.Resize(ref codeParts, 5);
            // The null-conditional call leaves a padded part null instead of calling Left on it.
            CodePart1 = codeParts[0]?.Left(5);
            CodePart2 = codeParts[1]?.Left(5);
            CodePart3 = codeParts[2]?.Left(5);
            CodePart4 = codeParts[3]?.Left(5);
            CodePart5 = codeParts[4]?.Left(5);

            RaisePropertyChanged(() => CodePart1);
            RaisePropertyChanged(() => CodePart2);
            RaisePropertyChanged(() => CodePart3);
            RaisePropertyChanged(() => CodePart4);
            RaisePropertyChanged(() => CodePart5);
        }
    }
}
