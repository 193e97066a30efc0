/*
 * Switches the application between workspace view models, keeping one current workspace and
 * showing a top navigation view model next to it. Both NavigateToWorkspace overloads follow the
 * same path: ask the current workspace whether it may be left, load the new one through the
 * MvvmCross view model loader, hand the old workspace's passover parameters to it, close the old
 * one, then navigate to the new workspace and to a top navigation built by CreateTopNavVm. The
 * workspaceViewModel field is the shared state that GetActualWorkspace reads and both overloads
 * replace.
 */
namespace Nordetia.ViewModels
{
    using System;
    using System.Threading.Tasks;
    using MvvmCross.Navigation;
    using MvvmCross.ViewModels;
    using Nordetia.Core.Services;

    /// <summary>
    /// The nordetia navigation service.
    /// </summary>
    public class NordetiaNavigationService : ServiceBase, INordetiaNavigationService
    {
        private IMvxViewModelLoader viewModelLoader;

        private IMvxNavigationService navigationService;

        /// <summary>
        /// The workspace currently shown. It stays null until a navigation call gets past its
        /// checks, and both overloads compare against it and replace it.
        /// </summary>
        private IWorkspaceViewModel workspaceViewModel;

        /// <summary>
        /// The get actual workspace.
        /// </summary>
        /// <returns>
        /// The <see cref="Type"/>.
        /// </returns>
        public Type GetActualWorkspace()
        {
            // Reads the runtime type of the current workspace, so before any workspace is loaded
            // the field is null and GetType throws NullReferenceException.
            var tasdas = this.workspaceViewModel.GetType();
            return tasdas;
        }

        /// <summary>
        /// The navigate to workspace.
        /// </summary>
        /// <param name="workspaceViewModelType">
        /// The workspace view model type.
        /// </param>
        /// <param name="navParameter">
        /// The nav parameter.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task NavigateToWorkspace(Type workspaceViewModelType, object navParameter = null)
        {
            // Nie róbmy nic jeżeli dane workspace jest załadowany.
            if (this.workspaceViewModel != null && this.workspaceViewModel.GetType().Equals(workspaceViewModelType))
            {
                // The match uses Equals on Type, which is an exact comparison, so asking for a
                // subclass or base class of the current workspace type still goes on to navigate.
                return;
            }

            // Despite its name, this flag means navigation may proceed: it is true when no
            // workspace exists, and otherwise it is the current workspace's own answer. If that
            // answer is false, the method returns without loading anything.
            var isWorkspaceLoaded = this.workspaceViewModel == null;
            if (!isWorkspaceLoaded)
            {
                isWorkspaceLoaded = await this.workspaceViewModel.IsValidStateForNavigation();
            }

            if (isWorkspaceLoaded)
            {
                // Loads with a default request and no bundles. The result is cast with as, so a
                // type that does not implement IWorkspaceViewModel yields null here.
                IWorkspaceViewModel newWorkspace = this.viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(workspaceViewModelType), null, null) as IWorkspaceViewModel;
                // Every workspace must declare a top navigation type, because CreateTopNavVm
                // builds the top navigation from it after the switch.
                if (newWorkspace.TopNavViewModelType == null)
                {
                    throw new ArgumentException("Ten model nie posiada widoku topnav.");
                }

                if (workspaceViewModelType == null)
                {
                    throw new ArgumentException("Workspace nie moze byc null");
                }

                if (this.workspaceViewModel != null)
                {
                    // Passover happens while the old workspace is still open. The old workspace
                    // prepares its parameters, the new one receives them and then processes them,
                    // and only after that is the old one closed and the field cleared.
                    this.workspaceViewModel.PrepareParametersToPassover();
                    newWorkspace.PassoverParameters = this.workspaceViewModel.ParametersToPassover;
                    newWorkspace.PreparePassoverParameters();
                    await this.navigationService.Close(this.workspaceViewModel);
                    this.workspaceViewModel = null;
                }

                this.workspaceViewModel = newWorkspace;

                // The workspace is shown first, then a top navigation view model is built from the
                // workspace's declared type and shown. navParameter reaches only the top
                // navigation, never the workspace.
                var isMainNavigationCompleted = await this.navigationService.Navigate(this.workspaceViewModel);
                var topNavViewModel = this.CreateTopNavVm(newWorkspace.TopNavViewModelType, workspaceViewModelType, navParameter);
                var isTopNavCompleted = await this.navigationService.Navigate(topNavViewModel);
            }
        }

        /// <summary>
        /// The navigate to workspace.
        /// </summary>
        /// <param name="workspaceViewModelType">
        /// The workspace view model type.
        /// </param>
        /// <param name="viewModelParameter">
        /// The view model parameter.
        /// </param>
        /// <param name="navParameter">
        /// The nav parameter.
        /// </param>
        /// <typeparam name="T">
        /// The <see cref="T"/>.
        /// </typeparam>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task NavigateToWorkspace<T>(Type workspaceViewModelType, T viewModelParameter, object navParameter = null)
        {
            // Unlike the non-generic overload, this one has no early return for an already loaded
            // type. Calling it with the current workspace type closes that workspace and loads a
            // fresh instance with the new parameter, provided the workspace allows navigation.
            var isWorkspaceLoaded = this.workspaceViewModel == null;
            if (!isWorkspaceLoaded)
            {
                isWorkspaceLoaded = await this.workspaceViewModel.IsValidStateForNavigation();
            }

            if (isWorkspaceLoaded)
            {
                // Both arguments are checked only after the current workspace agrees to
                // navigation, so a refusal returns silently even when the arguments are null.
                if (viewModelParameter == null)
                {
                    throw new ArgumentException("Model nie może być null");
                }

                if (workspaceViewModelType == null)
                {
                    throw new ArgumentException("Workspace nie moze byc null");
                }

                // The typed loader overload hands viewModelParameter to the new workspace while
                // loading it.
                IWorkspaceViewModel newWorkspace = this.viewModelLoader.LoadViewModel<T>(MvxViewModelRequest.GetDefaultRequest(workspaceViewModelType), viewModelParameter, null, null) as IWorkspaceViewModel;

                if (newWorkspace.TopNavViewModelType == null)
                {
                    throw new ArgumentException("Ten model nie posiada widoku topnav.");
                }

                if (this.workspaceViewModel != null)
                {
                    this.workspaceViewModel.PrepareParametersToPassover();
                    newWorkspace.PassoverParameters = this.workspaceViewModel.ParametersToPassover;
                    newWorkspace.PreparePassoverParameters();
                    await this.navigationService.Close(this.workspaceViewModel);
                    this.workspaceViewModel = null;
                }

                this.workspaceViewModel = newWorkspace;

                var isMainNavigationCompleted = await this.navigationService.Navigate(this.workspaceViewModel);
                var topNavViewModel = this.CreateTopNavVm(newWorkspace.TopNavViewModelType, workspaceViewModelType, navParameter);
                var isTopNavCompleted = await this.navigationService.Navigate(topNavViewModel);
            }
        }

        /// <summary>
        /// The create top nav vm.
        /// </summary>
        /// <param name="topNavViewModelType">
        /// The top nav view model type.
        /// </param>
        /// <param name="workspaceViewModelType">
        /// The workspace view model type.
        /// </param>
        /// <param name="navParameter">
        /// The nav parameter.
        /// </param>
        /// <returns>
        /// The <see cref="NavBaseViewModel"/>.
        /// </returns>
        private NavBaseViewModel CreateTopNavVm(Type topNavViewModelType, Type workspaceViewModelType, object navParameter)
        {
            NavBaseViewModel topNav = null;
            // Matching uses exact type equality. Any other topNavViewModelType, including a
            // subclass of these two, leaves topNav null, and null is returned.
            if (topNavViewModelType == typeof(CommonTopNavViewModel))
            {
                topNav = new CommonTopNavViewModel(workspaceViewModelType);
            }
            else if (topNavViewModelType == typeof(PeopleDetailsTopNavViewModel))
            {
                // Only the people details top navigation receives navParameter; the common one
                // gets just the workspace type.
                topNav = new PeopleDetailsTopNavViewModel(workspaceViewModelType, navParameter);
            }

            return topNav;
        }
    }
}
