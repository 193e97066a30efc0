/*
 * Base for workspace view models without a navigation parameter. It holds a Title that raises a
 * change notification only when its value differs, a dictionary of parameters, and a navigation
 * check that allows navigation by default. The top navigation view model type is exposed through
 * the explicit interface member.
 */
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels;

public abstract class WorkspaceViewModel : NordetiaViewModel, IWorkspaceViewModel
{
  public WorkspaceViewModel() : base() { }
  protected virtual void Close() {
  }
  public void PrepareParametersToPassover()
  {
	return;
  }

  public void PreparePassoverParameters()
  {
    return;
  }

  public IDictionary<string, object> ParametersToPassover { get; private set; } = new Dictionary<string, object>();
  public virtual Task<bool> IsValidStateForNavigation() => Task.FromResult(true);

  protected Type? topNavViewModelType { get; set; }
  Type? IWorkspaceViewModel.TopNavViewModelType => topNavViewModelType;
  private string _title = null!;
  private IDictionary<string, object> passoverParameters = new Dictionary<string, object>();
  public IDictionary<string, object> PassoverParameters { set => passoverParameters = value; }
  public string Title
  {
    get { return _title; }
    set
    {
      if (_title != value)
      {
        _title = value;
        this.RaisePropertyChanged(() => Title);
      }
    }
  }

  /// <summary>
  /// Resolved from the MvvmCross IoC container during field initialization, so the service must be
  /// registered before any workspace is constructed.
  /// </summary>
  public INordetiaNavigationService NordetiaNavigationService { get; } = Mvx.IoCProvider!.Resolve<INordetiaNavigationService>();
}
