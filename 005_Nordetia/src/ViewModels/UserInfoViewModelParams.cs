/*
 * Carries the callbacks and display flags a user-info screen is created with; the
 * where-did-you-hear field is shown unless a caller sets its flag to false.
 */
using System;
using System.Threading.Tasks;

namespace Nordetia.ViewModels
{
    public class UserInfoViewModelParams
    {
        public Action CompleteAction { get; set; }
        public Action BypassAction { get; set; }
        public Func<Task> SpecifyLicenseFileAction { get; set; }
        public bool ShowTitle { get; set; }
        public Action CancelAction { get; set; }
        public bool ShowWhereDidYouHearField { get; set; } = true;
    }
}
