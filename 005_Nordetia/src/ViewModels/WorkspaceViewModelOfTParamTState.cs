/*
 * Adds per-workspace state of type TState. The state is fetched lazily from the application
 * manager, keyed by the concrete runtime type of the workspace, and kept in a field after the
 * first read.
 */
using Nordetia.Core.Services;

namespace Nordetia.ViewModels
{
    public abstract class WorkspaceViewModel<TParam, TState> : WorkspaceViewModel<TParam> where TState : new()
    {
        #region Fields

        private IApplicationManagerService applicationManager;

        #endregion Fields

        #region Properties

        public TState WorkspaceState
        {
            get
            {
                if (cachedWorkspaceState == null)
                {
                    // The cast throws if the stored object is not a TState.
                    cachedWorkspaceState = (TState)applicationManager.GetWorkspaceState(GetType());

                    if (cachedWorkspaceState == null)
                    {
                        // Needs the new() constraint; a fresh default state is used when nothing
                        // is stored.
                        cachedWorkspaceState = new TState();
                    }

                    // Saved under GetType(), the concrete subclass, even when it was just read
                    // back.
                    applicationManager.SaveWorkspaceState(GetType(), cachedWorkspaceState);
                }

                return cachedWorkspaceState;
            }
        }

        #endregion Properties

        #region Methods

        public WorkspaceViewModel() : base()
        {
            // Resolved on construction, so WorkspaceState can be read as soon as the object
            // exists.
            applicationManager = MvvmCross.Mvx.IoCProvider.Resolve<IApplicationManagerService>();
        }

        #endregion Methods

        #region Fields

        private TState cachedWorkspaceState;

        #endregion Fields
    }
}
