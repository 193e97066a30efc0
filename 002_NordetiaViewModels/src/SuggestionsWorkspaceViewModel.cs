/*
 * Runs the suggestions review workspace. It shows face suggestions for one person's cluster, or
 * for the "lone" group of people who have exactly one suggestion, one page at a time. The user
 * marks each item with an intended action: accept, reject, delete, save for later, or assign to
 * another person or group. All marks are then committed in one RespondToSuggestionsCommand.
 * Suggestions flow from NordetiaDataProvider.Suggestions through a filtered EntityCollectionView
 * and a paged EntityCollectionViewWindow. The window's change events are mirrored into
 * SuggestionViewModels, using a cache of item view models keyed by suggestion id. The selection
 * set and the intended-action set are shared by every action method. Each navigation passes
 * through PromptToApplyIntendedActions and then UpdateDisplayedPerson, and ViewAppearing must run
 * its first-time setup before most of this works.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Commands.People;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Commands.Suggestions;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using MvvmCross.Plugin.Messenger;
using System.Threading;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// View model for the suggestions workspace. It implements the photo-details parent and
    /// face-item parent interfaces, so the photo details pane and each SuggestionItemViewModel can
    /// call back into the selection and marking methods below.
    /// </summary>
    public class
        SuggestionsWorkspaceViewModel : WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>,
            IPhotoDetailsPaneParent, ICommonFaceItemParentViewModel
    {
        #region Fields and Services

        // --- Services ---
        private IFaceService faceService;
        /// <summary>
        /// Creates the person chooser pane and the photo details pane directly instead of
        /// navigating to them, so this view model holds both panes and wires their events itself.
        /// </summary>
        private IMvxViewModelLoader mvxViewModelLoader;
        private INordetiaImageService nordetiaImageService;
        private IThumbnailService thumbnailService;
        private ILibraryService libraryService;
        private ISuggestionService suggestionService;
        private IRecentlyUsedPeopleService recentlyUsedPeopleService;
        private IPopularPeopleService popularPeopleService;
        private IDialogService dialogService;
        private readonly ILicenseManagerService licenseManagerService;
        private readonly IPlatformServices platformServices;
        /// <summary>
        /// Held for as long as the subscription should last; ViewDisappearing disposes it, which
        /// ends the subscription, and sets the field back to null.
        /// </summary>
        private MvxSubscriptionToken subscriptionPeopleCountConstraintToken;
        /// <summary>
        /// Same lifetime as the people-count token above, but it carries requests to run
        /// AutoAssignFromMetadata.
        /// </summary>
        private MvxSubscriptionToken subscriptionAutoAssignToken;
        private readonly IMvxMessenger mvxMessenger;


        /// <summary>
        /// Set at the very end of the first-time setup in ViewAppearing and cleared in
        /// ViewDisappearing. While it is false, most display properties report false and the
        /// MaxSuggestionDisplay setter ignores changes.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// Anchor item for RangeSelect. ToggleSelection and ReplaceSelectedSuggestions set it, and
        /// ClearSelectedSuggestions clears it.
        /// </summary>
        private SuggestionItemViewModel lastSelectedSuggestionItem;
        /// <summary>
        /// Person handed in through the "FilterPerson" passover parameter. ViewAppearing reads it
        /// once to set DisplayedPerson and then clears it.
        /// </summary>
        private TrackedPerson filterPerson;
        /// <summary>
        /// When true, the lone group is shown: every suggestion whose person currently has exactly
        /// one suggestion, instead of one person's cluster. Navigation methods switch it, and
        /// ViewDisappearing resets it.
        /// </summary>
        private bool isLoneMode;
        /// <summary>
        /// Text typed into the jump box that did not resolve to a valid cluster number. When it is
        /// null or empty, the getter shows the current cluster number instead.
        /// </summary>
        private string jumpToClusterInputText;

        // --- UI State Fields ---
        private PersonChooserViewModel personChooserPaneViewModel;
        /// <summary>
        /// Loaded in ViewAppearing with this instance as its parent, so several methods here call
        /// it without a null check.
        /// </summary>
        private PhotoDetailsPaneBaseViewModel photoDetailsPaneViewModel;
        public bool ImageDetailsPaneVisible { get; private set; } = true;

        /// <summary>
        /// Created fresh in every ViewAppeared, so most callers use null-conditional calls for the
        /// time before it exists.
        /// </summary>
        private SuggestionsPeopleCountPaneViewModel suggestionsPeopleCountPaneViewModel;

        // --- Data Views ---
        private EntityCollectionView<TrackedSuggestion> currentPersonSuggestionsView;
        /// <summary>
        /// One page of currentPersonSuggestionsView. Its CollectionChanged handler keeps
        /// SuggestionViewModels in step with it position by position.
        /// </summary>
        private EntityCollectionViewWindow<TrackedSuggestion> currentPersonSuggestionsViewWindow;
        /// <summary>
        /// Count of all suggestions in the data provider, not just this cluster. It is refreshed on
        /// first appearance and when a people-count constraint message arrives over the limit, and
        /// is exposed as ActualSuggestionsCount.
        /// </summary>
        private int suggestionsCollectionViewCount;
        /// <summary>
        /// Zero-based page index. The window starts at displayedPageNumber * MaxSuggestionDisplay,
        /// so page 2 with 20 per page starts at view item 40.
        /// </summary>
        private int displayedPageNumber;

        // --- Main Collections ---
        public MvxObservableCollection<SuggestionItemViewModel> SuggestionViewModels { get; } =
            new MvxObservableCollection<SuggestionItemViewModel>();

        /// <summary>
        /// The items currently selected. AddSuggestionToSelections and
        /// RemoveSuggestionFromSelections keep this set and each item's Selected flag in step, and
        /// the marking loops depend on that to empty it.
        /// </summary>
        private ISet<SuggestionItemViewModel> selectedSuggestions = new HashSet<SuggestionItemViewModel>();

        /// <summary>
        /// Items the user has marked but not yet committed. ExecuteCommitIntendedActions turns this
        /// set into one command and clears it, and PromptToApplyIntendedActions asks about it
        /// before any navigation.
        /// </summary>
        private ISet<SuggestionItemViewModel> suggestionsWithIntendedActions =
            new HashSet<SuggestionItemViewModel>();

        /// <summary>
        /// Item view models keyed by suggestion id, reused across page and window rebuilds so an
        /// item keeps its marks and thumbnail. PopulateSuggestions rebuilds it from the displayed
        /// items plus off-page items that still carry an intended action.
        /// GetCachedSuggestionViewModel takes entries out as it hands them back.
        /// </summary>
        private IDictionary<long, SuggestionItemViewModel> cachedSuggestionViewModels =
            new Dictionary<long, SuggestionItemViewModel>();

        // --- Grid/Layout Fields ---
        public bool ScreenSizeChanged { get; set; } = false;
        /// <summary>
        /// Turned off while the commit prompt is open and back on when it closes. It has a plain
        /// setter, so changes are raised by hand.
        /// </summary>
        public bool IsPersonNavArrowsEnabled { get; set; } = true;
        /// <summary>
        /// Number of faces per grid row. It is never assigned in this class, and it drives
        /// UpdateFilledRows and up/down keyboard moves. While it is 0, filledRows is not
        /// recomputed.
        /// </summary>
        public int facesByRow;
        public int rowsByCluster;
        /// <summary>
        /// Number of grid rows the current page fills, kept by UpdateFilledRows. Up/down moves need
        /// more than one filled row.
        /// </summary>
        private int filledRows;

        // --- UI State ---
        private bool personChooserVisible;
        /// <summary>
        /// Set when no library exists, and cleared again by LibraryService_LibraryAdded once one
        /// has been added.
        /// </summary>
        private bool isNavigateToSettingsPromptDisplayed;
        /// <summary>
        /// True only while DisplayMoreNext/PreviousSuggestionsForContext is changing pages,
        /// including while its commit prompt is open.
        /// </summary>
        private bool isReplacingDisplayedSuggestionsPage;
        /// <summary>
        /// Person whose cluster is shown when not in lone mode. UpdateDisplayedPerson re-reads it
        /// from the data provider by id, and its filter lambda reads it each time it runs.
        /// </summary>
        private TrackedPerson displayedPerson;
        private Thumbnail displayedPersonThumbnail;
        private int maxSuggestionDisplay = 20; // Default page size
        /// <summary>
        /// Reset to 0 by UpdateDisplayedPerson, and not otherwise changed in this class.
        /// </summary>
        private int startDisplayIndex;

        #endregion

        #region Properties

        public bool IsLoneMode { get { return isLoneMode; } }

        /// <summary>
        /// Raised before the shown content is replaced (person switch or view disappearing), so
        /// listeners can close any collage popups tied to faces on the old page.
        /// </summary>
        public event EventHandler CollagePopupsCloseRequested;

        // --- View Models & Configuration ---
        public PersonChooserViewModel PersonChooserPaneViewModel
        {
            get { return personChooserPaneViewModel; }
            private set { SetProperty(ref personChooserPaneViewModel, value); }
        }

        public PhotoDetailsPaneBaseViewModel PhotoDetailsPaneViewModel
        {
            get { return photoDetailsPaneViewModel; }
            set { SetProperty(ref photoDetailsPaneViewModel, value); }
        }

        /// <summary>
        /// Read straight from the license manager on each get. Raised once after first-time setup.
        /// </summary>
        public uint MaxAllowedPeople => licenseManagerService.MaxIdPeopleAllowed;

        public int ActualSuggestionsCount => suggestionsCollectionViewCount;

        /// <summary>
        /// Opening the chooser hides the reset and commit buttons, so
        /// IsDisplayingResetAndCommitButton is raised whenever this changes.
        /// </summary>
        public bool PersonChooserVisible
        {
            get { return personChooserVisible; }
            set
            {
                SetProperty(ref personChooserVisible, value);
                RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButton));
            }
        }

        /// <summary>
        /// Switching the settings prompt on or off changes the empty-faces and any-faces flags. It
        /// also hides or shows the people-count pane, which may not exist yet, hence the
        /// null-conditional calls.
        /// </summary>
        public bool IsNavigateToSettingsPromptDisplayed
        {
            get { return isNavigateToSettingsPromptDisplayed; }
            set
            {
                SetProperty(ref isNavigateToSettingsPromptDisplayed, value);
                RaisePropertyChanged(nameof(IsEmptyFacesMessageDisplayed));
                RaisePropertyChanged(nameof(IsDisplayingAnyFaces));

                // Prompt shown means the count pane is hidden; prompt hidden means it is shown.
                if (value) suggestionsPeopleCountPaneViewModel?.MakeInvisible();
                else suggestionsPeopleCountPaneViewModel?.MakeVisible();
            }
        }

        // --- UI Display Logic Properties ---
        private bool AtLeastOneFace => isInitialized
            ? NordetiaDataProvider.Faces.Count > 0 && !IsNavigateToSettingsPromptDisplayed
            : false;

        /// <summary>
        /// Shown only after setup when the data provider holds no faces at all and the settings
        /// prompt is not displayed instead.
        /// </summary>
        public bool IsEmptyFacesMessageDisplayed
        {
            get { return isInitialized && !AtLeastOneFace && !IsNavigateToSettingsPromptDisplayed; }
        }

        /// <summary>
        /// Shown when the license has a people constraint and the number of identified people
        /// exceeds the allowed maximum, e.g. 12 identified against a limit of 10.
        /// </summary>
        public bool IsDisplayingGreaterThanPeopleLimitMessage
        {
            get
            {
                if (isInitialized)
                {
                    return licenseManagerService.HasPeopleCountConstraint() &&
                           licenseManagerService.AmountOfIdPeople() >
                           licenseManagerService.MaxIdPeopleAllowed;
                }
                return false;
            }
        }

        /// <summary>
        /// Shown when the whole cluster holds more suggestions than one page. For example, 45
        /// suggestions with a page size of 20 shows it; exactly 20 does not.
        /// </summary>
        public bool IsDisplayingMoreButton
        {
            get { return isInitialized && currentPersonSuggestionsView is not null && currentPersonSuggestionsView.Count > MaxSuggestionDisplay; }
        }

        public bool IsReplacingDisplayedSuggestionsPage
        {
            // Reports true only while a page change is in progress and the cluster actually needs
            // paging. A missing view counts as 0 suggestions.
            get { return isInitialized && isReplacingDisplayedSuggestionsPage && MaxSuggestionDisplay < (currentPersonSuggestionsView?.Count ?? 0); }
            private set { SetProperty(ref isReplacingDisplayedSuggestionsPage, value); }
        }

        /// <summary>
        /// The current person's view exists but is empty, which means every suggestion has been
        /// answered. It is suppressed when the empty-faces message applies instead.
        /// </summary>
        public bool IsDisplayingCompletedPersonPrompt
        {
            get
            {
                return isInitialized &&
                       currentPersonSuggestionsView is not null && currentPersonSuggestionsView.Count <= 0 &&
                       !IsEmptyFacesMessageDisplayed;
            }
        }

        /// <summary>
        /// True when the current page shows at least one item and the settings prompt is not
        /// covering the workspace.
        /// </summary>
        public bool IsDisplayingAnyFaces
        {
            get { return isInitialized && SuggestionViewModels.Count >= 1 && !IsNavigateToSettingsPromptDisplayed; }
        }

        /// <summary>
        /// The reset and commit buttons are hidden while the person chooser is open, and whenever
        /// nothing is displayed.
        /// </summary>
        public bool IsDisplayingResetAndCommitButton
        {
            get
            {
                return isInitialized && !PersonChooserVisible && SuggestionViewModels.Count >= 1 &&
                       !IsNavigateToSettingsPromptDisplayed;
            }
        }

        // --- Display Logic ---
        public TrackedPerson DisplayedPerson
        {
            get { return displayedPerson; }
            set { SetProperty(ref displayedPerson, value); }
        }

        public Thumbnail DisplayedPersonThumbnail
        {
            get { return displayedPersonThumbnail; }
            set { SetProperty(ref displayedPersonThumbnail, value); }
        }

        /// <summary>
        /// Exposed for binding; only UpdateDisplayedPerson writes it, always to 0.
        /// </summary>
        public int StartDisplayIndex
        {
            get { return startDisplayIndex; }
            private set { SetProperty(ref startDisplayIndex, value); }
        }

        private readonly object processingCommitLock = new object();
        /// <summary>
        /// Re-entry guard for CommitIntendedActions: a nonzero value means a commit is already
        /// being awaited.
        /// </summary>
        private int commitActionsEntrancyCount = 0;
        /// <summary>
        /// Single-slot gate, so only one commit prompt dialog is handled at a time when several
        /// navigations call PromptToApplyIntendedActions together.
        /// </summary>
        private readonly SemaphoreSlim commitPromptSemaphore = new SemaphoreSlim(1, 1);

        // --- Selection and Pagination Properties ---
        private SelectedClusterInfo selectedClusterInfo = new SelectedClusterInfo();
        /// <summary>
        /// Snapshot of each named person's suggestion count, taken the first time they are seen
        /// with more than one suggestion. Cluster ordering and TryAdvanceToNextSuggestionCluster
        /// use it, so the order stays fixed while counts shrink during review. ViewDisappearing
        /// clears it.
        /// </summary>
        private readonly Dictionary<long, int> originalClusterSizes = new Dictionary<long, int>();

        /// <summary>
        /// Both selection properties treat a null set as empty; they are raised together by
        /// UpdateDisplayedSelectionCount.
        /// </summary>
        public int SelectedSuggestionsCount => selectedSuggestions?.Count ?? 0;
        public bool IsSelectionActive => (selectedSuggestions?.Count ?? 0) > 0;

        /// <summary>
        /// Arrows appear only with at least two clusters. The lone group counts as one cluster.
        /// </summary>
        public bool IsDisplayingCarouselNavigationArrows => isInitialized && TotalClustersCount > 1;

        /// <summary>
        /// One-based position shown to the user. The lone group is always placed last, so in lone
        /// mode the position equals the total: three person clusters plus the lone group show 4 of
        /// 4.
        /// </summary>
        public int CurrentClusterDisplayIndex =>
            isLoneMode ? TotalClustersCount : (selectedClusterInfo.Index ?? 0) + 1;

        /// <summary>
        /// Recomputed on every read by scanning all people: the multi-suggestion people that pass
        /// the name filter, plus one when any lone suggestion exists.
        /// </summary>
        public int TotalClustersCount
        {
            get
            {
                int multi = GetOrderedMultiSuggestionPeople().Count;
                return HasLoneSuggestions() ? multi + 1 : multi;
            }
        }

        public string JumpToClusterInputText
        {
            // Falls back to the current cluster number whenever no invalid text is pending.
            get => string.IsNullOrEmpty(jumpToClusterInputText) ? CurrentClusterDisplayIndex.ToString() : jumpToClusterInputText;
            set
            {
                // Only whole numbers from 1 to TotalClustersCount trigger a jump. The zero-based
                // index is posted to the current synchronization context, so the async
                // JumpToCluster runs after this setter has returned; typing "3" jumps to index 2.
                if (int.TryParse(value, out var parsedIndex))
                {
                    if (parsedIndex >= 1 && parsedIndex <= TotalClustersCount)
                    {
                        var syncContext = SynchronizationContext.Current;
                        syncContext.Post(
                            async state => { await JumpToCluster((int)state - 1); },
                            parsedIndex);

                        // Pending text is dropped so the getter shows the cluster number once the
                        // jump completes.
                        jumpToClusterInputText = null;
                    }
                    else
                    {
                        // An out-of-range number is kept as typed so the box keeps showing it.
                        SetProperty(ref jumpToClusterInputText, value);
                    }
                }
                else
                {
                    // Non-numeric text is also kept as typed.
                    SetProperty(ref jumpToClusterInputText, value);
                }

                // Both are raised on every path so the bound box re-reads either the kept text or
                // the current number.
                RaisePropertyChanged(nameof(CurrentClusterDisplayIndex));
                RaisePropertyChanged(nameof(JumpToClusterInputText));
            }
        }

        /// <summary>
        /// Each button text and tooltip below follows the same rule: with a selection, it names the
        /// selected count (e.g. "3"); without one, it uses the generic text, because the action
        /// then applies to every displayed item that has no intended action yet.
        /// </summary>
        public string ConfirmButtonText => (selectedSuggestions?.Count ?? 0) > 0
            ? string.Format(Strings.Suggestions_ConfirmSelected_Format, selectedSuggestions.Count)
            : Strings.Suggestions_Confirm;

        public string RejectButtonText => (selectedSuggestions?.Count ?? 0) > 0
            ? string.Format(Strings.Suggestions_RejectSelected_Format, selectedSuggestions.Count)
            : Strings.Suggestions_Reject;

        public string SaveForLaterButtonText => (selectedSuggestions?.Count ?? 0) > 0
            ? string.Format(Strings.Suggestions_SaveSelectedForLater_Format, selectedSuggestions.Count)
            : Strings.Suggestions_SaveForLater;

        public string AssignAnotherButtonText => (selectedSuggestions?.Count ?? 0) > 0
            ? string.Format(Strings.Suggestions_AssignSelected_Format, selectedSuggestions.Count)
            : Strings.Suggestions_AssignAnother;

        public string DeleteButtonText => (selectedSuggestions?.Count ?? 0) > 0
            ? string.Format(Strings.Suggestions_RemoveSelected_Format, selectedSuggestions.Count)
            : Strings.Suggestions_Remove;

        public string ConfirmButtonToolTip => (selectedSuggestions?.Count ?? 0) > 0
            ? string.Format(Strings.Suggestions_ConfirmSelected_ToolTip_Format, selectedSuggestions.Count)
            : Strings.Suggestions_Confirm_ToolTip;

        public string RejectButtonToolTip => (selectedSuggestions?.Count ?? 0) > 0
            ? string.Format(Strings.Suggestions_RejectSelected_ToolTip_Format, selectedSuggestions.Count)
            : Strings.Suggestions_Reject_ToolTip;

        public string AssignAnotherButtonToolTip => (selectedSuggestions?.Count ?? 0) > 0
            ? string.Format(Strings.Suggestions_AssignSelected_ToolTip_Format, selectedSuggestions.Count)
            : Strings.Suggestions_AssignAnother_ToolTip;

        public string DeleteButtonToolTip => (selectedSuggestions?.Count ?? 0) > 0
            ? string.Format(Strings.Suggestions_RemoveSelected_ToolTip_Format, selectedSuggestions.Count)
            : Strings.Suggestions_Remove_ToolTip;

        /// <summary>
        /// Three cases apply. If marks exist and some displayed item still has no response, the
        /// tooltip speaks of saving the remaining items. Otherwise it names the selected count, or
        /// falls back to the plain text when nothing is selected.
        /// </summary>
        public string SaveForLaterButtonToolTip => AtLeastOneIntendedSuggestionAction && SuggestionViewModels.Any(vm => !vm.IsResponseProvided)
            ? Strings.Suggestions_SaveRemainingForLater_ToolTip
            : (selectedSuggestions?.Count ?? 0) > 0
                ? string.Format(Strings.Suggestions_SaveSelectedForLater_Format, selectedSuggestions.Count)
                : Strings.Suggestions_SaveForLater;

        /// <summary>
        /// The reset button serves two purposes: it discards marks when any exist, and otherwise it
        /// clears the selection; the text below follows the same test.
        /// </summary>
        public bool IsResetButtonVisible => AtLeastOneIntendedSuggestionAction || IsSelectionActive;

        public string ResetButtonText => AtLeastOneIntendedSuggestionAction
            ? Strings.Suggestions_DiscardChanges
            : Strings.Suggestions_ClearSelections;

        // --- Paging Properties ---
        public int MaxSuggestionDisplay
        {
            get { return maxSuggestionDisplay; }
            set
            {
                // A new size is applied only after first-time setup and only when it differs from
                // the current one.
                if (maxSuggestionDisplay != value && isInitialized)
                {
                    SetProperty(ref maxSuggestionDisplay, value);
                    // Blocks until the window has been rebuilt and the page repopulated. The page
                    // index restarts from 0, subject to the page suggestion made in
                    // InitializeCurrentPersonSuggestionViewWindow.
                    UpdateSuggestionViewWindowSize().Wait();
                }
            }
        }

        /// <summary>
        /// True while any item is marked and not yet committed; AddToSuggestionsWithFutureIntent
        /// and RemoveFromSuggestionsWithFutureIntent raise it.
        /// </summary>
        public bool AtLeastOneIntendedSuggestionAction => suggestionsWithIntendedActions.Count > 0;

        public string CurrentNameFilter
        {
            // Stored in WorkspaceState. ViewDisappearing clears it, so a filter does not carry
            // over to the next appearance.
            get => WorkspaceState.FilterText;
            set
            {
                // The new value is not stored here: OnNameFilterChanged stores it only after the
                // commit prompt lets it through, so Cancel keeps the old filter.
                if (WorkspaceState.FilterText != value)
                    OnNameFilterChanged(value);
            }
        }

        #endregion Properties

        #region Commands

        /// <summary>
        /// Each command is created on first read and cached in its private field below, so bindings
        /// always receive the same instance.
        /// </summary>
        public MvxCommand NavigateToSettingsCommand =>
            navigateToSettingsCommand ??= new MvxCommand(() =>
                NordetiaNavigationService.NavigateToWorkspace(typeof(SettingsViewModel)));

        /// <summary>
        /// Opens the import parameter view through regular navigation rather than as a workspace
        /// switch.
        /// </summary>
        public MvxCommand ImportFromJalroliaCommand =>
            importFromJalroliaCommand ??= new MvxCommand(() =>
                NavigationService.Navigate<ImportSelectParametersViewModel>());

        /// <summary>
        /// Leaves this workspace for the person picker; IsValidStateForNavigation decides whether
        /// pending marks are offered for commit first.
        /// </summary>
        public MvxCommand BackToAllPeopleCommand =>
            backToAllPeopleCommand ??= new MvxCommand(
                async () => await NordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsPersonPickerViewModel)));

        /// <summary>
        /// The four person-navigation commands each start with the commit prompt and then rebuild
        /// the view through UpdateDisplayedPerson.
        /// </summary>
        public MvxCommand DisplayNextPersonCommand =>
            displayNextPersonCommand ??= new MvxCommand(async () => await DisplayNextPerson());

        public MvxCommand DisplayPreviousPersonCommand =>
            displayPreviousPersonCommand ??= new MvxCommand(async () => await DisplayPreviousPerson());

        public MvxCommand DisplayFirstPersonCommand =>
            displayFirstPersonCommand ??= new MvxCommand(async () => await DisplayFirstPerson());

        public MvxCommand DisplayLastPersonCommand =>
            displayLastPersonCommand ??= new MvxCommand(async () => await DisplayLastPerson());

        /// <summary>
        /// Discards all marks and the selection without touching the data.
        /// </summary>
        public MvxCommand ResetIntendedActionsCommand =>
            resetIntendedActionsCommand ??= new MvxCommand(() => ResetIntendedActions());

        /// <summary>
        /// Runs the commit with its re-entry guard. BeginCommitIntendedActionsCommand below only
        /// flags items as processing.
        /// </summary>
        public MvxCommand CommitIntendedActionsCommand =>
            commitIntendedActionsCommand ??= new MvxCommand(async () => await CommitIntendedActions());

        public MvxCommand BeginCommitIntendedActionsCommand =>
            beginCommitIntendedActionsCommand ??= new MvxCommand(async () => { await BeginCommitIntendedActions(); });

        /// <summary>
        /// The "remaining" commands act on the current selection; with nothing selected, they first
        /// select every displayed item without an intended action.
        /// </summary>
        public MvxCommand MarkRemainingSuggestionsAsAcceptedCommand =>
            markRemainingSuggestionsAsAcceptedCommand ??= new MvxCommand(() => MarkRemainingSuggestionsAsAccepted());

        public MvxCommand MarkRemainingSuggestionsAsRejectedCommand =>
            markRemainingSuggestionsAsRejectedCommand ??= new MvxCommand(() => MarkRemainingSuggestionsAsRejected());

        public MvxCommand MarkRemainingFacesAsDeletedCommand =>
            markRemainingFacesAsDeletedCommand ??= new MvxCommand(() => MarkRemainingFacesAsDeleted());
        /// <summary>
        /// Selects every displayed item that has no response yet, keeping the existing selection.
        /// </summary>
        public MvxCommand SelectAllFacesWithNoIntendedAction =>
            selectAllFacesWithNoIntendedAction ??= new MvxCommand(() => SelectSuggestionsWithNoIntendedAction());

        public MvxCommand AssignAnotherToRemainingSuggestionsCommand => assignAnotherToRemainingSuggestionsCommand ??=
            new MvxCommand(() =>
                AssignAnotherToRemainingSuggestions());

        /// <summary>
        /// Passing null means only the current selection is marked for deletion.
        /// </summary>
        public MvxCommand MarkSelectedFacesAsDeletedCommand => markSelectedFacesAsDeletedCommand ??= new MvxCommand(() =>
            DeleteSelectedFaces(/*sourceFaceItemViewModel: */null));

        /// <summary>
        /// Page commands wrap around at both ends and offer pending marks for commit before
        /// changing pages.
        /// </summary>
        public MvxCommand DisplayMoreNextSuggestionsForContextCommand => displayMoreNextSuggestionsForContextCommand ??=
            new MvxCommand(async () => await DisplayMoreNextSuggestionsForContext());

        public MvxCommand DisplayMorePreviousSuggestionsForContextCommand =>
            displayMorePreviousSuggestionsForContextCommand ??= new MvxCommand(
                async () => await DisplayMorePreviousSuggestionsForContext());

        /// <summary>
        /// Passing null to ReplaceSelectedSuggestions only clears, without selecting a new item.
        /// </summary>
        public MvxCommand ClearSelectionsCommand => clearSelectionsCommand ??= new MvxCommand(() =>
            ReplaceSelectedSuggestions(/*suggestionItemViewModel: */null));

        /// <summary>
        /// The four direction commands move a single selection through the grid, or start one when
        /// nothing is selected.
        /// </summary>
        public MvxCommand MoveToTheRightFaceCommand => moveToTheRightFaceCommand ??= new MvxCommand(() =>
            MoveSelectionToAnotherFace(FaceSelectionDirection.Right));

        public MvxCommand MoveToTheLeftFaceCommand => moveToTheLeftFaceCommand ??=
            new MvxCommand(() => MoveSelectionToAnotherFace(FaceSelectionDirection.Left));

        public MvxCommand MoveToTheUpFaceCommand =>
            moveToTheUpFaceCommand ??= new MvxCommand(() => MoveSelectionToAnotherFace(FaceSelectionDirection.Up));

        public MvxCommand MoveToTheDownFaceCommand =>
            moveToTheDownFaceCommand ??= new MvxCommand(() => MoveSelectionToAnotherFace(FaceSelectionDirection.Down));
        /// <summary>
        /// Opens the plans page in an external browser through the platform services.
        /// </summary>
        public MvxCommand DisplayPlansCommand => displayPlansCommand ??= new MvxCommand(() => platformServices.LaunchExternalUrl("https://www.product.example/plans"));

        /// <summary>
        /// Same auto-assign flow that the messenger subscription triggers, starting with a
        /// confirmation dialog.
        /// </summary>
        public MvxCommand AutoAssignFromMetadataCommand => autoAssignFromMetadataCommand ??= new MvxCommand(async () => await AutoAssignFromMetadata());
        /// <summary>
        /// Filter commands: set prompts for text, and clear assigns null, which goes through the
        /// same commit prompt as any filter change.
        /// </summary>
        public MvxCommand SetFilterCommand => setFilterCommand ??= new MvxCommand(() => PromptForNameFilter());
        public MvxCommand ClearFilterCommand => clearFilterCommand ??= new MvxCommand(() => CurrentNameFilter = null);
        #endregion Commands

        #region Private Commands
        private MvxCommand navigateToSettingsCommand;
        private MvxCommand importFromJalroliaCommand;
        private MvxCommand backToAllPeopleCommand;
        private MvxCommand displayNextPersonCommand;
        private MvxCommand displayPreviousPersonCommand;
        private MvxCommand displayFirstPersonCommand;
        private MvxCommand displayLastPersonCommand;
        private MvxCommand resetIntendedActionsCommand;
        private MvxCommand commitIntendedActionsCommand;
        private MvxCommand beginCommitIntendedActionsCommand;
        private MvxCommand markRemainingSuggestionsAsAcceptedCommand;
        private MvxCommand markRemainingSuggestionsAsRejectedCommand;
        private MvxCommand markRemainingFacesAsDeletedCommand;
        private MvxCommand selectAllFacesWithNoIntendedAction;
        private MvxCommand assignAnotherToRemainingSuggestionsCommand;
        private MvxCommand markSelectedFacesAsDeletedCommand;
        private MvxCommand displayMoreNextSuggestionsForContextCommand;
        private MvxCommand displayMorePreviousSuggestionsForContextCommand;
        private MvxCommand clearSelectionsCommand;
        private MvxCommand moveToTheRightFaceCommand;
        private MvxCommand moveToTheLeftFaceCommand;
        private MvxCommand moveToTheUpFaceCommand;
        private MvxCommand moveToTheDownFaceCommand;
        private MvxCommand displayPlansCommand;
        private MvxCommand autoAssignFromMetadataCommand;
        private MvxCommand markRemainingSuggestionsAsSavedForLaterCommand;
        private MvxCommand setFilterCommand;
        private MvxCommand clearFilterCommand;

        #endregion Private Commands


        /// <summary>
        /// Only stores services and sets the top navigation type and title; nothing is loaded until
        /// ViewAppearing.
        /// </summary>
        public SuggestionsWorkspaceViewModel(IFaceService faceService,
            IMvxViewModelLoader mvxViewModelLoader,
            ILibraryService libraryService,
            IThumbnailService thumbnailService,
            IDialogService dialogService,
            ISuggestionService suggestionService,
            IRecentlyUsedPeopleService recentlyUsedPeopleService,
            IPopularPeopleService popularPeopleService,
            INordetiaImageService nordetiaImageService,
            ILicenseManagerService licenseManagerService,
            IMvxMessenger mvxMessenger,
            IPlatformServices platformServices)
        {
            this.faceService = faceService;
            this.mvxViewModelLoader = mvxViewModelLoader;
            this.libraryService = libraryService;
            this.thumbnailService = thumbnailService;
            this.dialogService = dialogService;
            this.suggestionService = suggestionService;
            this.recentlyUsedPeopleService = recentlyUsedPeopleService;
            this.popularPeopleService = popularPeopleService;
            this.nordetiaImageService = nordetiaImageService;
            this.licenseManagerService = licenseManagerService;
            this.mvxMessenger = mvxMessenger;
            this.platformServices = platformServices;

            topNavViewModelType = typeof(CommonTopNavViewModel);
            Title = Strings.Suggested_Title;
        }

        #region Appear/Disappear Event Handlers

        /// <summary>
        /// Reads the navigation parameters. A TrackedPerson under "FilterPerson" wins; otherwise a
        /// true "ShowLoneSuggestions" turns on lone mode. With neither, ViewAppearing redirects to
        /// the person picker.
        /// </summary>
        public override void PreparePassoverParameters()
        {
            base.PreparePassoverParameters();

            TrackedPerson filterPerson;
            if (passoverParameters.ContainsKey("FilterPerson") &&
                (filterPerson = passoverParameters["FilterPerson"] as TrackedPerson) != null)
            {
                this.filterPerson = filterPerson;
            }
            else if (passoverParameters.ContainsKey("ShowLoneSuggestions") &&
                     passoverParameters["ShowLoneSuggestions"] is bool showLoneSuggestions && showLoneSuggestions)
            {
                this.isLoneMode = true;
            }
        }

        /// <summary>
        /// Utility method for showing the person chooser pane and hiding the person selection pane/faces
        /// </summary>
        public void DisplayPersonChooser(SuggestionItemViewModel sourceSuggestionVM)
        {
            // The item the action came from joins the current selection, so acting on one item
            // also applies to everything already selected.
            if (sourceSuggestionVM is not null) AddSuggestionToSelections(sourceSuggestionVM);

            // The chooser is created once per appearance, and its four events are wired here.
            // ViewDisappearing unwires them and drops the instance, so the handlers are never
            // attached twice.
            if (PersonChooserPaneViewModel is null)
            {
                PersonChooserPaneViewModel =
                    mvxViewModelLoader.LoadViewModel(new MvxViewModelRequest(typeof(PersonChooserViewModel)),
                        /*savedState: */null, /*mvxNavigateEventArgs: */null) as PersonChooserViewModel;

                // Enables the chooser's delete option, whose DeleteRequested marks the selection
                // for deletion.
                PersonChooserPaneViewModel.DisplayDeleteOption = true;

                PersonChooserPaneViewModel.Cancelled += SuggestionPersonChooserPaneViewModel_Cancelled;
                PersonChooserPaneViewModel.AssignRequested += SuggestionPersonChooserPaneViewModel_AssignRequested;
                PersonChooserPaneViewModel.CreateNewPersonRequested +=
                    PersonChooserPaneViewModel_CreateNewPersonRequested;
                PersonChooserPaneViewModel.DeleteRequested += PersonChooserPaneViewModel_DeleteRequested;
            }

            // The popular list is refreshed and the chooser state reset each time it opens, before
            // it becomes visible.
            popularPeopleService.UpdatePopularPeopleList();

            PersonChooserPaneViewModel.ResetState();

            PersonChooserVisible = true;

            // Not awaited: the photo pane fills in with the selected items' images after this
            // method returns.
            UpdateImagesInPhotoDetailsPaneAsync();

            UpdateDisplayedSelectionCount();
        }

        /// <summary>
        /// Marks every selected item for deletion and closes the chooser; nothing is removed until
        /// commit.
        /// </summary>
        private Task PersonChooserPaneViewModel_DeleteRequested(object sender, EventArgs e)
        {
            DeleteSelectedFaces( /*sourceItem: */null);
            PersonChooserVisible = false;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Marks every selected item for a person who does not exist yet, recording only the typed
        /// name. At commit, ExecuteCommitIntendedActions groups the items by this name.
        /// </summary>
        private Task PersonChooserPaneViewModel_CreateNewPersonRequested(object sender, EventArgs e)
        {
            var newPersonNameToAssign = PersonChooserPaneViewModel.PersonName;

            // The loop ends because AddToSuggestionsWithFutureIntent deselects each item, which
            // takes it out of selectedSuggestions; each pass removes exactly one item.
            while (selectedSuggestions.Count > 0)
            {
                var suggestionItemViewModel = selectedSuggestions.FirstOrDefault();

                // Clear previous actions
                suggestionItemViewModel.ClearPreviousIntent();

                // Reject all other actions in favor of this one
                suggestionItemViewModel.NewPersonName = newPersonNameToAssign;
                suggestionItemViewModel.IsMarkedForAlternativePerson = true;
                AddToSuggestionsWithFutureIntent(suggestionItemViewModel);
            }

            // Recorded by name only, since the person has no id yet; commit, reset and navigation
            // clear these transient entries.
            recentlyUsedPeopleService.AddPerson(newPersonNameToAssign);

            HidePersonChooser();

            // The photo pane is emptied because the selection it showed is now empty.
            PhotoDetailsPaneViewModel.Clear();

            return Task.CompletedTask;
        }


        private void HidePersonChooser()
        {
            PersonChooserVisible = false;
        }

        /// <summary>
        /// async void lifecycle hook. The first-time setup runs only while not initialized, but the
        /// library check at the end runs on every appearance.
        /// </summary>
        public override async void ViewAppearing()
        {
            logger.Trace("ViewAppearing()");

            if (!isInitialized)
            {
                // With no person to show and no lone mode there is nothing to display, so the user
                // is sent to the person picker and setup is skipped.
                if (filterPerson is null && !isLoneMode)
                {
                    await NordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsPersonPickerViewModel));
                    return;
                }

                // Both subscriptions deliver on the main thread; their tokens are kept so
                // ViewDisappearing can end them.
                subscriptionPeopleCountConstraintToken =
                    mvxMessenger.SubscribeOnMainThread<PeopleCountConstraintUpdateMessage>(
                        OnPCCMessageReceived);

                subscriptionAutoAssignToken =
                    mvxMessenger.SubscribeOnMainThread<AutoAssignFromMetadataMessage>(
                        OnAutoAssignFromMetadataMessageReceived);

                // The photo details pane is loaded directly and given this instance as its parent
                // before any selection can use it.
                PhotoDetailsPaneViewModel =
                    mvxViewModelLoader.LoadViewModel(new MvxViewModelRequest(typeof(PhotoDetailsPaneBaseViewModel)),
                        /*savedState: */null, /*mvxNavigateEventArgs: */null) as PhotoDetailsPaneBaseViewModel;
                photoDetailsPaneViewModel.parent = this;

                if (!isLoneMode)
                {
                    // Re-read from the data provider by id, so DisplayedPerson is the tracked
                    // instance whose counts change live; the passed-in person is then dropped.
                    DisplayedPerson = NordetiaDataProvider.People[filterPerson.Id];
                    filterPerson = null;
                }

                // Sizes are snapshotted before the cluster index is computed, so the first
                // ordering already uses them.
                EnsureClusterSizeSnapshot();
                SyncSelectedClusterFromCurrentDisplay();

                // Builds the view, window and first page. isInitialized is still false here, so
                // display properties raised inside read false until the raises below.
                await UpdateDisplayedPerson();

                // Attached once here and detached in ViewDisappearing only when isInitialized is
                // true, which keeps attach and detach paired.
                libraryService.LibraryAdded += LibraryService_LibraryAdded;
                suggestionsCollectionViewCount = NordetiaDataProvider.Suggestions.Count;

                // Set only after the first page exists; the property raises that follow then
                // report real values.
                isInitialized = true;

                // Refreshes item thumbnails when faces are added or replaced in the data provider.
                NordetiaDataProvider.Faces.CollectionChanged += Faces_CollectionChanged;
                
                // reset relevant field state/values
                await RaisePropertyChanged(nameof(IsLoneMode));
                // These raises re-evaluate every display flag now that isInitialized is true.
                await RaisePropertyChanged(nameof(IsEmptyFacesMessageDisplayed));
                await RaisePropertyChanged(nameof(IsDisplayingGreaterThanPeopleLimitMessage));
                await RaisePropertyChanged(nameof(IsDisplayingCompletedPersonPrompt));
                await RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButton));
                await RaisePropertyChanged(nameof(IsDisplayingMoreButton));
                await RaisePropertyChanged(nameof(IsDisplayingAnyFaces));
                await RaisePropertyChanged(nameof(MaxAllowedPeople));
                await RaisePropertyChanged(nameof(ActualSuggestionsCount));
                await RaiseClusterNavigationProperties();
            }

            // The library check uses its own read-only database scope.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                // This check only ever turns the prompt on; LibraryService_LibraryAdded turns it
                // off again.
                if (libraryService.GetQueryable().Count() < 1)
                {
                    // no libraries, display prompt to go to settings
                    IsNavigateToSettingsPromptDisplayed = true;
                }
            }
        }

        /// <summary>
        /// A new people-count pane is created and navigated to on every appearance, then given the
        /// current count and the name label.
        /// </summary>
        public override void ViewAppeared()
        {
            base.ViewAppeared();

            suggestionsPeopleCountPaneViewModel = new SuggestionsPeopleCountPaneViewModel(this);
            NavigationService.Navigate(suggestionsPeopleCountPaneViewModel);
            suggestionsPeopleCountPaneViewModel.UpdateCount();
            UpdatePersonNameInCountPane();
        }

        /// <summary>
        /// Tears down in the reverse order of ViewAppearing. Lone mode, the filter, the size
        /// snapshot and the cluster info are all reset, so the next appearance starts again from
        /// the passover parameters.
        /// </summary>
        public override void ViewDisappearing()
        {
            logger.Trace("ViewDissappearing()");

            base.ViewDisappearing();

            // Popups are closed before the view and window are disposed under them.
            OnCollagePopupsCloseRequested();

            // Disposing the view and window detaches the window handler, so later data changes no
            // longer touch SuggestionViewModels.
            ClearCurrentPersonSuggestionsView();

            if (PersonChooserPaneViewModel is not null)
            {
                PersonChooserPaneViewModel.Cancelled -= SuggestionPersonChooserPaneViewModel_Cancelled;
                PersonChooserPaneViewModel.AssignRequested -= SuggestionPersonChooserPaneViewModel_AssignRequested;
                PersonChooserPaneViewModel.CreateNewPersonRequested -=
                    PersonChooserPaneViewModel_CreateNewPersonRequested;
                PersonChooserPaneViewModel.DeleteRequested -= PersonChooserPaneViewModel_DeleteRequested;

                PersonChooserPaneViewModel = null;
            }

            // Disposing the token ends the subscription; the null check covers a view that
            // disappears without ever finishing setup.
            if (subscriptionPeopleCountConstraintToken is not null)
            {
                subscriptionPeopleCountConstraintToken.Dispose();
                subscriptionPeopleCountConstraintToken = null;
            }

            if (subscriptionAutoAssignToken is not null)
            {
                subscriptionAutoAssignToken.Dispose();
                subscriptionAutoAssignToken = null;
            }

            // These two handlers were attached only at the end of setup, so they are detached only
            // when setup completed.
            if (isInitialized)
            {
                libraryService.LibraryAdded -= LibraryService_LibraryAdded;
                NordetiaDataProvider.Faces.CollectionChanged -= Faces_CollectionChanged;
            }

            isInitialized = false;
            isLoneMode = false;
            // Clearing the filter through WorkspaceState skips OnNameFilterChanged and its prompt.
            WorkspaceState.FilterText = null;

            originalClusterSizes.Clear();
            selectedClusterInfo.Clear();
        }

        private void OnCollagePopupsCloseRequested()
        {
            CollagePopupsCloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-reads the people-limit flag; when it is now true, the total suggestion count is also
        /// refreshed and raised.
        /// </summary>
        private async void OnPCCMessageReceived(PeopleCountConstraintUpdateMessage message)
        {
            // just need to update the computed property and refresh property
            await RaisePropertyChanged(nameof(IsDisplayingGreaterThanPeopleLimitMessage));

            if (IsDisplayingGreaterThanPeopleLimitMessage)
            {
                // refresh our context
                suggestionsCollectionViewCount = NordetiaDataProvider.Suggestions.Count;
                await RaisePropertyChanged(nameof(ActualSuggestionsCount));
            }
        }

        /// <summary>
        /// Messenger-driven entry to the same confirm-and-run flow as
        /// AutoAssignFromMetadataCommand.
        /// </summary>
        private async void OnAutoAssignFromMetadataMessageReceived(AutoAssignFromMetadataMessage message)
        {
            // Trigger the auto-assign logic
            await AutoAssignFromMetadata();
        }

        #endregion Appear/Disappear Event Handlers

        #region Collection View Management

        /// <summary>
        /// The settings prompt stays up until at least one library exists.
        /// </summary>
        private void LibraryService_LibraryAdded(object sender, EventArgs e)
        {
            IsNavigateToSettingsPromptDisplayed = libraryService.GetLibraries().Count < 1;
        }

        /// <summary>
        /// Replaces the live filtered view over all suggestions, orders it newest image first, and
        /// opens a new page window on it. The previous view and window are disposed first.
        /// </summary>
        private void SetupSuggestionsEntityView(Predicate<TrackedSuggestion> filter)
        {
            ClearCurrentPersonSuggestionsView();

            currentPersonSuggestionsView = new EntityCollectionView<TrackedSuggestion>(NordetiaDataProvider.Suggestions, filter);
            ImageDateLookup.ApplyNewestFirst(currentPersonSuggestionsView, nordetiaImageService, DbContextScopeFactory,
                suggestion => suggestion.NordetiaImageId);
            InitializeCurrentPersonSuggestionViewWindow();
        }

        /// <summary>
        /// Used when the page size changes. The window is rebuilt from page 0 before
        /// InitializeCurrentPersonSuggestionViewWindow suggests a page, then the page is
        /// repopulated and the row count recomputed.
        /// </summary>
        private async Task UpdateSuggestionViewWindowSize()
        {
            if (isInitialized)
            {
                ClearCurrentPersonSuggestionsViewWindow();
                displayedPageNumber = 0;

                // start up a new one
                if (currentPersonSuggestionsView is not null)
                {
                    InitializeCurrentPersonSuggestionViewWindow();
                }

                await PopulateSuggestions();
                UpdateFilledRows();
            }
        }

        /// <summary>
        /// Replaces the window over the current view.
        /// ViewExtensions.SetSuggestedNewDisplayedPageNumber may move the page based on the
        /// selection, the marks and ScreenSizeChanged. The window then starts at page *
        /// MaxSuggestionDisplay, so page 1 with 20 per page covers view items 20 to 39.
        /// </summary>
        private void InitializeCurrentPersonSuggestionViewWindow()
        {
            ClearCurrentPersonSuggestionsViewWindow();

            // suggest new displayed page number
            var newDisplayedPageNumber = ViewExtensions.SetSuggestedNewDisplayedPageNumber(displayedPageNumber,
                MaxSuggestionDisplay, ScreenSizeChanged, selectedSuggestions, suggestionsWithIntendedActions,
                currentPersonSuggestionsView);

            currentPersonSuggestionsViewWindow =
                new EntityCollectionViewWindow<TrackedSuggestion>(currentPersonSuggestionsView, MaxSuggestionDisplay,
                    newDisplayedPageNumber * MaxSuggestionDisplay);

            displayedPageNumber = newDisplayedPageNumber;
            // The handler is attached to each new window, and
            // ClearCurrentPersonSuggestionsViewWindow detaches it before disposal.
            currentPersonSuggestionsViewWindow.CollectionChanged +=
                currentPersonSuggestionsViewWindow_CollectionChanged;
        }

        /// <summary>
        /// Mirrors window changes into SuggestionViewModels. Window positions and list positions
        /// are the same, so the event indexes are used directly on the list.
        /// </summary>
        private void currentPersonSuggestionsViewWindow_CollectionChanged(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            if (logger.IsTraceEnabled)
            {
                logger.Trace("CurrentPersonSuggestionsViewWindow_CollectionChanged");
                logger.Trace("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}",
                    e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                logger.Trace("SuggestionViewModels.Count: {0} and Action is {1}", SuggestionViewModels.Count, e.Action);
            }

            try
            {
                switch (e.Action)
                {
                    // Added suggestions are inserted at NewStartingIndex + i, using cached view
                    // models when present.
                    case NotifyCollectionChangedAction.Add:
                        // Insert new suggestions
                        for (var i = 0; i < e.NewItems.Count; i++)
                        {
                            var addedSuggestion = (TrackedSuggestion) e.NewItems[i];

                            // get the suggestion that was added from cache
                            var addedSuggestionViewModel = GetCachedSuggestionViewModel(addedSuggestion);

                            // If the suggestion doesn't have an associated face, it's orphaned - clean it up and skip
                            if (addedSuggestionViewModel is null)
                            {
                                // The return also skips the count-pane update and property raises
                                // at the end of this handler; the full repopulation performs both
                                // itself.
                                CleanupOrphanedSuggestionsAndRepopulate([addedSuggestion]);
                                return; // PopulateSuggestions was called, so we're done
                            }

                            // Set the suggested person name for Person/LoneSuggestions mode
                            addedSuggestionViewModel.SuggestedPersonName = GetSuggestedPersonNameForDisplay(addedSuggestion);

                            // Example: NewStartingIndex 4 with two new items inserts them at
                            // positions 4 and 5.
                            SuggestionViewModels.Insert(i + e.NewStartingIndex, addedSuggestionViewModel);
                        }

                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Remove old suggestions. Items are passed starting from highest index to lowest.
                        for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; i--)
                        {
                            // RemovedSuggestion runs before the item leaves the list, so a marked
                            // item still in the cluster goes back into the cache with its mark.
                            RemovedSuggestion(SuggestionViewModels[i]);
                            SuggestionViewModels.RemoveAt(i);
                            // The photo pane is refreshed because the removed item may have been
                            // selected.
                            UpdateImagesInPhotoDetailsPaneAsync();
                        }

                        break;
                    case NotifyCollectionChangedAction.Replace:
                        if (e.NewItems is not null)
                        {
                            for (int i = 0; i < e.NewItems.Count; i++)
                            {
                                if (e.NewItems[i] is TrackedSuggestion replacedSuggestion)
                                {
                                    // Position in both the window and SuggestionViewModels of the
                                    // replaced item.
                                    int index = e.NewStartingIndex + i;
                                    // The cache entry is dropped first, so
                                    // GetCachedSuggestionViewModel builds a fresh view model from
                                    // the replaced suggestion instead of reusing the old one.
                                    cachedSuggestionViewModels.Remove(replacedSuggestion.Id);
                                    var replacedSuggestionViewModel = GetCachedSuggestionViewModel(replacedSuggestion);

                                    // If the suggestion doesn't have an associated face, it's orphaned - clean it up and skip
                                    if (replacedSuggestionViewModel is null)
                                    {
                                        CleanupOrphanedSuggestionsAndRepopulate([replacedSuggestion]);
                                        return; // PopulateSuggestions was called, so we're done
                                    }

                                    // Set the suggested person name for Person/LoneSuggestions mode
                                    replacedSuggestionViewModel.SuggestedPersonName = GetSuggestedPersonNameForDisplay(replacedSuggestion);

                                    // An out-of-range index leaves the list as it was, but the new
                                    // view model is still cached.
                                    if (index >= 0 && index < SuggestionViewModels.Count)
                                        SuggestionViewModels[index] = replacedSuggestionViewModel;
                                    // The fresh view model is cached, so a later repopulation
                                    // reuses it.
                                    cachedSuggestionViewModels[replacedSuggestion.Id] = replacedSuggestionViewModel;
                                }
                            }
                        }

                        break;
                    default:
                        // Reset and any other action rebuild the whole page, blocking until it is
                        // done.
                        PopulateSuggestions().Wait();
                        break;
                }
            }
            catch (Exception exception)
            {
                logger.Error(exception,
                    "CurrentPersonSuggestionsViewWindow_CollectionChanged Received bad arguments or has zero item! View will be repopulated");
                // Any exception while mirroring falls back to a full repopulation, so the list
                // cannot stay half updated.
                PopulateSuggestions().Wait();
            }

            // After every change the count pane and the display flags are refreshed, since an add
            // or remove can empty or fill the page.
            suggestionsPeopleCountPaneViewModel.UpdateCount();

            RaisePropertyChanged(nameof(IsDisplayingCompletedPersonPrompt));
            RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButton));
            RaisePropertyChanged(nameof(IsEmptyFacesMessageDisplayed));
            RaisePropertyChanged(nameof(IsDisplayingGreaterThanPeopleLimitMessage));
            RaisePropertyChanged(nameof(IsDisplayingAnyFaces));
        }

        /// <summary>
        /// Called as an item leaves the page. It is always deselected. If it still has a mark and
        /// its suggestion is still in the cluster view, it stays cached with the mark; otherwise
        /// its mark is cleared and it leaves the cache.
        /// </summary>
        private void RemovedSuggestion(SuggestionItemViewModel suggestionVM)
        {
            RemoveSuggestionFromSelections(suggestionVM);

            // if a suggestion still exists in SuggestionViewCollection,
            // move to a future response list; otherwise, clear from state
            bool stillInCluster = currentPersonSuggestionsView is not null
                && suggestionsWithIntendedActions.Contains(suggestionVM)
                && currentPersonSuggestionsView.Cast<TrackedSuggestion>()
                    .Any(s => s.Id == suggestionVM.Suggestion.Id);

            if (stillInCluster)
            {
                // Keeping the instance means returning to its page shows the same item with its
                // mark still set.
                cachedSuggestionViewModels[suggestionVM.Suggestion.Id] = suggestionVM;
            }
            else
            {
                RemoveFromSuggestionsWithFutureIntent(suggestionVM);
                cachedSuggestionViewModels.Remove(suggestionVM.Suggestion.Id);
            }
        }

        /// <summary>
        /// Computes the suggested person name for display purposes.
        /// In Person mode, returns null since all suggestions share the same person context.
        /// In LoneSuggestions mode, looks up the person's actual name.
        /// </summary>
        private string GetSuggestedPersonNameForDisplay(TrackedSuggestion suggestion)
        {
            if (!isLoneMode)
            {
                // In Person mode, all suggestions are for the same person - no need to show name
                return null;
            }

            // Look up the person's name for display (used in LoneSuggestions mode)
            if (NordetiaDataProvider.People.TryGetValue(suggestion.PersonId, out TrackedPerson person))
            {
                return person.Name;
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the displayed page from scratch. It clears the list, walks the window reusing
        /// cached view models, deletes orphans after the walk, carries forward marks still in the
        /// cluster, then refreshes the count pane and display flags and may select a lone item.
        /// </summary>
        private async Task PopulateSuggestions()
        {
            logger.Debug("PopulateSuggestions()");
            // The list is emptied first; every displayed item is added again below.
            SuggestionViewModels.Clear();

            // Becomes the cache once the walk finishes: it holds the displayed items plus off-page
            // items kept for their marks.
            IDictionary<long, SuggestionItemViewModel> newCachedSuggestionVMs =
                new Dictionary<long, SuggestionItemViewModel>();

            var orphanedSuggestions = new List<TrackedSuggestion>();

            // With no window (e.g. after a commit disposed it), the page stays empty and only
            // stale cache entries are handled.
            if (currentPersonSuggestionsViewWindow is not null)
            {
                foreach (TrackedSuggestion suggestion in currentPersonSuggestionsViewWindow)
                {
                    // Null entries in the window are skipped without cleanup.
                    if (suggestion is null)
                    {
                        continue;
                    }

                    // A cache hit removes the entry from the old cache, so the loop at the bottom
                    // sees only items that are no longer displayed.
                    SuggestionItemViewModel suggestionVM = GetCachedSuggestionViewModel(suggestion);

                    // If no face found, suggestion is an orphan - queue for cleanup
                    if (suggestionVM is null)
                    {
                        orphanedSuggestions.Add(suggestion);
                    }
                    else
                    {
                        // Set the suggested person name for Person/LoneSuggestions mode
                        suggestionVM.SuggestedPersonName = GetSuggestedPersonNameForDisplay(suggestion);

                        SuggestionViewModels.Add(suggestionVM);
                        // Displayed items are cached by id, so window Add and Replace events can
                        // reuse them.
                        newCachedSuggestionVMs.Add(suggestion.Id, suggestionVM);
                    }
                }
            }

            // Clean up orphaned suggestions (deferred to avoid modifying observable collection during enumeration)
            if (orphanedSuggestions.Count > 0)
                CleanupOrphanedSuggestions(orphanedSuggestions);

            // Whatever is left in the old cache is no longer on the page. Example: an item marked
            // on page 1 before moving to page 2 stays here with its mark, so returning to page 1
            // shows it marked and commit still includes it.
            foreach (var suggestionVM in cachedSuggestionViewModels.Values)
            {
                // Off-page items are always deselected, so the selection covers only the visible
                // page.
                RemoveSuggestionFromSelections(suggestionVM);

                // Only carry forward intents for suggestions whose clusters still exist in current display.
                // Deleted clusters (and their children) must not replay into a new window's intended actions.
                bool stillInCluster = suggestionsWithIntendedActions.Contains(suggestionVM)
                    && currentPersonSuggestionsView is not null
                    && currentPersonSuggestionsView.Cast<TrackedSuggestion>()
                        .Any(s => s.Id == suggestionVM.Suggestion.Id);

                // A mark survives only while the suggestion is still in the current cluster view;
                // otherwise RemoveFromSuggestionsWithFutureIntent clears it.
                if (stillInCluster)
                {
                    newCachedSuggestionVMs[suggestionVM.Suggestion.Id] = suggestionVM;
                }
                else
                {
                    RemoveFromSuggestionsWithFutureIntent(suggestionVM);
                }
            }

            // The old dictionary is emptied, then replaced by the rebuilt one.
            cachedSuggestionViewModels.Clear();
            cachedSuggestionViewModels = newCachedSuggestionVMs;

            // The count pane's label follows the mode: the lone-group label or the displayed
            // person's name.
            UpdatePersonNameInCountPane();
            UpdateImagesInPhotoDetailsPaneAsync();

            // The count pane is absent until ViewAppeared has run.
            if (suggestionsPeopleCountPaneViewModel is not null)
                await suggestionsPeopleCountPaneViewModel.UpdateCount();

            await RaisePropertyChanged(nameof(IsDisplayingCompletedPersonPrompt));
            await RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButton));
            await RaisePropertyChanged(nameof(IsEmptyFacesMessageDisplayed));
            await RaisePropertyChanged(nameof(IsDisplayingGreaterThanPeopleLimitMessage));
            await RaisePropertyChanged(nameof(IsDisplayingAnyFaces));
            await RaisePropertyChanged(nameof(IsDisplayingMoreButton));

            // Runs last, so a single remaining item is selected after the list is complete.
            AutoSelectSingleSuggestion();
        }

        /// <summary>
        /// The lone group shows a fixed label; a person cluster shows the person's name, or null
        /// when no person is set.
        /// </summary>
        private void UpdatePersonNameInCountPane()
        {
            suggestionsPeopleCountPaneViewModel?.UpdatePersonName(isLoneMode
                ? Strings.Suggested_LoneSuggestionsLabel
                : DisplayedPerson?.Name);
        }

        // top level faces changed (new face created, face deleted) should propagate
        private void Faces_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions and replacements with at least one item are handled; removals are
            // ignored here.
            if (e is null) return;
            if (e.Action != NotifyCollectionChangedAction.Replace &&
                e.Action != NotifyCollectionChangedAction.Add) return;
            if (e.NewItems is null || e.NewItems.Count == 0) return;

            // New items may arrive as key/value pairs from the face dictionary or as bare faces;
            // both shapes are accepted and nulls dropped.
            var updatedFaces = e.NewItems
                .OfType<KeyValuePair<long, TrackedFace>>()
                .Select(kvp => kvp.Value)
                .Concat(e.NewItems.OfType<TrackedFace>())
                .Where(f => f is not null)
                .ToList();

            if (updatedFaces.Count == 0) return;

            // With a synchronization context, the refresh is posted to run later on it; without
            // one, it runs inline on the raising thread.
            var syncContext = SynchronizationContext.Current;
            if (syncContext is not null)
            {
                syncContext.Post(_ => RefreshSuggestionThumbnailsForUpdatedFaces(updatedFaces), null);
            }
            else
            {
                RefreshSuggestionThumbnailsForUpdatedFaces(updatedFaces);
            }
        }

        /// <summary>
        /// Refreshes the thumbnail of every displayed or cached item whose face appears in the
        /// update.
        /// </summary>
        private void RefreshSuggestionThumbnailsForUpdatedFaces(IList<TrackedFace> updatedFaces)
        {
            if (updatedFaces is null || updatedFaces.Count == 0) return;

            // When the same face id appears more than once, the last occurrence wins.
            var faceById = updatedFaces
                .GroupBy(f => f.Id)
                .ToDictionary(g => g.Key, g => g.Last());

            foreach (var suggestionVM in SuggestionViewModels)
            {
                if (suggestionVM?.Suggestion is null) continue;
                if (!faceById.TryGetValue(suggestionVM.Suggestion.FaceId, out var face)) continue;

                suggestionVM.RefreshThumbnailAsync(face.ThumbnailId);
            }

            // Cached off-page items are refreshed too, so they show the new thumbnail when they
            // return.
            foreach (var suggestionVM in cachedSuggestionViewModels.Values)
            {
                if (suggestionVM?.Suggestion is null) continue;
                if (!faceById.TryGetValue(suggestionVM.Suggestion.FaceId, out var face)) continue;

                suggestionVM.RefreshThumbnailAsync(face.ThumbnailId);
            }
        }

        /// <summary>
        /// Returns the cached view model for a suggestion and removes it from the cache, or builds
        /// a new one. A null suggestion throws. The result is null when the face no longer exists,
        /// and callers treat that as an orphan to delete.
        /// </summary>
        private SuggestionItemViewModel GetCachedSuggestionViewModel(TrackedSuggestion associatedSuggestion)
        {
            if (associatedSuggestion is null)
                throw new ArgumentNullException(nameof(associatedSuggestion),
                    $"{nameof(GetCachedSuggestionViewModel)}() Expected a TrackedSuggestion instance, but it was null");

            SuggestionItemViewModel suggestionVM;
            if (cachedSuggestionViewModels.TryGetValue(associatedSuggestion.Id, out suggestionVM))
            {
                // Removing on hit means callers that keep the item must re-cache it, as
                // PopulateSuggestions and the Replace case do.
                cachedSuggestionViewModels.Remove(associatedSuggestion.Id);

                // Cached view models hang around across suggestion windows/page refreshes, so
                // they can outlive the Thumbnails they were initialized with. If the underlying
                // face's top-level thumbnail has been replaced, refresh the cached view model.
                if (NordetiaDataProvider.Faces.TryGetValue(associatedSuggestion.FaceId, out TrackedFace face)
                    && suggestionVM.thumbnailId != face.ThumbnailId)
                {
                    suggestionVM.RefreshThumbnailAsync(face.ThumbnailId);
                }
            }
            else
            {
                suggestionVM = CreateNewSuggestionItem(associatedSuggestion);
                // Null from CreateNewSuggestionItem means the face record is missing.
                if (suggestionVM is null) return null; // Orphaned suggestion - no face found
                // Initialization runs on the thread pool without being awaited, so the item can
                // appear before its data has loaded.
                _ = Task.Run(() => suggestionVM.Initialize());
            }

            return suggestionVM;
        }

        /// <summary>
        /// Cancelling the chooser drops the whole selection, then hides the chooser.
        /// </summary>
        private Task SuggestionPersonChooserPaneViewModel_Cancelled(object sender, EventArgs e)
        {
            ClearSelectedSuggestions();
            HidePersonChooser();
            return Task.CompletedTask;
        }

        /// <summary>
        /// A chosen group is applied at once through AssociateFacesToGroupCommand rather than
        /// queued as a mark. A chosen person marks every selected item for that person by name.
        /// With neither, the chooser just closes.
        /// </summary>
        private async Task SuggestionPersonChooserPaneViewModel_AssignRequested(object sender, EventArgs e)
        {
            var selectedGroup = personChooserPaneViewModel.GetSelectedGroup();
            if (selectedGroup is not null)
            {
                // Face ids come from the current selection, taken before the command runs.
                var faceIds = selectedSuggestions.Select(s => s.Suggestion.FaceId).ToArray();

                await CommandManager.Execute(new AssociateFacesToGroupCommand(faceIds, selectedGroup.Id));

                PhotoDetailsPaneViewModel.Clear();
                HidePersonChooser();
                return;
            }

            var selectedPerson = personChooserPaneViewModel.GetSelectedPerson();
            if (selectedPerson is null)
            {
                HidePersonChooser();
                return;
            }

            // Same draining loop as elsewhere: each pass marks one item, and
            // AddToSuggestionsWithFutureIntent deselects it.
            while (selectedSuggestions.Count > 0)
            {
                var suggestionVM = selectedSuggestions.FirstOrDefault();

                // Clear previous actions
                suggestionVM.ClearPreviousIntent();

                // Reject all other actions in favor of this one
                suggestionVM.NewPersonName = selectedPerson.Name;
                suggestionVM.IsMarkedForAlternativePerson = true;
                AddToSuggestionsWithFutureIntent(suggestionVM);
            }

            // Unlike a new person, an existing person is recorded with both id and name.
            recentlyUsedPeopleService.AddPerson(selectedPerson.Id, selectedPerson.Name);

            PhotoDetailsPaneViewModel.Clear();

            HidePersonChooser();
        }

        /// <summary>
        /// Marks the source item and every selected item as saved for later. Each item's earlier
        /// mark is cleared first, so an item holds one intended action at a time.
        /// </summary>
        internal void SaveFacesForLater(SuggestionItemViewModel sourceSuggestionVM)
        {
            if (sourceSuggestionVM is not null) AddSuggestionToSelections(sourceSuggestionVM);

            while (selectedSuggestions.Count > 0)
            {
                var suggestionItemViewModel = selectedSuggestions.FirstOrDefault();

                // Clear previous actions
                suggestionItemViewModel.ClearPreviousIntent();

                // Reject all other actions in favor of this one
                suggestionItemViewModel.IsMarkedForSavingForLater = true;
                AddToSuggestionsWithFutureIntent(suggestionItemViewModel);
            }

            PhotoDetailsPaneViewModel.Clear();
        }


        /// <summary>
        /// Lazily created like the commands above; its backing field is declared with the other
        /// private commands.
        /// </summary>
        public MvxCommand MarkRemainingSuggestionsAsSavedForLaterCommand =>
            markRemainingSuggestionsAsSavedForLaterCommand ??=
                new MvxCommand(() => MarkRemainingSuggestionsAsSavedForLater());

        /// <summary>
        /// With nothing selected, every displayed item without a mark is selected first, so "save
        /// remaining" acts on exactly those.
        /// </summary>
        private void MarkRemainingSuggestionsAsSavedForLater()
        {
            if (selectedSuggestions.Count == 0)
            {
                // implicit request to perform action on suggestions with NO associated action
                SelectSuggestionsWithNoIntendedAction();
            }

            SaveFacesForLater(/*sourceSuggestionVM: */null);
        }

        /// <summary>
        /// Each pass deselects one item, which takes it out of the set, until the set is empty; the
        /// anchor and the photo pane are reset afterwards.
        /// </summary>
        private void ClearSelectedSuggestions()
        {
            // reset everything back to normal
            while (selectedSuggestions.Count > 0)
            {
                var vm = selectedSuggestions.FirstOrDefault();
                RemoveSuggestionFromSelections(vm);
            }

            lastSelectedSuggestionItem = null;
            PhotoDetailsPaneViewModel.Clear();
        }

        /// <summary>
        /// Loads the image of each selected item inside one read-only scope and shows them in the
        /// photo pane. With exactly one selected item, that item's face is highlighted; otherwise
        /// face highlights are cleared. Most callers do not await it.
        /// </summary>
        private async Task UpdateImagesInPhotoDetailsPaneAsync()
        {
            ISet<NordetiaImage> imagesToDisplay = new HashSet<NordetiaImage>();
            TrackedSuggestion lastTraversedSelectedSuggestion = null;

            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var suggestionVm in selectedSuggestions)
                {
                    var nordetiaImage = await nordetiaImageService.GetNordetiaImageFiles(suggestionVm.Suggestion.NordetiaImageId);
                    imagesToDisplay.Add(nordetiaImage);

                    lastTraversedSelectedSuggestion = suggestionVm.Suggestion;
                }

                PhotoDetailsPaneViewModel.UpdateDisplayedImages(imagesToDisplay);
            }

            // automatically select face
            if (selectedSuggestions.Count == 1)
                PhotoDetailsPaneViewModel.ToggleFaceSelected(
                    NordetiaDataProvider.Faces[lastTraversedSelectedSuggestion.FaceId],
                    /*selected: */true);
            else PhotoDetailsPaneViewModel.ClearSelectedFaces();
        }

        /// <summary>
        /// A no-op when the item is already selected, so the set and the flag stay in step and the
        /// count is not raised twice.
        /// </summary>
        private void AddSuggestionToSelections(SuggestionItemViewModel suggestion)
        {
            if (!suggestion.Selected)
            {
                suggestion.Selected = true;
                selectedSuggestions.Add(suggestion);
                UpdateDisplayedSelectionCount();
            }
        }

        /// <summary>
        /// Gets the number of suggestions in the current view (when a person or all suggestions are being viewed)
        /// </summary>
        internal long GetDisplayedSuggestionPeopleCount()
        {
            // Counts only the items on the current page; GetContextualTotalSuggestionsCount gives
            // the cluster total.
            return SuggestionViewModels.Count;
        }

        /// <summary>
        /// Looks up the suggestion's face in the database to get its top-level thumbnail id. The
        /// face is passed to the new view model so its initialization need not fetch it again. A
        /// null suggestion throws, and a missing face returns null.
        /// </summary>
        private SuggestionItemViewModel CreateNewSuggestionItem(TrackedSuggestion suggestion)
        {
            if (suggestion is null)
                throw new ArgumentNullException(nameof(suggestion),
                    $"{nameof(CreateNewSuggestionItem)}() Expected a TrackedSuggestion instance, but it was null");

            if (logger.IsTraceEnabled)
                logger.Trace($"{nameof(CreateNewSuggestionItem)}(SuggestionId: {suggestion.Id}; FaceId: {suggestion.FaceId})");

            long? associatedFaceTopLevelThumbnailId = null;
            Face foundAssociatedFace = null;
            using (DbContextScopeFactory.CreateReadOnly())
            {
                foundAssociatedFace = faceService.Find(suggestion.FaceId);
                if (foundAssociatedFace is null)
                {
                    // Orphaned suggestion - face was deleted but suggestion wasn't cleaned up
                    logger.Warn("Expected a face with Id {faceId} for suggestion {suggestionId} but it didn't exist in the database; skipping orphaned suggestion",
                        suggestion.FaceId, suggestion.Id);
                    // Return null to indicate this suggestion should be skipped (will be cleaned up by caller)
                    return null;
                }

                associatedFaceTopLevelThumbnailId = foundAssociatedFace.ThumbnailId;
            }

            // passing in the Face that's already been pulled in, since these are async tasks
            return new SuggestionItemViewModel(suggestion, associatedFaceTopLevelThumbnailId, this,
                /*alreadyFetchedFace: */foundAssociatedFace);
        }

        /// <summary>
        /// Deletes suggestion records from the database for suggestions that no longer have associated faces.
        /// This prevents orphaned suggestions from blocking IsDisplayingCompletedPersonPrompt.
        /// The view window's change notifications are suspended while the suggestions are removed.
        /// </summary>
        private void CleanupOrphanedSuggestions(IEnumerable<TrackedSuggestion> orphanedSuggestions)
        {
            // Detaches the window handler while orphans are deleted, so the removals do not
            // re-enter currentPersonSuggestionsViewWindow_CollectionChanged while a page is being
            // built. The finally block re-attaches it even if a deletion throws, provided a window
            // still exists.
            if (orphanedSuggestions is null)
                return;

            bool unsubscribed = false;
            if (currentPersonSuggestionsViewWindow is not null)
            {
                currentPersonSuggestionsViewWindow.CollectionChanged -= currentPersonSuggestionsViewWindow_CollectionChanged;
                unsubscribed = true;
            }

            try
            {
                foreach (var suggestion in orphanedSuggestions)
                    CleanupOrphanedSuggestion(suggestion);
            }
            finally
            {
                if (unsubscribed && currentPersonSuggestionsViewWindow is not null)
                    currentPersonSuggestionsViewWindow.CollectionChanged += currentPersonSuggestionsViewWindow_CollectionChanged;
            }
        }

        /// <summary>
        /// Convenience method that cleans up orphaned suggestions and then repopulates the suggestion list.
        /// Used when replacing stale view models in collection-changed handlers.
        /// </summary>
        private void CleanupOrphanedSuggestionsAndRepopulate(IEnumerable<TrackedSuggestion> orphanedSuggestions)
        {
            // Deletes the orphans, then rebuilds the page synchronously, since the window handler
            // was not called for these removals.
            CleanupOrphanedSuggestions(orphanedSuggestions);
            PopulateSuggestions().Wait();
        }

        /// <summary>
        /// Deletes a suggestion record from the database for a suggestion that no longer has an associated face.
        /// This prevents orphaned suggestions from blocking IsDisplayingCompletedPersonPrompt.
        /// </summary>
        /// <param name="suggestion">The suggestion to clean up</param>
        private void CleanupOrphanedSuggestion(TrackedSuggestion suggestion)
        {
            // Deletion runs in two independent steps, each with its own try block. A database
            // failure is logged, and the in-memory removal still runs, so the progress count drops
            // either way.
            if (suggestion is null)
                return;

            logger.Warn("Removing orphaned suggestion Id={SuggestionId}, FaceId={FaceId}, PersonId={PersonId}",
                suggestion.Id, suggestion.FaceId, suggestion.PersonId);

            try
            {
                // First delete from database
                using (var dbContext = DbContextScopeFactory.Create())
                {
                    // Looked up first; a suggestion already gone from the database is skipped
                    // without error.
                    var dbSuggestion = suggestionService.Find(suggestion.Id);
                    if (dbSuggestion is not null)
                    {
                        suggestionService.Delete(dbSuggestion);
                        // SaveChanges runs through SqliteBusyRetry.Run inside the write scope
                        // opened above.
                        SqliteBusyRetry.Run(() => dbContext.SaveChanges(), logger: logger, operationName: "CleanupOrphanedSuggestion SaveChanges");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to delete orphaned suggestion Id={SuggestionId} from database", suggestion.Id);
            }

            // Also remove from data provider to update the progress count
            try
            {
                // Removal from the data provider and the count change happen under the provider's
                // lock, so readers see both at once.
                lock (NordetiaDataProvider.Locker)
                {
                    if (NordetiaDataProvider.Suggestions.ContainsKey(suggestion.Id))
                    {
                        NordetiaDataProvider.Suggestions.DoRemove(items => new KeyValuePair<long, TrackedSuggestion>(suggestion.Id, items[suggestion.Id]));
                    }

                    // Decrement the person's suggestion count
                    if (NordetiaDataProvider.People.ContainsKey(suggestion.PersonId))
                    {
                        var person = NordetiaDataProvider.People[suggestion.PersonId];
                        // The person's count never goes below 0.
                        if (person.SuggestionsCount > 0) person.SuggestionsCount--;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to remove orphaned suggestion Id={SuggestionId} from data provider", suggestion.Id);
            }
        }

        /// <summary>
        /// Returns true when the caller may go ahead with its navigation. With no marks it returns
        /// true without a dialog. Cancel returns false, and No discards the marks and the
        /// selection. Yes commits them, then returns false if the commit itself already moved to
        /// another cluster.
        /// </summary>
        private async Task<bool> PromptToApplyIntendedActions()
        {
            if (suggestionsWithIntendedActions.Count > 0)
            {
                IsPersonNavArrowsEnabled = false;
                await RaisePropertyChanged(nameof(IsPersonNavArrowsEnabled));

                // Waits for any other prompt to finish; the arrows are already disabled while
                // waiting.
                await commitPromptSemaphore.WaitAsync();

                try
                {
                    var caution = dialogService.ConfirmDialogYesNoCancel(
                        Strings.Suggested_Navigate_ExistingIntendedAction_Body,
                        Strings.Suggested_Navigate_ExistingIntendedAction_Title);

                    switch (caution)
                    {
                        case DialogResult.Cancel:
                            return false;
                        case DialogResult.Yes:
                            // Example: committing while showing person 7 finishes that cluster and
                            // advances to person 9. The ids then differ, so false stops the caller
                            // from navigating a second time.
                            long? contextPersonIdBefore = DisplayedPerson?.Id;
                            bool contextIsLoneBefore = isLoneMode;
                            await ExecuteCommitIntendedActions();
                            bool contextAdvanced = isLoneMode != contextIsLoneBefore
                                || DisplayedPerson?.Id != contextPersonIdBefore;
                            if (contextAdvanced)
                                return false;
                            break;
                        case DialogResult.No:
                            ClearSelectedSuggestions();
                            // The set is cleared without calling ClearPreviousIntent on each item;
                            // the caller's rebuild replaces the items anyway.
                            suggestionsWithIntendedActions.Clear();
                            recentlyUsedPeopleService.ClearTransientPeople();
                            break;
                    }
                }
                finally
                {
                    // Released and the arrows re-enabled on every path, including Cancel and an
                    // exception during commit.
                    commitPromptSemaphore.Release();
                    IsPersonNavArrowsEnabled = true;
                    await RaisePropertyChanged(nameof(IsPersonNavArrowsEnabled));
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuilds everything for the current mode or person. It closes popups, drops the cache,
        /// view and pane contents, builds a new filtered view, clears selection and marks,
        /// repopulates page one, and raises every dependent property.
        /// </summary>
        private async Task UpdateDisplayedPerson()
        {
            OnCollagePopupsCloseRequested();

            // The cache is emptied first, so no item view model from the previous cluster is
            // reused.
            cachedSuggestionViewModels.Clear();
            ClearCurrentPersonSuggestionsView();
            PhotoDetailsPaneViewModel?.Clear();
            PersonChooserPaneViewModel?.ResetState();
            StartDisplayIndex = 0; // Reset pagination

            if (isLoneMode) // show all people with only 1 face
            {
                // The lone group has no person picture.
                DisplayedPersonThumbnail = null;

                // The lone group is every suggestion whose person currently has exactly one
                // suggestion and matches the name filter.
                SetupSuggestionsEntityView(s =>
                    NordetiaDataProvider.People.TryGetValue(s.PersonId, out var p) && p.SuggestionsCount == 1 && MatchesNameFilter(p));
            }
            else
            {
                // Re-read by id so counts and thumbnail id are current before the filter is built.
                DisplayedPerson = NordetiaDataProvider.People[DisplayedPerson.Id];

                if (DisplayedPerson.ThumbnailId.HasValue)
                    DisplayedPersonThumbnail = await GetThumbnailAsync(DisplayedPerson.ThumbnailId.Value);
                else DisplayedPersonThumbnail = null;

                // The lambda reads DisplayedPerson each time it runs, not the person at the time
                // it was built.
                SetupSuggestionsEntityView(s => s.PersonId == DisplayedPerson.Id);
            }

            // Both sets are cleared directly; the items shown next are built afresh, since the
            // cache was emptied above.
            selectedSuggestions.Clear();
            suggestionsWithIntendedActions.Clear();

            await PopulateSuggestions();
            // Row count is recomputed for the new page.
            UpdateFilledRows();

            // Raise command-related property changes if any
            await RaisePropertyChanged(nameof(ConfirmButtonText));
            await RaisePropertyChanged(nameof(RejectButtonText));
            await RaisePropertyChanged(nameof(SaveForLaterButtonText));
            await RaisePropertyChanged(nameof(AssignAnotherButtonText));
            await RaisePropertyChanged(nameof(DeleteButtonText));
            await RaisePropertyChanged(nameof(IsSelectionActive));
            await RaisePropertyChanged(nameof(SelectedSuggestionsCount));
            await RaisePropertyChanged(nameof(ConfirmButtonToolTip));
            await RaisePropertyChanged(nameof(RejectButtonToolTip));
            await RaisePropertyChanged(nameof(SaveForLaterButtonToolTip));
            await RaisePropertyChanged(nameof(AssignAnotherButtonToolTip));
            await RaisePropertyChanged(nameof(DeleteButtonToolTip));
            await RaisePropertyChanged(nameof(IsResetButtonVisible));
            await RaisePropertyChanged(nameof(ResetButtonText));
            // Also re-syncs the cluster index used by the navigation arrows and the jump box.
            await RaiseClusterNavigationProperties();
        }

        /// <summary>
        /// The window is disposed before the view it pages over.
        /// </summary>
        private void ClearCurrentPersonSuggestionsView()
        {
            ClearCurrentPersonSuggestionsViewWindow();
            if (currentPersonSuggestionsView is not null)
            {
                // kills any binding by syncobservablecollection to suggestions collectionchanged events
                currentPersonSuggestionsView.Dispose();
                currentPersonSuggestionsView = null;
            }
        }

        private void ClearCurrentPersonSuggestionsViewWindow()
        {
            if (currentPersonSuggestionsViewWindow is not null) // clean up current existing
            {
                // The handler is detached before disposal, so disposal raises nothing into
                // SuggestionViewModels.
                currentPersonSuggestionsViewWindow.CollectionChanged -=
                    currentPersonSuggestionsViewWindow_CollectionChanged;
                currentPersonSuggestionsViewWindow.Dispose();
                currentPersonSuggestionsViewWindow = null;
            }
        }

        /// <summary>
        /// Flips one item's selection and makes it the RangeSelect anchor, then refreshes counts
        /// and the photo pane.
        /// </summary>
        internal void ToggleSelection(SuggestionItemViewModel suggestionVm)
        {
            if (selectedSuggestions.Contains(suggestionVm))
                RemoveSuggestionFromSelections(suggestionVm);
            else AddSuggestionToSelections(suggestionVm);

            lastSelectedSuggestionItem = suggestionVm;
            UpdateDisplayedSelectionCount();
            UpdateImagesInPhotoDetailsPaneAsync();
        }

        public void
            SetFirstFaceSelected() //automatically triggered in carousel context when user moves to next/last face
        {
            if (SuggestionViewModels.Count > 0)
            {
                // FindSelectedFaceIndex returns 0 when nothing is selected, and removal is then a
                // no-op. If item 0 was the selected one, it is deselected here and reselected by
                // the toggle.
                RemoveSuggestionFromSelections(SuggestionViewModels[FindSelectedFaceIndex()]);
                ToggleSelection(SuggestionViewModels[0]);
            }
        }

        /// <summary>
        /// Auto-selects a single suggestion when only one exists in the collection.
        /// This enables immediate use of the "Assign Another" command for the last remaining suggestion.
        /// </summary>
        private void AutoSelectSingleSuggestion()
        {
            // With exactly one item, FindSelectedFaceIndex is 0 either way, so remove-then-toggle
            // always leaves that item selected, whether or not it was selected before.
            if (SuggestionViewModels is not null && SuggestionViewModels.Count == 1)
            {
                try
                {
                    RemoveSuggestionFromSelections(SuggestionViewModels[FindSelectedFaceIndex()]);
                    ToggleSelection(SuggestionViewModels[0]);
                }
                catch (Exception ex)
                {
                    logger.Debug(ex, "Error in AutoSelectSingleSuggestion");
                }
            }
        }

        /// <summary>
        /// A no-op unless the item is flagged selected; the flag, not the set, decides.
        /// </summary>
        private void RemoveSuggestionFromSelections(SuggestionItemViewModel suggestionVm)
        {
            if (suggestionVm.Selected)
            {
                selectedSuggestions.Remove(suggestionVm);
                suggestionVm.Selected = false;
                UpdateDisplayedSelectionCount();
            }
        }

        /// <summary>
        /// Drops the whole selection, then selects the given item and makes it the anchor; null
        /// only clears.
        /// </summary>
        internal void ReplaceSelectedSuggestions(SuggestionItemViewModel suggestionItemViewModel)
        {
            while (selectedSuggestions?.Count > 0)
            {
                RemoveSuggestionFromSelections(selectedSuggestions.FirstOrDefault());
            }

            if (suggestionItemViewModel is not null)
            {
                AddSuggestionToSelections(suggestionItemViewModel);
                lastSelectedSuggestionItem = suggestionItemViewModel;
            }

            UpdateDisplayedSelectionCount();
            UpdateImagesInPhotoDetailsPaneAsync();
        }

        /// <summary>
        /// Adds the items from the anchor to the clicked item, in either direction, to the
        /// selection, keeping what was already selected. Returns without change when the anchor is
        /// gone from the page.
        /// </summary>
        internal void RangeSelect(SuggestionItemViewModel suggestionItemViewModel)
        {
            if (lastSelectedSuggestionItem is null || !SuggestionViewModels.Contains(lastSelectedSuggestionItem))
                return; // should never happen, but just in case we'll be safe

            bool foundLast = false;
            bool foundCurrent = false;
            foreach (var vm in SuggestionViewModels)
            {
                if (vm == suggestionItemViewModel)
                {
                    foundCurrent = true;
                }
                if (vm == lastSelectedSuggestionItem)
                {
                    foundLast = true;
                }

                // After one endpoint has been passed, the flags differ, so each item between the
                // endpoints is added. At the second endpoint both flags are true, so it is added
                // and the walk stops. With the anchor at 2 and the click at 5, items 2 to 5 are
                // selected; clicking the anchor itself selects just it.
                if (foundLast != foundCurrent)
                {
                    AddSuggestionToSelections(vm);
                }
                else if (foundLast && foundCurrent)
                {
                    AddSuggestionToSelections(vm);
                    break;
                }
            }

            UpdateDisplayedSelectionCount();
            UpdateImagesInPhotoDetailsPaneAsync();
        }

        /// <summary>
        /// Marks the source item and every selected item for rejection. Each item's earlier mark is
        /// cleared first, and the loop ends as marking deselects each item.
        /// </summary>
        internal void RejectSelectedSuggestions(SuggestionItemViewModel sourceSuggestionVM)
        {
            if (sourceSuggestionVM is not null) AddSuggestionToSelections(sourceSuggestionVM);

            while (selectedSuggestions.Count > 0)
            {
                var suggestionItemViewModel = selectedSuggestions.FirstOrDefault();

                // Clear previous actions
                suggestionItemViewModel.ClearPreviousIntent();

                suggestionItemViewModel.IsMarkedForRejection = true;
                AddToSuggestionsWithFutureIntent(suggestionItemViewModel);
            }

            PhotoDetailsPaneViewModel.Clear();
        }

        /// <summary>
        /// Same marking pattern, for deletion; the delete happens only at commit.
        /// </summary>
        internal void DeleteSelectedFaces(SuggestionItemViewModel sourceSuggestionVM)
        {
            if (sourceSuggestionVM is not null) AddSuggestionToSelections(sourceSuggestionVM);

            while (selectedSuggestions.Count > 0)
            {
                var suggestionItemViewModel = selectedSuggestions.FirstOrDefault();

                // Clear previous actions
                suggestionItemViewModel.ClearPreviousIntent();

                suggestionItemViewModel.IsMarkedForDeletion = true;
                AddToSuggestionsWithFutureIntent(suggestionItemViewModel);
            }

            PhotoDetailsPaneViewModel.Clear();
        }

        /// <summary>
        /// Runs the thumbnail command on the thread pool with errors only logged, then rebuilds the
        /// whole view. The rebuild also clears the selection and any uncommitted marks.
        /// </summary>
        internal async Task RegenerateFaceThumbnails(SuggestionItemViewModel sourceSuggestionVM)
        {
            if (sourceSuggestionVM is not null) AddSuggestionToSelections(sourceSuggestionVM);
            var faceIds = selectedSuggestions.Select(f => f.Suggestion.FaceId).ToArray();

            await Task.Run(async () =>
            {
                try
                {
                    await CommandManager.Execute(new RegenerateFaceThumbnailCommand(faceIds));
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error regenerating face thumbnails!");
                }
            });

            await UpdateDisplayedPerson();
        }

        /// <summary>
        /// Same marking pattern, for acceptance.
        /// </summary>
        internal void ConfirmSuggestion(SuggestionItemViewModel sourceSuggestionVM)
        {
            if (sourceSuggestionVM is not null) AddSuggestionToSelections(sourceSuggestionVM);

            while (selectedSuggestions.Count > 0)
            {
                var suggestionItemViewModel = selectedSuggestions.FirstOrDefault();

                // Clear previous actions
                suggestionItemViewModel.ClearPreviousIntent();

                suggestionItemViewModel.IsMarkedForAcceptance = true;
                AddToSuggestionsWithFutureIntent(suggestionItemViewModel);
            }

            PhotoDetailsPaneViewModel.Clear();
        }

        /// <summary>
        /// Deselects the item and adds it to the marked set unless an item for the same suggestion
        /// id is already there. The check is by id, not by instance.
        /// </summary>
        private void AddToSuggestionsWithFutureIntent(SuggestionItemViewModel suggestionVM)
        {
            RemoveSuggestionFromSelections(suggestionVM);

            // check if we haven't already added this suggestionVM as an action with future intent
            if (!suggestionsWithIntendedActions.Any(vm => vm.Suggestion.Id == suggestionVM.Suggestion.Id))
                suggestionsWithIntendedActions.Add(suggestionVM);

            RaisePropertyChanged(nameof(AtLeastOneIntendedSuggestionAction));
        }

        /// <summary>
        /// Unmarks one item and clears its flags. It also sets the chooser's countPCCForAssign to 0
        /// when the chooser exists.
        /// </summary>
        private void RemoveFromSuggestionsWithFutureIntent(SuggestionItemViewModel suggestionVM)
        {
            suggestionsWithIntendedActions.Remove(suggestionVM);
            suggestionVM.ClearPreviousIntent();

            RaisePropertyChanged(nameof(AtLeastOneIntendedSuggestionAction));

            if (personChooserPaneViewModel is not null)
                personChooserPaneViewModel.countPCCForAssign = 0;
        }

        public async Task CommitIntendedActions()
        {
            // prevent multiple entrance because it's running twice, which causes issues.
            if (commitActionsEntrancyCount == 0)
            {
                // The counter is raised before the first await, so a second call made while this
                // one is awaiting sees it as nonzero and is skipped.
                try
                {
                    commitActionsEntrancyCount++;
                    await ExecuteCommitIntendedActions();
                }
                finally
                {
                    // Never drops below 0, even if the counter was changed elsewhere.
                    commitActionsEntrancyCount = Math.Max(commitActionsEntrancyCount - 1, 0);
                }
            }
            else
            {
                logger.Debug("Skipping processing because lock was taken");
            }
        }

        /// <summary>
        /// Builds one RespondToSuggestionsCommand from all marks, clears the marks, and may drop
        /// the page window first. After running the command, it either rebuilds the same context,
        /// advances to the next cluster, or returns to the person picker.
        /// </summary>
        private async Task ExecuteCommitIntendedActions()
        {
            logger.Debug("ExecuteCommitIntendedActions Starting");
            if (suggestionsWithIntendedActions.Count < 1)
                return;

            // Sizes are snapshotted before the command lowers any counts, so the finished cluster
            // keeps its original size for ordering.
            EnsureClusterSizeSnapshot();

            var newPersonNameModifications = new Dictionary<string, IList<long>>();
            // Items bound for another person are grouped by name. Three marked for one name and
            // one for another become two entries with three ids and one id. Both new and existing
            // people arrive here by name.
            foreach (var vm in suggestionsWithIntendedActions.Where(vm => vm.IsMarkedForAlternativePerson).ToList())
            {
                var newPersonNameToAssign = vm.NewPersonName;
                if (!newPersonNameModifications.TryGetValue(newPersonNameToAssign, out var modifiedSuggestionList))
                {
                    modifiedSuggestionList = new List<long>();
                    newPersonNameModifications.Add(newPersonNameToAssign, modifiedSuggestionList);
                }

                modifiedSuggestionList.Add(vm.Suggestion.Id);
            }

            // Accept, reject, delete and save-for-later id lists, plus the name groups, go into
            // one command.
            var responseCommand = new RespondToSuggestionsCommand(
                suggestionsWithIntendedActions.Where(vm => vm.IsMarkedForAcceptance).Select(vm => vm.Suggestion.Id)
                    .ToArray(),
                suggestionsWithIntendedActions.Where(vm => vm.IsMarkedForRejection).Select(vm => vm.Suggestion.Id)
                    .ToArray(),
                suggestionsWithIntendedActions.Where(vm => vm.IsMarkedForDeletion).Select(vm => vm.Suggestion.Id)
                    .ToArray(),
                suggestionsWithIntendedActions.Where(vm => vm.IsMarkedForSavingForLater)
                    .Select(vm => vm.Suggestion.Id)
                    .ToArray(),
                newPersonNameModifications);

            // Both counts are read before the marked set is cleared.
            var responsesBeingModified = suggestionsWithIntendedActions.Count;
            var currentCount = currentPersonSuggestionsViewWindow?.Count ?? 0;
            suggestionsWithIntendedActions.Clear();

            bool hasPagination = false;
            bool lastPageConsumed = false;
            // A full rebuild is chosen when the marks cover at least half the page (integer
            // division) and the cluster would not be left with exactly one suggestion. With 20 on
            // the page and 10 marked, 10 >= 10 passes; but if the cluster held 11, then 11 - 10 =
            // 1 blocks it. The page then updates item by item through the window handler.
            if ((responsesBeingModified >= currentCount / 2)
                && (currentPersonSuggestionsView is null
                    || currentPersonSuggestionsView.Count - responsesBeingModified != 1))
            {
                // The window is disposed before the command runs, so its removals raise no
                // per-item page updates; the context is rebuilt afterwards.
                ClearCurrentPersonSuggestionsViewWindow();
                hasPagination = true;
                // True when every suggestion in the cluster was answered, e.g. 12 marked in a
                // 12-item cluster. When the view is missing, the comparison is false.
                lastPageConsumed = responsesBeingModified >= currentPersonSuggestionsView?.Count;
            }

            await CommandManager.Execute(responseCommand);

            ClearSelectedSuggestions();
            PhotoDetailsPaneViewModel.Clear();
            recentlyUsedPeopleService.ClearTransientPeople();

            if (hasPagination)
            {
                // No pages left for the current context — advance to the next group so responses
                // (e.g. "Remove All Cluster Photos" or "Reject All") don't appear to no-op.
                if (lastPageConsumed)
                {
                    // The emptied page is cleared before the next cluster is looked for.
                    SuggestionViewModels.Clear();
                    var advanced = await TryAdvanceToNextSuggestionCluster();
                    if (!advanced)
                    {
                        // Nothing left anywhere, so the user goes back to the person picker.
                        await NordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsPersonPickerViewModel));
                    }
                }
                else
                {
                    // Suggestions remain in this cluster, so the same context is rebuilt from the
                    // updated data.
                    await UpdateDisplayedPerson();
                }
            }

            await RaisePropertyChanged(nameof(AtLeastOneIntendedSuggestionAction));
            logger.Debug("ExecuteCommitIntendedActions Completed");
        }

        /// <summary>
        /// Picks the next cluster after finishing one. The first ordered person, other than the
        /// finished one, whose snapshot size is no larger than the finished cluster's is taken.
        /// Failing that it moves to the lone group, rebuilding it if already there. Returns false
        /// when nothing is left to show.
        /// </summary>
        private async Task<bool> TryAdvanceToNextSuggestionCluster()
        {
            long? finishedPersonId = isLoneMode ? null : DisplayedPerson?.Id;
            // In lone mode there is no finished person, so the size limit stays at int.MaxValue
            // and the first ordered person qualifies.
            int finishedSize = int.MaxValue;
            if (finishedPersonId.HasValue)
                finishedSize = GetOriginalClusterSize(
                    finishedPersonId.Value,
                    DisplayedPerson?.SuggestionsCount ?? int.MaxValue);

            // Sizes are snapshotted again after the command, so people newly above one suggestion
            // get a size.
            EnsureClusterSizeSnapshot();

            // Example: with the finished size 12 and ordered sizes 15, 12 and 9, the person of
            // size 15 is skipped as larger, and the other 12-size person is chosen.
            var nextPerson = GetOrderedMultiSuggestionPeople()
                .FirstOrDefault(p =>
                    p.Id != finishedPersonId &&
                    GetOriginalClusterSize(p) <= finishedSize);

            if (nextPerson is not null)
            {
                logger.Debug("Advancing suggestions review to next person cluster: {name} ({count} suggestions, original size {origSize})",
                    nextPerson.Name, nextPerson.SuggestionsCount, GetOriginalClusterSize(nextPerson));
                isLoneMode = false;
                DisplayedPerson = nextPerson;
                await RaisePropertyChanged(nameof(IsLoneMode));
                await UpdateDisplayedPerson();
                return true;
            }

            bool hasLoneSuggestions = HasLoneSuggestions();
            if (hasLoneSuggestions)
            {
                // Already in lone mode: the group is rebuilt, and success means something is still
                // in it.
                if (isLoneMode)
                {
                    await UpdateDisplayedPerson();
                    return currentPersonSuggestionsView?.Count > 0;
                }

                logger.Debug("Advancing suggestions review to lone faces");
                isLoneMode = true;
                await RaisePropertyChanged(nameof(IsLoneMode));
                await UpdateDisplayedPerson();
                return currentPersonSuggestionsView?.Count > 0;
            }

            return false;
        }

        private bool HasLoneSuggestions()
        {
            if (NordetiaDataProvider?.People is null)
                return false;

            // A lone suggestion counts only for a named person with exactly one suggestion who
            // passes the name filter.
            return NordetiaDataProvider.People.Values.Any(p => p.SuggestionsCount == 1 && !string.IsNullOrEmpty(p.Name) && MatchesNameFilter(p));
        }

        private int GetOriginalClusterSize(TrackedPerson person)
            => GetOriginalClusterSize(person.Id, person.SuggestionsCount);

        /// <summary>
        /// Uses the snapshot size when one exists; otherwise the fallback, which for a person is
        /// their current count.
        /// </summary>
        private int GetOriginalClusterSize(long personId, int fallbackSize)
            => originalClusterSizes.TryGetValue(personId, out var size) ? size : fallbackSize;

        /// <summary>
        /// Only adds entries for named people above one suggestion, and never updates them. The
        /// first count seen sticks until ViewDisappearing clears the map.
        /// </summary>
        private void EnsureClusterSizeSnapshot()
        {
            if (NordetiaDataProvider?.People is null)
                return;

            foreach (var person in NordetiaDataProvider.People.Values)
            {
                if (person.SuggestionsCount > 1
                    && !string.IsNullOrEmpty(person.Name)
                    && !originalClusterSizes.ContainsKey(person.Id))
                {
                    originalClusterSizes[person.Id] = person.SuggestionsCount;
                }
            }
        }

        /// <summary>
        /// Display order of the multi-face clusters: named people matching the name filter with
        /// more than one current suggestion, by snapshot size descending, then by name. A person
        /// who falls to one suggestion leaves this list.
        /// </summary>
        private List<TrackedPerson> GetOrderedMultiSuggestionPeople()
        {
            if (NordetiaDataProvider?.People is null)
                return new List<TrackedPerson>();

            // Example: a person with snapshot 30 now down to 5 still sorts ahead of one with
            // snapshot 20 now at 18.
            return NordetiaDataProvider.People.Values
                .Where(p => p.SuggestionsCount > 1 && !string.IsNullOrEmpty(p.Name) && MatchesNameFilter(p))
                .OrderByDescending(GetOriginalClusterSize)
                .ThenBy(p => p.Name)
                .ToList();
        }

        /// <summary>
        /// Unnamed people never match a filter; the name test is a case-insensitive substring
        /// match. With no filter every person matches.
        /// </summary>
        private bool MatchesNameFilter(TrackedPerson person)
            => string.IsNullOrWhiteSpace(CurrentNameFilter)
               || (person.Name?.IndexOf(CurrentNameFilter, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;

        /// <summary>
        /// A null dialog result leaves the filter alone. An empty string still goes through and
        /// removes filtering, since MatchesNameFilter treats blank as no filter.
        /// </summary>
        private void PromptForNameFilter()
        {
            string newFilter = dialogService.ShowInputDialog(Strings.Suggested_FilterPromptMessage, Strings.Suggested_FilterPromptTitle, CurrentNameFilter ?? "");
            if (newFilter != null)
            {
                CurrentNameFilter = newFilter;
            }
        }

        /// <summary>
        /// Pending marks are offered for commit first, as on any navigation; Cancel keeps the old
        /// filter. Only the multi-suggestion clusters track a selected person, so the first
        /// matching person is shown; with none, the view falls back to the lone group.
        /// </summary>
        private async void OnNameFilterChanged(string newFilter)
        {
            // Cancel, or a commit that moved elsewhere, stops here and leaves the old filter
            // stored.
            if (!await PromptToApplyIntendedActions())
                return;

            WorkspaceState.FilterText = newFilter;
            await RaisePropertyChanged(nameof(CurrentNameFilter));

            // In lone mode the view stays in lone mode under the new filter, even if that group is
            // now empty.
            if (!isLoneMode)
            {
                // The snapshot is refreshed before the filtered order is read.
                EnsureClusterSizeSnapshot();
                var people = GetOrderedMultiSuggestionPeople();
                if (people.Count > 0)
                    DisplayedPerson = people[0];
                else
                    isLoneMode = true;
            }

            displayedPageNumber = 0;
            await RaisePropertyChanged(nameof(IsLoneMode));
            await UpdateDisplayedPerson();
        }

        /// <summary>
        /// Syncs the <see cref="selectedClusterInfo"/> from the current
        /// <see cref="isLoneMode"/> / <see cref="DisplayedPerson"/> state.
        /// Called after every navigation so it is always consistent with what
        /// the UI is rendering.
        /// </summary>
        private void SyncSelectedClusterFromCurrentDisplay()
        {
            // The lone group has no place in the person list, so the cluster info is cleared.
            if (isLoneMode)
            {
                selectedClusterInfo.Clear();
                return;
            }

            if (DisplayedPerson is null)
                return; // e.g., during picker mode or before an initial selection

            var people = GetOrderedMultiSuggestionPeople();
            int idx = people.FindIndex(p => p.Id == DisplayedPerson.Id);
            // A person missing from the ordered list, e.g. filtered out or down to one suggestion,
            // leaves the previous info in place.
            if (idx < 0)
                return;

            // Neighbour ids are null at the ends. In a list of four at index 3, next is null and
            // previous is the person at index 2.
            long? nextId = idx < people.Count - 1 ? people[idx + 1].Id : (long?)null;
            long? prevId = idx > 0 ? people[idx - 1].Id : (long?)null;
            selectedClusterInfo.Update(idx, DisplayedPerson.Id, nextId, prevId);
        }

        /// <summary>
        /// Refreshes the snapshot and cluster info, then raises the four properties that show the
        /// cluster position.
        /// </summary>
        private async Task RaiseClusterNavigationProperties()
        {
            EnsureClusterSizeSnapshot();
            SyncSelectedClusterFromCurrentDisplay();
            await RaisePropertyChanged(nameof(CurrentClusterDisplayIndex));
            await RaisePropertyChanged(nameof(TotalClustersCount));
            await RaisePropertyChanged(nameof(JumpToClusterInputText));
            await RaisePropertyChanged(nameof(IsDisplayingCarouselNavigationArrows));
        }

        /// <summary>
        /// Takes a zero-based index in which the lone group, when present, sits right after the
        /// last person. With three people and lone suggestions, 0 to 2 pick a person and 3 picks
        /// the lone group; any other index is ignored.
        /// </summary>
        public async Task JumpToCluster(int index)
        {
            if (!await PromptToApplyIntendedActions())
                return;

            EnsureClusterSizeSnapshot();

            var people = GetOrderedMultiSuggestionPeople();
            bool hasLones = HasLoneSuggestions();
            int lastIndex = hasLones ? people.Count : people.Count - 1;

            if (index < 0 || index > lastIndex)
                return;

            if (hasLones && index == people.Count)
            {
                isLoneMode = true;
            }
            else
            {
                isLoneMode = false;
                DisplayedPerson = people[index];
            }

            displayedPageNumber = 0;
            // Note: SyncSelectedClusterFromCurrentDisplay() is called inside RaiseClusterNavigationProperties(),
            // which is triggered by UpdateDisplayedPerson(), so the cluster info will be updated there.
            await RaisePropertyChanged(nameof(IsLoneMode));
            await UpdateDisplayedPerson();
            // Transient people from the previous cluster are forgotten after every navigation.
            recentlyUsedPeopleService.ClearTransientPeople();
        }

        /// <summary>
        /// Moves forward through the order: each person, then the lone group if present, then back
        /// to the first person. From the lone group it goes to the first person, or stays put when
        /// there are no people.
        /// </summary>
        private async Task DisplayNextPerson()
        {
            if (!await PromptToApplyIntendedActions())
                return;

            EnsureClusterSizeSnapshot();

            var people = GetOrderedMultiSuggestionPeople();
            bool hasLones = HasLoneSuggestions();

            if (isLoneMode)
            {
                if (people.Count == 0)
                    return;

                isLoneMode = false;
                DisplayedPerson = people[0];
            }
            else
            {
                // Prefers the cached cluster index and otherwise searches for the displayed
                // person. A person who is not found counts as index 0.
                int idx = selectedClusterInfo.Index ?? people.FindIndex(p => p.Id == DisplayedPerson?.Id);
                if (idx < 0)
                    idx = 0;

                // With people A, B and C plus a lone group, C moves to the lone group; without a
                // lone group, C wraps round to A.
                if (idx < people.Count - 1)
                {
                    isLoneMode = false;
                    DisplayedPerson = people[idx + 1];
                }
                else if (hasLones)
                {
                    isLoneMode = true;
                }
                else if (people.Count > 0)
                {
                    isLoneMode = false;
                    DisplayedPerson = people[0];
                }
                else
                {
                    return;
                }
            }

            displayedPageNumber = 0;
            await RaisePropertyChanged(nameof(IsLoneMode));
            await UpdateDisplayedPerson();
            recentlyUsedPeopleService.ClearTransientPeople();
        }

        /// <summary>
        /// Mirror of DisplayNextPerson, moving backward: the lone group goes to the last person,
        /// and the first person goes to the lone group, or wraps round to the last person.
        /// </summary>
        private async Task DisplayPreviousPerson()
        {
            if (!await PromptToApplyIntendedActions())
                return;

            EnsureClusterSizeSnapshot();

            var people = GetOrderedMultiSuggestionPeople();
            bool hasLones = HasLoneSuggestions();

            if (isLoneMode)
            {
                if (people.Count == 0)
                    return;

                isLoneMode = false;
                DisplayedPerson = people[people.Count - 1];
            }
            else
            {
                // No correction for a missing person here: an index of -1 fails the idx > 0 test,
                // so the lone group or the last person is shown.
                int idx = selectedClusterInfo.Index ?? people.FindIndex(p => p.Id == DisplayedPerson?.Id);

                if (idx > 0)
                {
                    isLoneMode = false;
                    DisplayedPerson = people[idx - 1];
                }
                else if (hasLones)
                {
                    isLoneMode = true;
                }
                else if (people.Count > 0)
                {
                    isLoneMode = false;
                    DisplayedPerson = people[people.Count - 1];
                }
                else
                {
                    return;
                }
            }

            displayedPageNumber = 0;
            await RaisePropertyChanged(nameof(IsLoneMode));
            await UpdateDisplayedPerson();
            recentlyUsedPeopleService.ClearTransientPeople();
        }

        /// <summary>
        /// First means the first ordered person, or the lone group when no person cluster exists;
        /// with neither, nothing changes.
        /// </summary>
        private async Task DisplayFirstPerson()
        {
            if (!await PromptToApplyIntendedActions())
                return;

            EnsureClusterSizeSnapshot();

            var people = GetOrderedMultiSuggestionPeople();
            if (people.Count > 0)
            {
                isLoneMode = false;
                DisplayedPerson = people[0];
            }
            else if (HasLoneSuggestions())
            {
                isLoneMode = true;
            }
            else
            {
                return;
            }

            displayedPageNumber = 0;
            await RaisePropertyChanged(nameof(IsLoneMode));
            await UpdateDisplayedPerson();
            recentlyUsedPeopleService.ClearTransientPeople();
        }

        /// <summary>
        /// Last means the lone group whenever it exists, otherwise the last ordered person.
        /// </summary>
        private async Task DisplayLastPerson()
        {
            if (!await PromptToApplyIntendedActions())
                return;

            EnsureClusterSizeSnapshot();

            var people = GetOrderedMultiSuggestionPeople();
            if (HasLoneSuggestions())
            {
                isLoneMode = true;
            }
            else if (people.Count > 0)
            {
                isLoneMode = false;
                DisplayedPerson = people[people.Count - 1];
            }
            else
            {
                return;
            }

            displayedPageNumber = 0;
            await RaisePropertyChanged(nameof(IsLoneMode));
            await UpdateDisplayedPerson();
            recentlyUsedPeopleService.ClearTransientPeople();
        }

        /// <summary>
        /// Unmarks every marked item one by one and then drops the selection and transient people.
        /// Nothing is written to the database.
        /// </summary>
        private void ResetIntendedActions()
        {
            // revert all actions
            while (suggestionsWithIntendedActions.Count > 0)
            {
                var vm = suggestionsWithIntendedActions.FirstOrDefault();
                vm.ClearPreviousIntent(); // i.e. remove -> keep
                RemoveFromSuggestionsWithFutureIntent(vm);
            }

            ClearSelectedSuggestions();
            recentlyUsedPeopleService.ClearTransientPeople();
        }

        /// <summary>
        /// With nothing selected, every unmarked displayed item is selected first, so the chooser
        /// then assigns all of them.
        /// </summary>
        private void AssignAnotherToRemainingSuggestions()
        {
            if (selectedSuggestions.Count == 0)
            {
                // implicit request to perform action on suggestions with NO associated action
                SelectSuggestionsWithNoIntendedAction();
            }

            DisplayPersonChooser(/*sourceSuggestionVM: */null);
        }

        /// <summary>
        /// Same implicit selection, for rejection.
        /// </summary>
        private void MarkRemainingSuggestionsAsRejected()
        {
            if (selectedSuggestions.Count == 0)
            {
                // implicit request to perform action on suggestions with NO associated action
                SelectSuggestionsWithNoIntendedAction();
            }

            RejectSelectedSuggestions( /*sourceSuggestionVM: */null);
        }

        /// <summary>
        /// Confirming uses its own selection step, which can reach beyond the current page and can
        /// be cancelled.
        /// </summary>
        private void MarkRemainingSuggestionsAsAccepted()
        {
            if (selectedSuggestions.Count == 0)
            {
                // implicit request to perform action on suggestions with NO associated action
                if (!TrySelectRemainingSuggestionsForConfirm()) return;
            }

            ConfirmSuggestion( /*sourceSuggestionVM: */null);
        }

        /// <summary>
        /// Selects all suggestions in the current cluster that still lack an intended action.
        /// When paging is active, prompts the user to confirm the full contextual bulk action.
        /// Returns <c>false</c> when the user cancels the prompt.
        /// </summary>
        private bool TrySelectRemainingSuggestionsForConfirm()
        {
            // Displayed items without any response, compared below with the cluster-wide count.
            var displayedWithoutIntent = SuggestionViewModels.Count(vm => !vm.IsResponseProvided);
            var idsWithIntent = new HashSet<long>(
                suggestionsWithIntendedActions.Select(vm => vm.Suggestion.Id));

            // Counts cluster items whose id is not in the marked set. Without a view, the
            // displayed count stands in.
            int totalRemainingInCluster = 0;
            if (currentPersonSuggestionsView is not null)
            {
                foreach (var suggestion in currentPersonSuggestionsView)
                {
                    if (!idsWithIntent.Contains(suggestion.Id))
                        totalRemainingInCluster++;
                }
            }
            else
            {
                totalRemainingInCluster = displayedWithoutIntent;
            }

            // The dialog appears only when the cluster spans several pages and unmarked items
            // exist off this page. With 20 shown and 45 unmarked in the cluster, it names 20 and
            // 45.
            if (IsDisplayingMoreButton && totalRemainingInCluster > displayedWithoutIntent)
            {
                var result = dialogService.ConfirmDialogYesNoCancel(
                    string.Format(Strings.Suggestions_ConfirmPaged_Body, displayedWithoutIntent, totalRemainingInCluster),
                    Strings.Suggestions_ConfirmPaged_Title);

                if (result == DialogResult.Cancel)
                    return false;

                // Yes selects every unmarked item in the cluster; No selects only this page.
                if (result == DialogResult.Yes)
                    SelectAllRemainingSuggestionsInCluster();
                else
                    SelectSuggestionsWithNoIntendedAction();
            }
            else
            {
                SelectSuggestionsWithNoIntendedAction();
            }

            // Also false when nothing was left to select, so no empty confirm is queued.
            return selectedSuggestions.Count > 0;
        }

        /// <summary>
        /// Selects every item in the cluster view that has no response yet, building view models
        /// for off-page items so they can be marked.
        /// </summary>
        private void SelectAllRemainingSuggestionsInCluster()
        {
            if (currentPersonSuggestionsView is null)
            {
                SelectSuggestionsWithNoIntendedAction();
                return;
            }

            foreach (var suggestion in currentPersonSuggestionsView)
            {
                // A suggestion with no face yields null and is skipped.
                var vm = GetOrCreateSuggestionViewModel(suggestion);
                if (vm is not null && !vm.IsResponseProvided)
                    AddSuggestionToSelections(vm);
            }

            UpdateDisplayedSelectionCount();
        }

        /// <summary>
        /// Finds a suggestion's view model on the page, then in the cache, and only then builds
        /// one.
        /// </summary>
        private SuggestionItemViewModel GetOrCreateSuggestionViewModel(TrackedSuggestion suggestion)
        {
            var existing = SuggestionViewModels.FirstOrDefault(vm => vm.Suggestion.Id == suggestion.Id);
            if (existing is not null)
                return existing;

            if (cachedSuggestionViewModels.TryGetValue(suggestion.Id, out var cached))
                return cached;

            var created = CreateNewSuggestionItem(suggestion);
            if (created is null)
                return null;

            created.SuggestedPersonName = GetSuggestedPersonNameForDisplay(suggestion);
            // The new item is cached, so it keeps its mark when PopulateSuggestions carries marks
            // forward.
            cachedSuggestionViewModels[suggestion.Id] = created;
            // Initialization runs in the background without being awaited, as in
            // GetCachedSuggestionViewModel.
            _ = Task.Run(() => created.Initialize());
            return created;
        }

        /// <summary>
        /// Only the displayed page is scanned; items already responded to are left out.
        /// </summary>
        private void SelectSuggestionsWithNoIntendedAction()
        {
            // otherwise, implicitly select suggestions with no intended action; this assumes user intended to apply the intended action to all remaining faces
            foreach (var vm in SuggestionViewModels)
            {
                if (!vm.IsResponseProvided)
                {
                    AddSuggestionToSelections(vm);
                }
            }

            UpdateDisplayedSelectionCount();
        }

        /// <summary>
        /// Collects the first file of each selected item's image and opens the photo viewer with
        /// them, noting the item's face per image. Returns without navigating when nothing was
        /// found.
        /// </summary>
        public async void DisplaySelectedInPhotoViewer()
        {
            IList<ImageFile> imageFiles = new List<ImageFile>();
            Dictionary<long, long> selectedFaceIds = new Dictionary<long, long>();

            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var suggestionVM in selectedSuggestions)
                {
                    var nordetiaImage = await nordetiaImageService.GetNordetiaImageFiles(suggestionVM.Suggestion.NordetiaImageId);
                    var imageFile = nordetiaImage.ImageFiles.FirstOrDefault();
                    // TryAdd keeps only the first face per image id, so two selected faces in one
                    // photo open that photo once.
                    if (imageFile is not null && selectedFaceIds.TryAdd(imageFile.NordetiaImageId, suggestionVM.Suggestion.FaceId))
                    {
                        imageFiles.Add(nordetiaImage.ImageFiles.FirstOrDefault());
                    }
                }
            }

            // fail if no images to display
            if (!imageFiles.Any()) return;

            PhotoViewerViewModelParams photoViewerParameters =
                new PhotoViewerViewModelParams {ImageFiles = imageFiles, SelectedFaceIds = selectedFaceIds};

            // hand off to photo viewer
            await NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(photoViewerParameters);
        }

        /// <summary>
        /// The source item joins the selection before the viewer opens.
        /// </summary>
        internal void OpenSelectedInPhotoViewer(SuggestionItemViewModel sourceSuggestionVM)
        {
            if (sourceSuggestionVM is not null) AddSuggestionToSelections(sourceSuggestionVM);

            DisplaySelectedInPhotoViewer();
        }

        /// <summary>
        /// Pushes the selection count to the chooser when it exists, then raises every
        /// selection-dependent text, tooltip and flag.
        /// </summary>
        private void UpdateDisplayedSelectionCount()
        {
            // The row count is recomputed only on this branch, when the chooser exists.
            if (PersonChooserPaneViewModel is not null)
            {
                PersonChooserPaneViewModel.SelectionCount = selectedSuggestions.Count;
                UpdateFilledRows();
            }

            RaisePropertyChanged(nameof(SelectedSuggestionsCount));
            RaisePropertyChanged(nameof(IsSelectionActive));

            RaisePropertyChanged(nameof(ConfirmButtonText));
            RaisePropertyChanged(nameof(RejectButtonText));
            RaisePropertyChanged(nameof(SaveForLaterButtonText));
            RaisePropertyChanged(nameof(AssignAnotherButtonText));
            RaisePropertyChanged(nameof(DeleteButtonText));
            RaisePropertyChanged(nameof(ConfirmButtonToolTip));
            RaisePropertyChanged(nameof(RejectButtonToolTip));
            RaisePropertyChanged(nameof(SaveForLaterButtonToolTip));
            RaisePropertyChanged(nameof(AssignAnotherButtonToolTip));
            RaisePropertyChanged(nameof(DeleteButtonToolTip));
            RaisePropertyChanged(nameof(IsResetButtonVisible));
            RaisePropertyChanged(nameof(ResetButtonText));
        }

        /// <summary>
        /// Rounds up: 23 items at 5 per row fill 5 rows, and 20 items fill 4. An empty page or a
        /// zero row width leaves the old value.
        /// </summary>
        private void UpdateFilledRows()
        {
            if (SuggestionViewModels.Count > 0 && facesByRow > 0)
            {
                if (SuggestionViewModels.Count % facesByRow is not 0)
                    filledRows = (SuggestionViewModels.Count / facesByRow) + 1;
                else filledRows = SuggestionViewModels.Count / facesByRow;
            }
        }

        /// <summary>
        /// Same implicit selection, for deletion.
        /// </summary>
        private void MarkRemainingFacesAsDeleted()
        {
            if (selectedSuggestions.Count == 0)
            {
                // implicit request to perform action on suggestions with NO associated action
                SelectSuggestionsWithNoIntendedAction();
            }

            DeleteSelectedFaces( /*sourceFaceItemViewModel: */null);
        }

        /// <summary>
        /// Asks for confirmation, runs the service with a 0.65 threshold, reports the number
        /// assigned, and rebuilds the view. The rebuild drops the selection and uncommitted marks.
        /// Errors are logged and shown in an error dialog.
        /// </summary>
        private async Task AutoAssignFromMetadata()
        {
            logger.Info("AutoAssignFromMetadata started");

            var confirmResult = dialogService.ConfirmDialogYesNo(
                Strings.Suggested_AutoAssignFromMetadata_Body,
                Strings.Suggested_AutoAssignFromMetadata_Title);

            // Anything but Yes cancels without calling the service.
            if (confirmResult != DialogResult.Yes)
            {
                logger.Debug("AutoAssignFromMetadata cancelled by user");
                return;
            }

            try
            {
                // Run the generator with 65% threshold
                int assignedCount = await suggestionService.AutoAssignFromMetadataAsync(0.65);

                logger.Info("AutoAssignFromMetadata completed. Assigned {count} suggestions.", assignedCount);

                // Zero assigned gets its own no-matches message rather than a count of 0.
                if (assignedCount > 0)
                {
                    dialogService.InformationDialog(
                        string.Format(Strings.Suggested_AutoAssignFromMetadata_Success, assignedCount),
                        Strings.Suggested_AutoAssignFromMetadata_Title);
                }
                else
                {
                    dialogService.InformationDialog(
                        Strings.Suggested_AutoAssignFromMetadata_NoMatches,
                        Strings.Suggested_AutoAssignFromMetadata_Title);
                }

                // Refresh the view to show updated suggestion counts
                await UpdateDisplayedPerson();
            }
            catch (Exception ex)
            {
                // After an error, the view is not rebuilt.
                logger.Error(ex, "Error during AutoAssignFromMetadata");
                dialogService.ErrorDialog(
                    Strings.Suggested_AutoAssignFromMetadata_Error,
                    Strings.Suggested_AutoAssignFromMetadata_Title);
            }
        }


        /// <summary>
        /// Moves a single selection one step through the grid. With nothing selected, it starts
        /// one: Up or Left selects the last item, Down or Right the first. With more than one item
        /// selected, nothing happens.
        /// </summary>
        private void MoveSelectionToAnotherFace(FaceSelectionDirection key)
        {
            if (key is FaceSelectionDirection.Up or FaceSelectionDirection.Down)
            {
                // Vertical moves also need at least two filled rows; the index is worked out by
                // FaceSelection.VerticalFaceSelection from the row width and row count.
                if (SuggestionViewModels.Count > 1 && selectedSuggestions.Count == 1 && filledRows > 1)
                {
                    var currentFaceIndex = FindSelectedFaceIndex();
                    var nextFaceIndex = FaceSelection.VerticalFaceSelection(key, SuggestionViewModels.Count,
                        facesByRow, filledRows, currentFaceIndex);
                    RemoveSuggestionFromSelections(SuggestionViewModels[currentFaceIndex]);
                    ToggleSelection(SuggestionViewModels[nextFaceIndex]);
                }
                else if (SuggestionViewModels.Count > 0 && selectedSuggestions.Count == 0)
                    if (key is FaceSelectionDirection.Up)
                        ToggleSelection(SuggestionViewModels[SuggestionViewModels.Count - 1]);
                    else ToggleSelection(SuggestionViewModels[0]);
            }
            else
            {
                // Horizontal moves need two or more items and exactly one selected.
                if (SuggestionViewModels.Count > 1 && selectedSuggestions.Count == 1)
                {
                    var currentFaceIndex = FindSelectedFaceIndex();
                    var nextFaceIndex = FaceSelection.HorizontalFaceSelection(key, SuggestionViewModels.Count,
                        currentFaceIndex);
                    RemoveSuggestionFromSelections(SuggestionViewModels[currentFaceIndex]);
                    ToggleSelection(SuggestionViewModels[nextFaceIndex]);
                }
                else if (SuggestionViewModels.Count > 0 && selectedSuggestions.Count == 0)
                    if (key is FaceSelectionDirection.Left)
                        ToggleSelection(SuggestionViewModels[SuggestionViewModels.Count - 1]);
                    else ToggleSelection(SuggestionViewModels[0]);
            }
        }

        /// <summary>
        /// Returns the position of the first selected item. It also returns 0 when none is
        /// selected, so callers cannot tell that case from item 0 being selected.
        /// </summary>
        private int FindSelectedFaceIndex()
        {
            int index = 0;
            foreach (var viewModel in SuggestionViewModels)
            {
                if (viewModel.Selected)
                {
                    return index;
                }

                index++;
            }

            return 0;
        }

        /// <summary>
        /// Total suggestions in the current cluster, or 0 with no view.
        /// </summary>
        internal long GetContextualTotalSuggestionsCount()
        {
            return currentPersonSuggestionsView is null ? 0 : currentPersonSuggestionsView.Count;
        }

        #region Queue Commit Intents and User Actions

        /// <summary>
        /// Only flags each marked item as processing and completes at once. The actual commit runs
        /// through CommitIntendedActionsCommand.
        /// </summary>
        private Task BeginCommitIntendedActions()
        {
            logger.Debug("Begin Commit changes on {items} items", suggestionsWithIntendedActions.Count);

            foreach (var vm in suggestionsWithIntendedActions)
            {
                vm.IsProcessingAction = true;
            }

            return Task.FromResult(0);
        }

        #endregion Queue Commit Intents and User Actions

        #region Abstract/Virtual Method Implementations

        /// <summary>
        /// Leaving the workspace goes through the same commit prompt; Cancel keeps the user here.
        /// </summary>
        public override async Task<bool> IsValidStateForNavigation()
        {
            return await PromptToApplyIntendedActions();
        }

        #endregion Abstract/Virtual Method Implementations

        /// <summary>
        /// Moves to the next page, wrapping from the last page to the first. It does nothing when
        /// the cluster fits on one page, and stays put if the commit prompt is cancelled.
        /// </summary>
        private async Task DisplayMoreNextSuggestionsForContext()
        {
            if (MaxSuggestionDisplay >= currentPersonSuggestionsView.Count) return;

            // Set before the prompt, so the replacing state already shows while the dialog is
            // open.
            IsReplacingDisplayedSuggestionsPage = true;
            if (!await PromptToApplyIntendedActions())
            {
                IsReplacingDisplayedSuggestionsPage = false;
                return;
            }

            // perform a wrap around
            int maxDisplayablePages = (currentPersonSuggestionsView.Count - 1) / MaxSuggestionDisplay + 1;
            // Page count is a rounded-up division: 45 items at 20 per page gives 44 / 20 + 1 = 3
            // pages. From page 2, next wraps to page 0.
            if (displayedPageNumber + 1 >= maxDisplayablePages) displayedPageNumber = 0;
            else displayedPageNumber++;

            InitializeCurrentPersonSuggestionViewWindow();
            await PopulateSuggestions();
            IsReplacingDisplayedSuggestionsPage = false;
            UpdateFilledRows();
        }

        /// <summary>
        /// Moves to the previous page, wrapping from the first page to the last, with the same
        /// guards as the next-page method.
        /// </summary>
        private async Task DisplayMorePreviousSuggestionsForContext()
        {
            if (MaxSuggestionDisplay >= currentPersonSuggestionsView.Count) return;

            IsReplacingDisplayedSuggestionsPage = true;
            if (!await PromptToApplyIntendedActions())
            {
                IsReplacingDisplayedSuggestionsPage = false;
                return;
            }

            // perform a wrap around
            int maxDisplayablePages = (currentPersonSuggestionsView.Count - 1) / MaxSuggestionDisplay + 1;
            // From page 0 with 3 pages, previous wraps to page 2.
            if (displayedPageNumber - 1 < 0) displayedPageNumber = maxDisplayablePages - 1;
            else displayedPageNumber--;

            // InitializeCurrentPersonSuggestionViewWindow may still move the chosen page.
            InitializeCurrentPersonSuggestionViewWindow();
            await PopulateSuggestions();
            IsReplacingDisplayedSuggestionsPage = false;
            UpdateFilledRows();
        }

        /// <summary>
        /// Awaited inside the read-only scope, so the scope covers the whole lookup.
        /// </summary>
        public async Task<Thumbnail> GetThumbnailAsync(long thumbnailId)
        {
            using (DbContextScopeFactory.CreateReadOnly())
            {
                return await thumbnailService.FindAsync(thumbnailId);
            }
        }

        #region Paging and Collage State

        /// <summary>
        /// One logger shared by every instance of this class.
        /// </summary>
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One-based position of the first displayed item within the cluster, or 0 when the page is
        /// empty: page 2 at 20 per page gives 41.
        /// </summary>
        internal long GetContextualDisplayStartIndex() =>
            SuggestionViewModels.Any() ? (displayedPageNumber * MaxSuggestionDisplay) + 1 : 0;

        /// <summary>
        /// Last displayed position, equal to the start plus the item count minus one: 41 with 5
        /// items shown gives 45.
        /// </summary>
        internal long GetContextualDisplayEndIndex() =>
            GetContextualDisplayStartIndex() +
            (SuggestionViewModels.Count > 0 ? (SuggestionViewModels.Count - 1) : 0);

        #endregion Paging and Collage State

        #endregion Collection View Management
    }
}
