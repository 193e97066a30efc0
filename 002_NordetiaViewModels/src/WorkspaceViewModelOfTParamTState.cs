/*
 * Adds a workspace state object to the generic workspace base, loaded from and saved through
 * IApplicationManagerService and keyed by the concrete runtime type of the view model.
 */
namespace Nordetia.ViewModels
{
    using Nordetia.Core.Services;
    using Nordetia.Core.Services.Licensing;

    public abstract class WorkspaceViewModel<TParam, TState> : WorkspaceViewModel<TParam>
        where TState : new()
    {
        private IApplicationManagerService applicationManagerService;

        private TState workspaceState;

        public TState WorkspaceState
        {
            get
            {
                // The state loads lazily on first read. A null from the service yields a new
                // TState, and the result is saved back in either case.
                if (this.workspaceState == null)
                {
                    // A stored object of another type makes this cast throw InvalidCastException.
                    this.workspaceState = (TState)this.applicationManagerService.GetWorkspaceState(this.GetType());

                    if (this.workspaceState == null)
                    {
                        this.workspaceState = new TState();
                    }

                    this.applicationManagerService.SaveWorkspaceState(this.GetType(), this.workspaceState);
                }

                return this.workspaceState;
            }
        }

        public WorkspaceViewModel()
            : base()
        {
            // The service is resolved in the constructor, so it must be registered before any such
            // workspace is created.
            this.applicationManagerService =
                MvvmCross.Mvx.IoCProvider!.Resolve<IApplicationManagerService>();
        }
    }
}
