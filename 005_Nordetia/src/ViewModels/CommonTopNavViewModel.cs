/*
 * Keeps the always-visible top navigation bar up to date. It has three text items with live counts
 * of identified people, suggestions and unidentified faces, and two icon items for search and
 * settings. ViewAppearing builds filtered EntityCollectionViews over the data provider's
 * collections, then builds the item view models from their current counts. After that, each view's
 * CollectionChanged handler writes its new count into the text item at a fixed index.
 * ViewDisappearing unsubscribes and disposes the views and disposes the item view models, so the
 * two calls are meant to be paired.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MvvmCross;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using Xamarin.Essentials;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// View model to handle common top nav buttons that always show.
    /// </summary>
    public class CommonTopNavViewModel : NavBaseViewModel
    {
        #region Private Vars

        /// <summary>
        /// One logger shared by all instances; used only to warn when ViewDisappearing finds a view
        /// already set to null.
        /// </summary>
        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Asked whether the named face template upgrade is needed, which decides the settings
        /// item's badge.
        /// </summary>
        private readonly IApplicationUpgradeService _applicationUpgradeService;
        /// <summary>
        /// Supplies the preferred app theme, which picks light or dark icons for search and
        /// settings.
        /// </summary>
        private readonly IPlatformServices _platformServices;
        #endregion
        
        #region Properties

        /// <summary>
        /// Gets the top navigation items that appear as text.
        /// </summary>
        /// <value>The top navigation items.</value>
        public Collection<CommonTopNavItemViewModel> TopNavTextCommands
        {
            // Replaced on each ViewAppearing; entries 0, 1 and 2 must stay People, Suggested and
            // Unidentified because the collection-changed handlers write counts by position.
            get;
            private set;
        }

        /// <summary>
        /// Gets the top navigation items that appear as icons.
        /// </summary>
        /// <value>The top navigation commands.</value>
        public ReadOnlyCollection<CommonTopNavItemViewModel> TopNavIconCommands
        {
            // Replaced on each ViewAppearing with search then settings; ViewDisappearing disposes
            // its items but leaves the collection assigned.
            get;
            private set;
        }

        /// <summary>
        /// People Collection.
        /// </summary>
        private EntityCollectionView<TrackedPerson> _peopleView;

        /// <summary>
        /// Suggestion collection.
        /// </summary>
        private EntityCollectionView<TrackedSuggestion> _suggestionView;

        /// <summary>
        /// Unidentified collection.
        /// </summary>
        private EntityCollectionView<TrackedFace> _unidentifiedFaceView;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="selectedViewModelType">View model type.</param>
        public CommonTopNavViewModel(Type selectedViewModelType) : base(selectedViewModelType)
        {
            // Both services come from the MvvmCross container, so they must be registered before
            // this view model is constructed.
            _applicationUpgradeService = Mvx.IoCProvider.Resolve<IApplicationUpgradeService>();
            _platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        }
        #endregion

        #region Methods

        /// <inheritdoc />
        public override void ViewAppearing()
        {
            // Counts only people whose status is Identified; the views are created anew on every
            // appearance, so counts start from the provider's current contents.
            _peopleView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People, p => p.IdentificationStatus == PersonIdentificationStatus.Identified);
            _peopleView.CollectionChanged += PeopleCollectionView_OnCollectionChanged;

            // The always-true filter counts every suggestion in the provider.
            _suggestionView = new EntityCollectionView<TrackedSuggestion>(NordetiaDataProvider.Suggestions, s => true);
            _suggestionView.CollectionChanged += SuggestionCollectionView_OnCollectionChanged;

            // A face counts as unidentified only if it is New, has no SuggestionId and isn't
            // Deleted; for example a New face that already has a SuggestionId is left out of this
            // count.
            _unidentifiedFaceView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, f => f.IdentificationStatus == FaceIdentificationStatus.New && !f.SuggestionId.HasValue && !f.Deleted);
            _unidentifiedFaceView.CollectionChanged += UnidentifiedFaceCollectionView_OnCollectionChanged;
      
            // Built after the three views because each text item takes its starting Count from
            // them; raising PropertyChanged lets bindings pick up the new collection instance.
            TopNavTextCommands = GetTopNavTextCommands();
            RaisePropertyChanged(nameof(TopNavTextCommands));

            // Icons are rebuilt on each appearance, so the theme is read again and the matching
            // icon set is chosen.
            TopNavIconCommands = GetTopNavIconCommands();
            RaisePropertyChanged(nameof(TopNavIconCommands));

            // Base runs last, once both command collections are in place.
            base.ViewAppearing();
        }

        /// <inheritdoc />
        public override void ViewDisappearing()
        {
            // Dispose entity views
            if (_peopleView != null)
            {
                // Unsubscribing before Dispose stops the handler writing into TopNavTextCommands
                // after the view is released; setting the field to null makes a repeated
                // ViewDisappearing only log a warning.
                _peopleView.CollectionChanged -= PeopleCollectionView_OnCollectionChanged;
                _peopleView.Dispose();
                _peopleView = null;
            }
            else
            {
                _logger.Warn($"{nameof(CommonTopNavViewModel)}.{nameof(ViewDisappearing)}: _peopleView is already null.");
            }

            // Dispose entity views
            if (_suggestionView != null)
            {
                _suggestionView.CollectionChanged -= SuggestionCollectionView_OnCollectionChanged;
                _suggestionView.Dispose();
                _suggestionView = null;
            }
            else
            {
                _logger.Warn($"{nameof(CommonTopNavViewModel)}.{nameof(ViewDisappearing)}: _suggestionView is already null.");
            }

            // Dispose entity views
            if (_unidentifiedFaceView != null)
            {
                _unidentifiedFaceView.CollectionChanged -= UnidentifiedFaceCollectionView_OnCollectionChanged;
                _unidentifiedFaceView.Dispose();
                _unidentifiedFaceView = null;
            }
            else
            {
                _logger.Warn($"{nameof(CommonTopNavViewModel)}.{nameof(ViewDisappearing)}: _unidentifiedFaceView is already null.");
            }

            // The null check covers ViewDisappearing running before any ViewAppearing; the same
            // holds for the text list below.
            if (TopNavIconCommands != null)
            {
                // Dispose view models
                foreach (var topNavViewModel in TopNavIconCommands)
                {
                    topNavViewModel.Dispose();
                }
            }

            if (TopNavTextCommands != null)
            {
                // Dispose view models
                foreach (var topNavViewModel in TopNavTextCommands)
                {
                    topNavViewModel.Dispose();
                }
            }

            // Base
            base.ViewDisappearing();
        }

        /// <summary>
        /// Handle people collection view changed event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void PeopleCollectionView_OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // People
            TopNavTextCommands[0].Count = _peopleView.Count;
        }

        /// <summary>
        /// Handle suggestion collection view changed event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void SuggestionCollectionView_OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Suggested
            TopNavTextCommands[1].Count = _suggestionView.Count;
        }

        /// <summary>
        /// Handle unidentified face collection view changed event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void UnidentifiedFaceCollectionView_OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Unidentified
            TopNavTextCommands[2].Count = _unidentifiedFaceView.Count;
        }

        /// <summary>
        /// Gets the top nav commands for the text icons.
        /// </summary>
        /// <returns>The top nav text commands.</returns>
        private Collection<CommonTopNavItemViewModel> GetTopNavTextCommands()
        {
            // The order here fixes the positions the handlers use: People 0, Suggested 1,
            // Unidentified 2. An item is selected when SelectedViewModelType equals its workspace
            // type exactly, so a subclass of that type selects none.
            var commands = new List<CommonTopNavItemViewModel>
            {
                // People
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    Label = Strings.NavMenu_People,
                    ToolTip = Strings.NavMenu_People_Tooltip,
                    ClickEventHandler = async (sender, args) =>
                    {
                        // Navigates to the workspace type with no parameters; the other two text
                        // items do the same for their own types.
                        await NordetiaNavigationService.NavigateToWorkspace(typeof(PeopleViewModel));
                    },
                    Selected = SelectedViewModelType.Equals(typeof(PeopleViewModel)),
                    Count = _peopleView.Count,
                    CanToggleSelection = false,
                    Visible = true,
                    Badge = false
                }),
                
                // Suggestions
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    Label = Strings.NavMenu_Suggested,
                    ToolTip = Strings.NavMenu_Suggestions_Tooltip,
                    ClickEventHandler = async (sender, args) =>
                    {
                        await NordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsWorkspaceViewModel));
                    },
                    Selected = SelectedViewModelType.Equals(typeof(SuggestionsWorkspaceViewModel)),
                    Count = _suggestionView.Count,
                    CanToggleSelection = false,
                    Visible = true,
                    Badge = false
                }),
                // Unidentified
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    Label = Strings.NavMenu_Unknown,
                    ToolTip = Strings.NavMenu_Unidentified_Tooltip,
                    ClickEventHandler = async (sender, args) =>
                    {
                        await NordetiaNavigationService.NavigateToWorkspace(typeof(UnidentifiedWorkspaceViewModel));
                    },
                    Selected = SelectedViewModelType.Equals(typeof(UnidentifiedWorkspaceViewModel)),
                    Count = _unidentifiedFaceView.Count,
                    CanToggleSelection = false,
                    Visible = true,
                    Badge = false
                })
            };

            // Returned as a modifiable Collection, while the icon list is read-only.
            return new Collection<CommonTopNavItemViewModel>(commands);
        }

        /// <summary>
        /// Gets the top nav commands for the icons.
        /// </summary>
        /// <returns>The top nav icon commands.</returns>
        private ReadOnlyCollection<CommonTopNavItemViewModel> GetTopNavIconCommands()
        {
            // One parameters object per build, captured by the search click handler, so every
            // search click passes the same instance until the list is rebuilt.
            var searchViewModelParameters = new SearchViewModelParameters();
            var searchIconSource = Strings.NavMenu_SearchIcon;
            var settingsIconSource = Strings.NavMenu_SettingIcon;

            // Only the Dark theme switches to the dark icons; any other value keeps the defaults.
            // The selected-state icons are the same in both themes.
            if (_platformServices.GetPreferredAppThemeMode() == AppTheme.Dark)
            {
                searchIconSource = Strings.NavMenu_SearchIcon_Dark;
                settingsIconSource = Strings.NavMenu_SettingIcon_Dark;
            }

            // Search comes first, then settings. Neither sets Label, Count or Visible. The
            // settings Badge comes from the upgrade service's check for the named template, made
            // once while this list is built.
            var commands = new List<CommonTopNavItemViewModel>
            {
                // Search
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    ToolTip = Strings.NavMenu_Search_Tooltip,
                    IconSource = searchIconSource,
                    IconSelectedSource = Strings.NavMenu_SearchIcon_Selected,
                    ClickEventHandler = async (sender, args) =>
                    {
                        await NordetiaNavigationService.NavigateToWorkspace(typeof(SearchViewModel), searchViewModelParameters);
                    },
                    Selected = SelectedViewModelType.Equals(typeof(SearchViewModel)),
                    CanToggleSelection = false,
                    Badge = false
                }),
                
                new CommonTopNavItemViewModel(new CommonTopNavItemParams
                {
                    ToolTip = Strings.NavMenu_Settings_Tooltip,
                    IconSource = settingsIconSource,
                    IconSelectedSource = Strings.NavMenu_SettingIcon_Selected,
                    ClickEventHandler = async (sender, args) =>
                    {
                        // Settings is opened with no parameters, unlike search.
                        await NordetiaNavigationService.NavigateToWorkspace(typeof(SettingsViewModel));
                    },
                    Selected = SelectedViewModelType.Equals(typeof(SettingsViewModel)),
                    CanToggleSelection = false,
                    Badge = _applicationUpgradeService.IsFaceTemplateUpgradeNeeded(nameof(UpgradeTemplate_8_8_2_to_9_0_0)).Result
                })
            };

            // Read-only, so the icon set changes only when ViewAppearing rebuilds it.
            return new ReadOnlyCollection<CommonTopNavItemViewModel>(commands);
        }
        #endregion
    }
}
