/*
 * Builds the application's top navigation bar: a row of text items (People, Suggested, Unknown,
 * Saved for Later, Stats) and a row of icon items (Search, Settings). ViewAppearing subscribes to
 * People window status messages and opens four filtered collection views over the data provider.
 * Their change events push live counts into the text items by position. It then builds the text
 * items synchronously and the icon items asynchronously, and ViewDisappearing undoes all of this.
 * The static IsPeopleWindowOpenGlobal flag, shared by every instance, and the base class's
 * selected view model type decide which items are highlighted.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Base;
using MvvmCross.Plugin.Messenger;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using Nordetia.ViewModels.Stats;

namespace Nordetia.ViewModels
{
    public class CommonTopNavViewModel : NavBaseViewModel
    {
        /// <summary>
        /// Answers whether a face template upgrade is pending, which turns on the Settings icon
        /// badge.
        /// </summary>
        readonly IApplicationUpgradeService upgradeService;
        /// <summary>
        /// Supplies the preferred app theme, which picks the light or dark Search and Settings
        /// icons.
        /// </summary>
        readonly IPlatformServices platformServices;

        /// <summary>
        /// Live filtered views that exist only between ViewAppearing and ViewDisappearing; each
        /// feeds the count of one text item, so they must exist before GenerateTopNavTextCommands
        /// reads their Count.
        /// </summary>
        EntityCollectionView<TrackedPerson> peopleCollectionView;
        EntityCollectionView<TrackedSuggestion> suggestionsCollectionView;
        EntityCollectionView<TrackedFace> allUnidentifiedFacesCollectionView;
        EntityCollectionView<TrackedFace> savedForLaterFacesCollectionView;

        /// <summary>
        /// Held so ViewDisappearing can dispose it and stop People window status callbacks.
        /// </summary>
        MvxSubscriptionToken subscriptionPeopleWindowStatusToken;

        /// <summary>
        /// Positions matter: the four CollectionChanged handlers write counts to indexes 0 to 3,
        /// matching the order built in GenerateTopNavTextCommands, so reordering items there must
        /// be mirrored in those handlers.
        /// </summary>
        public Collection<CommonTopNavItemViewModel> TopNavTextCommands { get; private set; }
        /// <summary>
        /// Stays null until the asynchronous icon load finishes, which is why ViewDisappearing
        /// checks it for null.
        /// </summary>
        public ReadOnlyCollection<CommonTopNavItemViewModel> TopNavIconCommands { get; private set; }

        // If navigating away from this view model to the People window, this static bool property should
        // remain true. The PeopleWindow will set it to false when it's closed, but otherwise other
        // viewmodels will need to reference this property to verify whether the People window is open
        // or not.
        public static bool IsPeopleWindowOpenGlobal { get; set; } = false;
        /// <summary>
        /// Instance wrapper over the static flag so views can bind to it; change notification for
        /// it is raised only in OnPeopleWindowStatusMessageReceived.
        /// </summary>
        public bool IsPeopleWindowOpen { get => IsPeopleWindowOpenGlobal; }

        /// <summary>
        /// The selected view model type goes to the base class and later decides each item's
        /// Selected state through SelectedViewModelType.
        /// </summary>
        public CommonTopNavViewModel(Type selectedViewModelType) : base(selectedViewModelType)
        {
            upgradeService = Mvx.IoCProvider.Resolve<IApplicationUpgradeService>();
            platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        }

        /// <summary>
        /// Order matters: views and handlers are set up before the text items are built because the
        /// items read each view's Count, and a change event that fires before TopNavTextCommands is
        /// assigned is absorbed by the handlers' length guards.
        /// </summary>
        public override void ViewAppearing()
        {
            IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

            // Listen for messages sent by the PeopleWindow to determine whether it is open or not. Used for formatting the 
            // People nav item so that it letting the user know the People window is open.
            subscriptionPeopleWindowStatusToken = messenger.SubscribeOnMainThread<PeopleWindowStatusMessage>(OnPeopleWindowStatusMessageReceived);

            // Set up collections for count badges
            peopleCollectionView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, p => p.IdentificationStatus == PersonIdentificationStatus.Identified);
            // Each subscription here is matched by an unsubscribe in ViewDisappearing before the
            // view is disposed.
            peopleCollectionView.CollectionChanged += PeopleCollectionView_CollectionChanged;

            // Count all unique suggestions
            suggestionsCollectionView = new EntityCollectionView<TrackedSuggestion>(NordetiaDataProvider.Suggestions, s => true);
            // The predicate accepts every suggestion, so this count equals the number of
            // suggestions in the data provider.
            suggestionsCollectionView.CollectionChanged += SuggestionsCollectionView_CollectionChanged;

            // Unidentified faces ("all") are not identified to a person, not deleted, and not saved for later
            allUnidentifiedFacesCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f => 
                f.IdentificationStatus == PersonIdentificationStatus.NotIdentified && 
                !f.SuggestionId.HasValue && 
                f.Deleted == false && 
                !f.SavedForLater);
            // Faces carrying a SuggestionId are excluded from both face views, and the two views
            // differ only in SavedForLater, so no face is counted in both.
            allUnidentifiedFacesCollectionView.CollectionChanged += UnknownCollectionView_CollectionChanged;

            // Saved for Later faces are not identified to a person, not deleted, and have isSavedForLater = true
            savedForLaterFacesCollectionView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f =>
                f.IdentificationStatus == PersonIdentificationStatus.NotIdentified && 
                !f.SuggestionId.HasValue && 
                f.Deleted == false &&
                f.SavedForLater);
            savedForLaterFacesCollectionView.CollectionChanged += SavedForLaterCollectionView_CollectionChanged;

            // Populate nav menus
            TopNavTextCommands = GenerateTopNavTextCommands();
            // Raised explicitly because the property has a private setter with no change
            // notification of its own.
            this.RaisePropertyChanged(() => TopNavTextCommands);

            // Not awaited: ViewAppearing continues while the upgrade check runs, and the icon row
            // appears once LoadTopNavIconCommandsAsync assigns and announces it.
            LoadTopNavIconCommandsAsync();

            base.ViewAppearing();
        }

        /// <summary>
        /// Raises the notification only after TopNavIconCommands holds the finished collection.
        /// </summary>
        async Task LoadTopNavIconCommandsAsync()
        {
            TopNavIconCommands = await GenerateTopNavIconCommandsAsync();
            await RaisePropertyChanged(() => TopNavIconCommands);
        }

        /// <summary>
        /// Shared by all instances; used only for the warnings in ViewDisappearing.
        /// </summary>
        static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs on the main thread because of SubscribeOnMainThread. The static flag is stored
        /// first so the rebuilt People item's Selected value reflects it; the text items are
        /// rebuilt from scratch rather than patched, so their counts are re-read from the live
        /// views.
        /// </summary>
        private async void OnPeopleWindowStatusMessageReceived(PeopleWindowStatusMessage message)
        {
            IsPeopleWindowOpenGlobal = message.IsOpen;

            // Reset top nav menus
            TopNavTextCommands = GenerateTopNavTextCommands();
            await RaisePropertyChanged(() => TopNavTextCommands);
            await RaisePropertyChanged(() => IsPeopleWindowOpen);
        }

        /// <summary>
        /// The message subscription is torn down first, since a late status message would rebuild
        /// the text items and dereference the collection views that are nulled below.
        /// </summary>
        public override void ViewDisappearing()
        {
            if (subscriptionPeopleWindowStatusToken != null)
            {
                subscriptionPeopleWindowStatusToken.Dispose();
                subscriptionPeopleWindowStatusToken = null;
            }

            // Unsubscribing before Dispose keeps the handler off a disposed view, and nulling the
            // field lets a later ViewAppearing recreate it; the warning branch is reached when
            // this runs with no view set up, such as a second ViewDisappearing.
            if (peopleCollectionView != null)
            {
                peopleCollectionView.CollectionChanged -= PeopleCollectionView_CollectionChanged;
                peopleCollectionView.Dispose();
                peopleCollectionView = null;
            }
            else
            {
                logger.Warn("ViewDisappearing() - peopleCollectionView was NULL!");
            }

            if (suggestionsCollectionView != null)
            {
                suggestionsCollectionView.CollectionChanged -= SuggestionsCollectionView_CollectionChanged;
                suggestionsCollectionView.Dispose();
                suggestionsCollectionView = null;
            }
            else
            {
                logger.Warn("ViewDisappearing() - suggestionsCollectionView was NULL!");
            }

            if (allUnidentifiedFacesCollectionView != null)
            {
                allUnidentifiedFacesCollectionView.CollectionChanged -= UnknownCollectionView_CollectionChanged;
                allUnidentifiedFacesCollectionView.Dispose();
                allUnidentifiedFacesCollectionView = null;
            }
            else
            {
                logger.Warn("ViewDisappearing() - allUnidentifiedFacesCollectionView was NULL!");
            }

            if (savedForLaterFacesCollectionView != null)
            {
                savedForLaterFacesCollectionView.CollectionChanged -= SavedForLaterCollectionView_CollectionChanged;
                savedForLaterFacesCollectionView.Dispose();
                savedForLaterFacesCollectionView = null;
            }
            else
            {
                logger.Warn("ViewDisappearing() - savedForLaterFacesCollectionView was NULL!");
            }

            // Null while the asynchronous icon load has not completed.
            if (TopNavIconCommands != null)
            {
                foreach (CommonTopNavItemViewModel icon in TopNavIconCommands)
                {
                    icon.Dispose();
                }
            }

            // The items are disposed but the property stays assigned; the next ViewAppearing
            // replaces it with a fresh collection.
            if (TopNavTextCommands != null)
            {
                foreach (CommonTopNavItemViewModel nav in TopNavTextCommands)
                {
                    nav.Dispose();
                }
            }

            base.ViewDisappearing();
        }

        private void PeopleCollectionView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Index 0 is the People item; the length guard skips updates while TopNavTextCommands
            // is still unassigned during ViewAppearing.
            if (TopNavTextCommands != null && TopNavTextCommands.Count > 0)
                TopNavTextCommands[0].Count = peopleCollectionView.Count;
        }

        private void SuggestionsCollectionView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Index 1 is the Suggested item.
            if (TopNavTextCommands != null && TopNavTextCommands.Count > 1)
                TopNavTextCommands[1].Count = suggestionsCollectionView.Count;
        }

        private void UnknownCollectionView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Index 2 is the Unknown item.
            if (TopNavTextCommands != null && TopNavTextCommands.Count > 2)
                TopNavTextCommands[2].Count = allUnidentifiedFacesCollectionView.Count;
        }

        private void SavedForLaterCollectionView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Index 3 is Saved for Later; index 4, Stats, has no live count.
            if (TopNavTextCommands != null && TopNavTextCommands.Count > 3)
                TopNavTextCommands[3].Count = savedForLaterFacesCollectionView.Count;
        }

        /// <summary>
        /// Builds fresh item view models on every call and dereferences all four collection views,
        /// so it may only run while they exist. Selected is computed once here; for example, with
        /// the People window open and Stats showing, both the People and Stats items are selected
        /// until the list is rebuilt.
        /// </summary>
        private Collection<CommonTopNavItemViewModel> GenerateTopNavTextCommands()
        {
            List<CommonTopNavItemViewModel> commands = new List<CommonTopNavItemViewModel>
            {
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    Label = Strings.NavMenu_People,
                    ToolTip = Strings.NavMenu_People_Tooltip,
                    ClickEventHandler = async (sender, args) => await NordetiaNavigationService.NavigateToWorkspace(typeof(PeopleViewModel), null),
                    Selected = IsPeopleWindowOpenGlobal || SelectedViewModelType.Equals(typeof(PeopleViewModel)),
                    Count = peopleCollectionView.Count,
                    CanToggleSelection = false,
                    Visible = true, 
                    Badge = false
                }),
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    Label = Strings.NavMenu_Suggested,
                    ToolTip = Strings.NavMenu_Suggestions_Tooltip,
                    ClickEventHandler = async (sender, args) => await NordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsPersonPickerViewModel), null),
                    Selected = SelectedViewModelType.Equals(typeof(SuggestionsPersonPickerViewModel)) || SelectedViewModelType.Equals(typeof(SuggestionsWorkspaceViewModel)),
                    Count = suggestionsCollectionView.Count,
                    CanToggleSelection = false,
                    Visible = true, 
                    Badge = false
                }),
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    Label = Strings.NavMenu_Unknown,
                    ToolTip = Strings.NavMenu_Unidentified_Tooltip,
                    ClickEventHandler = async (sender, args) =>
                    {
                        // The same workspace type serves Unknown and Saved for Later, told apart
                        // by this static flag: Unknown counts as selected when it is not true,
                        // Saved for Later when it is true, so exactly one of the two is
                        // highlighted on that workspace.
                        UnidentifiedWorkspaceViewModel.cachedIsDisplayingSavedForLaterFaces = false;
                        UnidentifiedWorkspaceViewModel.cachedIsDisplayingLoneFaces = false;
                        await NordetiaNavigationService.NavigateToWorkspace(typeof(UnidentifiedWorkspaceViewModel), null);
                    },
                    Selected = SelectedViewModelType.Equals(typeof(UnidentifiedWorkspaceViewModel)) && UnidentifiedWorkspaceViewModel.cachedIsDisplayingSavedForLaterFaces != true,
                    Count = allUnidentifiedFacesCollectionView.Count,
                    CanToggleSelection = false,
                    Visible = true, 
                    Badge = false
                }),
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    Label = Strings.NavMenu_SavedForLater,
                    ToolTip = Strings.NavMenu_SavedForLater,
                    ClickEventHandler = async (sender, args) =>
                    {
                        // Setting the flag to true is what makes this item, not Unknown, count as
                        // selected when the items are rebuilt.
                        UnidentifiedWorkspaceViewModel.cachedIsDisplayingSavedForLaterFaces = true;
                        UnidentifiedWorkspaceViewModel.cachedIsDisplayingLoneFaces = false;
                        await NordetiaNavigationService.NavigateToWorkspace(typeof(UnidentifiedWorkspaceViewModel), null);
                    },
                   Selected = SelectedViewModelType.Equals(typeof(UnidentifiedWorkspaceViewModel)) && UnidentifiedWorkspaceViewModel.cachedIsDisplayingSavedForLaterFaces == true,
                    Count = savedForLaterFacesCollectionView.Count,
                    CanToggleSelection = false,
                    Visible = true, 
                    Badge = false
                }),
                // Putting the Stats nav item here between SFL and Search nav items lets us reuse all the style and
                // template code for the top nav menu for now
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    Label = Strings.NavMenu_Stats,
                    ToolTip = Strings.NavMenu_Stats_Tooltip,
                    ClickEventHandler = async (sender, args) => await NordetiaNavigationService.NavigateToWorkspace(typeof(StatsViewModel), null),
                    Selected = SelectedViewModelType.Equals(typeof(StatsViewModel)),
                    Count = 0, // No count showing for this item
                    CanToggleSelection = false,
                    Visible = true,
                    Badge = false
                })
            };

            // Returned as a mutable Collection, unlike the icon row, though the count handlers
            // only change items' Count, never membership.
            return new Collection<CommonTopNavItemViewModel>(commands);
        }

        /// <summary>
        /// Awaits the upgrade check before building so the Settings badge reflects it; the theme is
        /// read once, so a theme change shows only after the icons are regenerated.
        /// </summary>
        private async Task<ReadOnlyCollection<CommonTopNavItemViewModel>> GenerateTopNavIconCommandsAsync()
        {
            // One parameters object is captured by the Search click handler and passed on every
            // click from this nav bar instance.
            SearchViewModelParameters searchViewModelParameters = new SearchViewModelParameters();

            string iconSearchSourceThemed = Strings.NavMenu_SearchIcon;
            string iconSettingsSourceThemed = Strings.NavMenu_SettingIcon;

            // Any theme other than Dark keeps the default icons; the selected-state icons are not
            // themed.
            AppTheme themeMode = platformServices.GetPreferredAppThemeMode();
            if (themeMode == AppTheme.Dark)
            {
                iconSearchSourceThemed = Strings.NavMenu_SearchIcon_Dark;
                iconSettingsSourceThemed = Strings.NavMenu_SettingIcon_Dark;
            }

            // The string is passed through as the upgrade identifier; a true result lights the
            // badge on the Settings icon only.
            bool faceTemplateUpgradeNeeded = await upgradeService.IsFaceTemplateUpgradeNeeded("UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023");

            List<CommonTopNavItemViewModel> commands = new List<CommonTopNavItemViewModel>
            {
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    ToolTip = Strings.NavMenu_Search_Tooltip,
                    IconSource = iconSearchSourceThemed,
                    IconSelectedSource = Strings.NavMenu_SearchIcon_Selected,
                    ClickEventHandler = async (sender, args) => await NordetiaNavigationService.NavigateToWorkspace<SearchViewModelParameters>(typeof(SearchViewModel), searchViewModelParameters, null),
                    Selected = SelectedViewModelType.Equals(typeof(SearchViewModel)),
                    CanToggleSelection = false,
                    Badge = false
                }),
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    ToolTip = Strings.NavMenu_Settings_Tooltip,
                    IconSource = iconSettingsSourceThemed,
                    IconSelectedSource = Strings.NavMenu_SettingIcon_Selected,
                    ClickEventHandler = async (sender, args) => await NordetiaNavigationService.NavigateToWorkspace(typeof(SettingsViewModel), null),
                    Selected = SelectedViewModelType.Equals(typeof(SettingsViewModel)),
                    CanToggleSelection = false,
                    Badge = faceTemplateUpgradeNeeded
                })
            };

            // Read-only because this class never adds or replaces icon items after creation.
            return new ReadOnlyCollection<CommonTopNavItemViewModel>(commands);
        }
    }
}
