/*
 * Base class for workspace view models that take no parameter type. It holds a title that raises a
 * change notification, takes the navigation service from the IoC container, exposes the top
 * navigation type only through the interface, and keeps two dictionaries for passing values
 * between workspaces. Close and both Prepare methods do nothing, and navigation is allowed by
 * default.
 */
using MvvmCross;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Core.Services;
using Nordetia.ServiceProxies;

namespace Nordetia.ViewModels
{
    public abstract class WorkspaceViewModel : NordetiaViewModel, IWorkspaceViewModel
    {
        #region Properties
        #region Title Property

        public string Title
        {
            get => title;

            set
            {
                // Ordinal string comparison; setting the same title again raises no notification.
                if (title != value)
                {
                    title = value;
                    RaisePropertyChanged(() => Title);
                }
            }
        }

        #endregion Title Property

        private string title;
        /// <summary>
        /// Resolved while the object is being constructed, so the service must be registered before
        /// any workspace is created.
        /// </summary>
        public INordetiaNavigationService NordetiaNavigationService { get; } = Mvx.IoCProvider.Resolve<INordetiaNavigationService>();

        Type IWorkspaceViewModel.TopNavViewModelType => topNavViewModelType;

        protected Type topNavViewModelType { get; set; }

        private IDictionary<string, object> passoverParams;

        /// <summary>
        /// Write-only; it replaces the whole dictionary rather than merging into it.
        /// </summary>
        public IDictionary<string, object> PassoverParameters { set => passoverParams = value; }

        public IDictionary<string, object> ParametersToPassover { get; private set; }

        #endregion Properties

        public WorkspaceViewModel()
        {
            // Both dictionaries start empty and non-null, so readers need no null check unless a
            // null is assigned through the setter.
            passoverParams = new Dictionary<string, object>();
            ParametersToPassover = new Dictionary<string, object>();
        }

        #region Methods
#pragma warning disable
        protected virtual void Close()
        {

        }
#pragma warning restore

        public void PrepareParametersToPassover()
        {

        }

        public void PreparePassoverParameters()
        {

        }

        public virtual Task<bool> IsValidStateForNavigation()
        {
            // Returns an already completed true; derived workspaces override it to block
            // navigation.
            return Task.FromResult(true);
        }

        #endregion Methods
    }
}
