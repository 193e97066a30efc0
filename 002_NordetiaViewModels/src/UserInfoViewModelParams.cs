/*
 * Options read by UserInfoViewModel.Prepare: CompleteAction is required, and each other action
 * becomes a command when it is set.
 */
using System;
using System.Threading.Tasks;

namespace Nordetia.ViewModels;

public class UserInfoViewModelParams
{
    public Action CompleteAction { get; set; }
    public Action BypassAction { get; set; }
    public Func<Task> SpecifyLicenseFileAction { get; set; }
    public bool ShowWhereDidYouHearField { get; set; } = true;
    public bool ShowTitle { get; set; }
    public Action CancelAction { get; set; }
}
