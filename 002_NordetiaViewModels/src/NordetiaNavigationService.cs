/*
 * Tracks the one workspace view model being shown and switches workspaces through MvvmCross. A
 * request for PeopleViewModel while the People window is open only activates that window.
 * Otherwise the current workspace can veto the switch. If it allows it, the new workspace is
 * loaded, receives the outgoing workspace's passover parameters and is shown after the old one
 * closes. A top navigation bar built for it follows, then a WorkspaceChangedMessage. People can
 * also open in a separate window, and a static flag marks that request for the presentation layer
 * while it runs.
 */
using MvvmCross.ViewModels;
using MvvmCross.Navigation;
using Nordetia.Core.Services;
using Nordetia.Core.Messaging;
using MvvmCross.Plugin.Messenger;
using System.Threading.Tasks;
using System;
using Nordetia.Repository.Models;
using System.Linq;
using Nordetia.Core.Services.DataStore;

namespace Nordetia.ViewModels
{
    public class NordetiaNavigationService : ServiceBase, INordetiaNavigationService
    {
        public const string PeopleWindowPresentationKey = "PeopleWindow";

        /// <summary>
        /// True while <see cref="OpenPeopleInSeparateWindowAsync"/> is navigating to the dedicated People window.
        /// </summary>
        public static bool RequestPeopleWindowPresentation
        {
            // The flag is static, so all instances share it. OpenPeopleInSeparateWindowAsync sets
            // it and clears it in a finally block, so it does not stay true if that navigation
            // throws.
            get;
            set;
        }

        IMvxViewModelLoader mvxViewModelLoader;
        IMvxNavigationService mvxNavigationService;
        IMvxMessenger mvxMessenger;
        /// <summary>
        /// This is the only record of the shown workspace, and both overloads compare against it
        /// and close it. It is null until the first navigation, and it points to the new workspace
        /// before that workspace's Navigate call completes.
        /// </summary>
        IWorkspaceViewModel? currentlyDisplayedView = null;

        /// <summary>
        /// Returns null while no workspace has been shown yet.
        /// </summary>
        public Type GetActualWorkspace() => currentlyDisplayedView?.GetType();
        public IWorkspaceViewModel? GetCurrentWorkspace() => currentlyDisplayedView;

        public NordetiaNavigationService(IMvxViewModelLoader mvxViewModelLoader, 
            IMvxNavigationService mvxNavigationService, IMvxMessenger mvxMessenger)
            : base(nameof(NordetiaNavigationService))
        {
            this.mvxViewModelLoader = mvxViewModelLoader;
            this.mvxNavigationService = mvxNavigationService;
            this.mvxMessenger = mvxMessenger;
        }

        /// <summary>
        /// In this path the view model is loaded with no parameter. The requested type is first
        /// checked for the People window, then possibly replaced by StatsViewModel, then compared
        /// with the shown workspace.
        /// </summary>
        public async Task NavigateToWorkspace(Type workspaceViewModelType, object navParameter = null)
        {
            if (await TryOpenPeopleWorkspaceAsync(workspaceViewModelType))
                return;

            // For example, a request for PeopleDetailsFaceGalleryViewModel becomes a request for
            // StatsViewModel. If Stats is already shown, the same-type branch below then ends the
            // call.
            if (RequiresViewModelParameter(workspaceViewModelType))
                workspaceViewModelType = typeof(Nordetia.ViewModels.Stats.StatsViewModel);

            // Asking for the workspace already shown does not reload it. Only
            // UnidentifiedWorkspaceViewModel reacts: it gets ViewAppearing and a new top nav bar
            // carrying navParameter. Every other type returns unchanged, and no
            // WorkspaceChangedMessage is published in either case.
            if (currentlyDisplayedView != null && currentlyDisplayedView.GetType().Equals(workspaceViewModelType))
            {
                if (workspaceViewModelType == typeof(UnidentifiedWorkspaceViewModel))
                {
                    UnidentifiedWorkspaceViewModel unidentifiedViewModel = currentlyDisplayedView as UnidentifiedWorkspaceViewModel;
                    if (unidentifiedViewModel != null)
                    {
                        unidentifiedViewModel.ViewAppearing();

                        NavBaseViewModel unidentifiedTopNavBar = CreateTopNav(
                            currentlyDisplayedView.TopNavViewModelType, workspaceViewModelType, navParameter);

                        await mvxNavigationService.Navigate(unidentifiedTopNavBar);
                    }
                }

                return;
            }

            // When IsValidStateForNavigation returns false, navigation is dropped silently:
            // nothing is closed, no exception is thrown and no message is sent.
            bool validState = currentlyDisplayedView == null
                || await currentlyDisplayedView.IsValidStateForNavigation();
            if (!validState)
            {
                return;
            }

            // The new view model is created before anything is closed. Its top nav type can then
            // be checked and passover parameters set while the old workspace is still displayed.
            var request = MvxViewModelRequest.GetDefaultRequest(workspaceViewModelType);
            IWorkspaceViewModel workspaceViewModel = mvxViewModelLoader.LoadViewModel(request, null) as IWorkspaceViewModel;

            // A workspace without a top nav type is rejected here, before the current workspace is
            // closed, so the old one stays on screen.
            if (workspaceViewModel.TopNavViewModelType == null)
            {
                throw new ArgumentException("workspace must specify top nav view model type");
            }

            if (workspaceViewModelType == null)
            {
                throw new ArgumentException("workspace type must be specified");
            }

            // Order matters here. The outgoing workspace prepares its parameters, the incoming one
            // takes and processes them, and only then is the outgoing one closed.
            if (currentlyDisplayedView != null)
            {
                currentlyDisplayedView.PrepareParametersToPassover();

                workspaceViewModel.PassoverParameters = currentlyDisplayedView.ParametersToPassover;
                workspaceViewModel.PreparePassoverParameters();

                await mvxNavigationService.Close(currentlyDisplayedView);

                currentlyDisplayedView = null;
            }

            // The field is updated before Navigate is awaited. Code running while the new view
            // appears therefore already sees it as current.
            currentlyDisplayedView = workspaceViewModel;

            await mvxNavigationService.Navigate(workspaceViewModel);

            // The top nav bar is a separate view model, shown after the workspace. It is built
            // from the declared nav type, the requested workspace type (after any Stats
            // substitution) and navParameter.
            NavBaseViewModel topNav = CreateTopNav(workspaceViewModel.TopNavViewModelType,
                workspaceViewModelType, navParameter);

            await mvxNavigationService.Navigate(topNav);

            // Notify that workspace has changed
            mvxMessenger?.Publish(new WorkspaceChangedMessage(this, workspaceViewModelType));
        }

        /// <summary>
        /// In this typed overload, viewModelParameter is handed to the loader. There is no
        /// gallery-to-Stats substitution and no same-type check, so asking for the shown workspace
        /// closes it and shows a new instance. The validity check runs before the argument checks.
        /// </summary>
        public async Task NavigateToWorkspace<T>(Type workspaceViewModelType, T viewModelParameter, object navParameter = null)
        {
            if (await TryOpenPeopleWorkspaceAsync(workspaceViewModelType))
                return;

            bool validState = currentlyDisplayedView == null
                || await currentlyDisplayedView.IsValidStateForNavigation();
            if(!validState)
            {
                return;
            }

            if (viewModelParameter == null)
            {
                throw new ArgumentException("parameter must not be null");
            }

            if (workspaceViewModelType == null)
            {
                throw new ArgumentException("workspace type must be specified");
            }

            var request = MvxViewModelRequest.GetDefaultRequest(workspaceViewModelType);
            // The loader receives viewModelParameter, which the workspace can take in its Prepare
            // method.
            IWorkspaceViewModel? workspaceViewModel = mvxViewModelLoader.LoadViewModel(request, viewModelParameter, null) 
                as IWorkspaceViewModel;

            if (workspaceViewModel.TopNavViewModelType == null)
            {
                throw new ArgumentException("workspace must specify top nav view model type");
            }

            if (currentlyDisplayedView != null)
            {

                currentlyDisplayedView.PrepareParametersToPassover();

                workspaceViewModel.PassoverParameters = currentlyDisplayedView.ParametersToPassover;
                workspaceViewModel.PreparePassoverParameters();

                await mvxNavigationService.Close(currentlyDisplayedView);
                currentlyDisplayedView = null;
            }
            currentlyDisplayedView = workspaceViewModel;

            await mvxNavigationService.Navigate(workspaceViewModel);

            NavBaseViewModel topNav = CreateTopNav(workspaceViewModel.TopNavViewModelType,
                workspaceViewModelType, navParameter);

            await mvxNavigationService.Navigate(topNav);

            // Notify that workspace has changed
            mvxMessenger?.Publish(new WorkspaceChangedMessage(this, workspaceViewModelType));
        }

        /// <summary>
        /// Returns true only for PeopleViewModel while the People window is open, after publishing
        /// PeopleWindowActivateMessage, and callers then return without changing the shown
        /// workspace. In all other cases, including People with no window open, it returns false
        /// and normal navigation continues.
        /// </summary>
        private async Task<bool> TryOpenPeopleWorkspaceAsync(Type workspaceViewModelType)
        {
            if (workspaceViewModelType != typeof(PeopleViewModel))
                return false;

            if (CommonTopNavViewModel.IsPeopleWindowOpenGlobal)
            {
                mvxMessenger.Publish(new PeopleWindowActivateMessage(this));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns to the default main workspace when People is open in its own window, otherwise to the People workspace.
        /// </summary>
        public Task ReturnFromPeopleDetailsAsync()
        {
            // IsPeopleWindowOpenGlobal is static on CommonTopNavViewModel, so the target depends
            // on global window state rather than on this service's fields.
            if (CommonTopNavViewModel.IsPeopleWindowOpenGlobal)
                return NavigateToWorkspace(ResolveDefaultMainWorkspaceWhenPeopleIsSeparate());
            else
                return NavigateToWorkspace(typeof(PeopleViewModel));
        }

        /// <summary>
        /// Opens People in a separate window, or activates that window when it is already open.
        /// </summary>
        public async Task OpenPeopleInSeparateWindowAsync()
        {
            if (CommonTopNavViewModel.IsPeopleWindowOpenGlobal)
            {
                mvxMessenger.Publish(new PeopleWindowActivateMessage(this));
                return;
            }

            // If People is the main workspace, the main area is first switched to the default
            // workspace. People is then not left in the main area while it also opens in its own
            // window.
            if (currentlyDisplayedView is PeopleViewModel)
            {
                await NavigateToWorkspace(ResolveDefaultMainWorkspaceWhenPeopleIsSeparate());
            }

            RequestPeopleWindowPresentation = true;
            try
            {
                // This navigates straight through MvvmCross and bypasses NavigateToWorkspace.
                // currentlyDisplayedView is therefore not changed and no WorkspaceChangedMessage
                // is published for the window.
                await mvxNavigationService.Navigate<PeopleViewModel>();
            }
            finally
            {
                RequestPeopleWindowPresentation = false;
            }
        }

        private Type ResolveDefaultMainWorkspaceWhenPeopleIsSeparate()
        {
            // The data provider is resolved from the IoC container on each call, not injected.
            var dataProvider = MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.DataStore.INordetiaDataProviderService>();
            // The priority is any suggestions, then any unidentified face, then Stats. Example:
            // with 0 suggestions and one face that is NotIdentified, not deleted and not saved for
            // later, the result is UnidentifiedWorkspaceViewModel.
            if (dataProvider.Suggestions.Count > 0)
                return typeof(SuggestionsPersonPickerViewModel);

            // A face counts only if all three conditions hold; deleted faces and faces saved for
            // later never count.
            var hasUnidentified = dataProvider.Faces.Values.Any(f =>
                f.IdentificationStatus == PersonIdentificationStatus.NotIdentified
                && !f.Deleted
                && !f.SavedForLater);

            if (hasUnidentified)
                return typeof(UnidentifiedWorkspaceViewModel);

            return typeof(Nordetia.ViewModels.Stats.StatsViewModel);
        }

        /// <summary>
        /// Workspaces that need a model parameter cannot be created by the parameterless navigation path,
        /// which falls back to StatsViewModel for them (e.g. gallery VMs).
        /// </summary>
        private static bool RequiresViewModelParameter(Type workspaceViewModelType)
        {
            // Only these two gallery types are treated as needing a parameter.
            return workspaceViewModelType == typeof(PeopleDetailsFaceGalleryViewModel)
                || workspaceViewModelType == typeof(PeopleDetailsImageGalleryViewModel);
        }

        /// <summary>
        /// Only CommonTopNavViewModel and PeopleDetailsTopNavViewModel are built, and for any other
        /// type navBar stays null. Only the people details bar receives navParameter.
        /// </summary>
        private NavBaseViewModel CreateTopNav(Type navViewModelType, Type workspaceViewModelType, object navParameter)
        {
            NavBaseViewModel navBar = null;

            if (navViewModelType == typeof(CommonTopNavViewModel))
            {
                navBar = new CommonTopNavViewModel(workspaceViewModelType);
            }
            else if (navViewModelType == typeof(PeopleDetailsTopNavViewModel))
            {
                navBar = new PeopleDetailsTopNavViewModel(workspaceViewModelType, navParameter);
            }

            return navBar;
        }
    }
}
