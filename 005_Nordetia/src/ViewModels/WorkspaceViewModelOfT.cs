/*
 * Generic form of the workspace base for view models prepared with a parameter of type T. It has
 * the same title, navigation service, parameter dictionaries and top-navigation type as the
 * non-generic base. Here both Prepare methods are virtual, so derived workspaces can fill the
 * outgoing dictionary or read the incoming one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Core.Services;
using Nordetia.Core.ViewModels;

namespace Nordetia.ViewModels
{
    public abstract class WorkspaceViewModel<T> : NordetiaViewModel<T>, IWorkspaceViewModel
    {
        #region Properties

        public INordetiaNavigationService NordetiaNavigationService { get; } = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaNavigationService>();

        /// <summary>
        /// Protected so derived classes can read the values they receive; it starts empty until the
        /// setter below replaces it.
        /// </summary>
        protected IDictionary<string, object> passoverParameters = new Dictionary<string, object>();

        /// <summary>
        /// Key: parameter name, should be unique,
        /// Value: parameter object.
        /// </summary>
        public IDictionary<string, object> PassoverParameters { set => passoverParameters = value; }

        /// <summary>
        /// Outgoing values; only this class can swap the dictionary, but callers may add to or read
        /// its entries.
        /// </summary>
        public IDictionary<string, object> ParametersToPassover { get; private set; } = new Dictionary<string, object>();

        #endregion

        #region Methods

        /// <summary>
        /// Empty hooks; derived classes override them to fill or consume the dictionaries.
        /// </summary>
        public virtual void PrepareParametersToPassover() { }
        public virtual void PreparePassoverParameters() { }

        public virtual Task<bool> IsValidStateForNavigation()
        {
            return Task.FromResult(true);
        }

        #endregion Methods

        #region Properties

        public string Title
        {
            get => title;
            set
            {
                if (title != value)
                {
                    title = value;
                    RaisePropertyChanged(() => Title);
                }
            }
        }
        private string title;

        #endregion

        /// <summary>
        /// Explicit implementation, so the type is visible only through IWorkspaceViewModel;
        /// derived classes set it through the protected property.
        /// </summary>
        Type IWorkspaceViewModel.TopNavViewModelType => topNavViewModelType;
        protected Type topNavViewModelType { get; set; }
    }
}
