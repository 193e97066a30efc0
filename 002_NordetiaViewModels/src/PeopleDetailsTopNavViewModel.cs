/*
 * Builds the top navigation bar for one person's details screen. It has two text tabs that switch
 * between that person's face gallery and photo gallery, and two icon buttons that open search and
 * settings. Each item's Selected state comes from comparing its target view model type with the
 * type handed to the base constructor. The text items are built synchronously when the view
 * appears. The icon items are built asynchronously, because the settings badge waits on a face
 * template upgrade check. Every item is disposed when the view disappears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class PeopleDetailsTopNavViewModel : NavBaseViewModel
    {
        private readonly TrackedPerson person;
        private readonly IApplicationUpgradeService upgradeService;
        private readonly IPlatformServices platformServices;

        private MvxCommand returnToMainWorkspaceCommand;

        public ReadOnlyCollection<CommonTopNavItemViewModel> TopNavTextCommands { get; private set; }
        public ReadOnlyCollection<CommonTopNavItemViewModel> TopNavIconCommands { get; private set; }

        public MvxCommand ReturnToMainWorkspaceCommand
        {
            // Created on first access and reused for every later read.
            get { return returnToMainWorkspaceCommand ?? (returnToMainWorkspaceCommand = new MvxCommand(() => ReturnToMainWorkspace())); }
        }

        /// <summary>
        /// The person argument is cast directly, so a non-null object of another type throws here.
        /// </summary>
        public PeopleDetailsTopNavViewModel(Type selectedViewModel, object person) : base(selectedViewModel)
        {
            this.person = (TrackedPerson)person;
            upgradeService = Mvx.IoCProvider.Resolve<IApplicationUpgradeService>();
            platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        }

        private void ReturnToMainWorkspace()
        {
            // The returned task is not awaited, so the command returns before navigation
            // completes.
            NordetiaNavigationService.ReturnFromPeopleDetailsAsync();
        }

        public override void ViewAppearing()
        {
            TopNavTextCommands = GenerateTopNavTextCommands();
            RaisePropertyChanged("TopNavTextCommands");
            // Not awaited, so base.ViewAppearing runs while TopNavIconCommands may still be null.
            // The icons reach the view later through the property change raised in
            // LoadTopNavIconCommandsAsync.
            LoadTopNavIconCommandsAsync();
            base.ViewAppearing();
        }

        private async Task LoadTopNavIconCommandsAsync()
        {
            TopNavIconCommands = await GenerateTopNavIconCommandsAsync();
            await RaisePropertyChanged("TopNavIconCommands");
        }

        public override void ViewDisappearing()
        {
            // Both lists are null-checked because the icon list is assigned only after its
            // asynchronous build finishes.
            if (TopNavTextCommands != null)
            {
                foreach (CommonTopNavItemViewModel nav in TopNavTextCommands)
                {
                    nav.Dispose();
                }
            }
            if (TopNavIconCommands != null)
            {
                foreach (CommonTopNavItemViewModel nav in TopNavIconCommands)
                {
                    nav.Dispose();
                }
            }
            base.ViewDisappearing();
        }

        private ReadOnlyCollection<CommonTopNavItemViewModel> GenerateTopNavTextCommands()
        {
            List<CommonTopNavItemViewModel> commands = new List<CommonTopNavItemViewModel>();
            // The same person is passed as both navigation arguments for each tab. Selected marks
            // the tab whose gallery type matches the current workspace.
            commands.Add(new CommonTopNavItemViewModel(new CommonTopNavItemParams() { Label = Nordetia.ViewModels.Resources.Strings.NavMenu_Faces, ToolTip = Nordetia.ViewModels.Resources.Strings.NavMenu_PeopleDetails_Faces_Tooltip, ClickEventHandler = async (sender, args) => await NordetiaNavigationService.NavigateToWorkspace(typeof(PeopleDetailsFaceGalleryViewModel), person, person), Selected = SelectedViewModelType.Equals(typeof(PeopleDetailsFaceGalleryViewModel)) }));
            commands.Add(new CommonTopNavItemViewModel(new CommonTopNavItemParams() { Label = Nordetia.ViewModels.Resources.Strings.NavMenu_Photos, ToolTip = Nordetia.ViewModels.Resources.Strings.NavMenu_PeopleDetails_Images_Tooltip, ClickEventHandler = async (sender, args) => await NordetiaNavigationService.NavigateToWorkspace(typeof(PeopleDetailsImageGalleryViewModel), person, person), Selected = SelectedViewModelType.Equals(typeof(PeopleDetailsImageGalleryViewModel)) }));

            return new ReadOnlyCollection<CommonTopNavItemViewModel>(commands);
        }

        private async Task<ReadOnlyCollection<CommonTopNavItemViewModel>> GenerateTopNavIconCommandsAsync()
        {
            SearchViewModelParameters parameters = new SearchViewModelParameters();

            string iconSearchSourceThemed = Nordetia.ViewModels.Resources.Strings.NavMenu_SearchIcon;
            string iconSettingsSourceThemed = Nordetia.ViewModels.Resources.Strings.NavMenu_SettingIcon;
            // The dark theme swaps only the normal icon sources; the selected-state icons are the
            // same in either theme.
            if (platformServices.GetPreferredAppThemeMode() == AppTheme.Dark)
            {
                iconSearchSourceThemed = Nordetia.ViewModels.Resources.Strings.NavMenu_SearchIcon_Dark;
                iconSettingsSourceThemed = Nordetia.ViewModels.Resources.Strings.NavMenu_SettingIcon_Dark;
            }

            // Awaited before the items are built, so the settings button's Badge shows whether the
            // upgrade is still pending.
            bool faceTemplateUpgradeNeeded = await upgradeService.IsFaceTemplateUpgradeNeeded("UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023");

            List<CommonTopNavItemViewModel> commands = new List<CommonTopNavItemViewModel>();
            // One parameters instance is captured and reused by every click of the search button.
            // CanToggleSelection is false on both icons.
            commands.Add(new CommonTopNavItemViewModel(new CommonTopNavItemParams() { ToolTip = Nordetia.ViewModels.Resources.Strings.NavMenu_Search_Tooltip, IconSource = iconSearchSourceThemed, IconSelectedSource = Nordetia.ViewModels.Resources.Strings.NavMenu_SearchIcon_Selected, ClickEventHandler = async (sender, args) => await NordetiaNavigationService.NavigateToWorkspace(typeof(SearchViewModel), parameters), Selected = SelectedViewModelType.Equals(typeof(SearchViewModel)), CanToggleSelection = false, Badge = false }));
            commands.Add(new CommonTopNavItemViewModel(new CommonTopNavItemParams() { ToolTip = Nordetia.ViewModels.Resources.Strings.NavMenu_Settings_Tooltip, IconSource = iconSettingsSourceThemed, IconSelectedSource = Nordetia.ViewModels.Resources.Strings.NavMenu_SettingIcon_Selected, ClickEventHandler = async (sender, args) => await NordetiaNavigationService.NavigateToWorkspace(typeof(SettingsViewModel)), Selected = SelectedViewModelType.Equals(typeof(SettingsViewModel)), CanToggleSelection = false, Badge = faceTemplateUpgradeNeeded }));

            ReadOnlyCollection<CommonTopNavItemViewModel> readonlyCommands = new ReadOnlyCollection<CommonTopNavItemViewModel>(commands);
            return readonlyCommands;
        }
    }
}
