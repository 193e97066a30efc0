/*
 * Generic counterpart of the parameterless workspace base, built on NordetiaViewModel<T> so it can
 * receive a navigation parameter of type T. Unlike that base, its passover preparation methods are
 * virtual and passoverParameters is protected. Subclasses can therefore fill and read the
 * parameters supplied through the write-only PassoverParameters setter.
 */
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels;

public abstract class WorkspaceViewModel<T> : NordetiaViewModel<T>, IWorkspaceViewModel
{
  public virtual void PrepareParametersToPassover() { }

  public virtual void PreparePassoverParameters() { }

  public IDictionary<string, object> ParametersToPassover { get; private set; } = new Dictionary<string, object>();
  /// <summary>
  /// Subclasses override this to veto navigation; the default completes synchronously with true.
  /// </summary>
  public virtual Task<bool> IsValidStateForNavigation() => Task.FromResult(true);

  protected Type? topNavViewModelType { get; set; }
  Type? IWorkspaceViewModel.TopNavViewModelType => topNavViewModelType;
  private string _title = null!;
  protected IDictionary<string, object> passoverParameters = new Dictionary<string, object>();
  public IDictionary<string, object> PassoverParameters { set => passoverParameters = value; }
  public string Title
  {
    get { return _title; }
    set
    {
      // String equality is compared by value, so assigning the same text raises no notification.
      if (_title != value)
      {
        _title = value;
        this.RaisePropertyChanged(() => Title);
      }
    }
  }

  /// <summary>
  /// Resolved at construction, so INordetiaNavigationService must be registered before any
  /// workspace is created.
  /// </summary>
  public INordetiaNavigationService NordetiaNavigationService { get; } = Mvx.IoCProvider!.Resolve<INordetiaNavigationService>();
  protected WorkspaceViewModel() : base() { }
}
