/*
 * Bundles the optional callbacks, visibility flags and button captions for a registration code
 * view model, set through properties or the six-argument constructor.
 */
using System;

namespace Nordetia.ViewModels
{
    public class RegistrationCodeViewModelParams
    {
        public Action? CompleteAction { get; set; }
        
        public Action? CancelAction { get; set; }
        
        /// <summary>
        /// Both flags default to false, so a parameterless instance hides the title and email
        /// field.
        /// </summary>
        public bool ShowTitle { get; set; } = false;
        
        public bool ShowEmailField { get; set; } = false;
        
        public string? BackButtonText { get; set; }
        
        public string? CompletionButtonText { get; set; }

        public RegistrationCodeViewModelParams()
        {
        }

        /// <summary>
        /// The completion caption comes before the back caption here, unlike the property order, so
        /// positional callers must match.
        /// </summary>
        public RegistrationCodeViewModelParams(Action? completeAction, Action? cancelAction, bool showTitle, bool showEmailField, string? completionButtonText, string? backButtonText)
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
