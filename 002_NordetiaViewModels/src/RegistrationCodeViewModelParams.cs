/*
 * Carries options for a registration-code screen; RegistrationCodeViewModel.Prepare requires
 * CompleteAction, builds a cancel command only when CancelAction is set, and copies the title and
 * email-field flags.
 */
using System;

namespace Nordetia.ViewModels
{
    public class RegistrationCodeViewModelParams
    {
        public Action CompleteAction { get; set; }
        public Action CancelAction { get; set; }
        public bool ShowTitle { get; set; }
        public bool ShowEmailField { get; set; }
        public string BackButtonText { get; set; }
        public string CompletionButtonText { get; set; }

        public RegistrationCodeViewModelParams()
        {

        }

        /// <summary>
        /// The argument order differs from the property order: the completion button text comes
        /// before the back button text.
        /// </summary>
        public RegistrationCodeViewModelParams(Action completeAction, Action cancelAction, bool showTitle, bool showEmailField, string completionButtonText, string backButtonText)
        {
            CompleteAction = completeAction;
            CancelAction = cancelAction;
            ShowTitle = showTitle;
            ShowEmailField = showEmailField;
            CompletionButtonText = completionButtonText;
            BackButtonText = backButtonText;
        }
    }
}
