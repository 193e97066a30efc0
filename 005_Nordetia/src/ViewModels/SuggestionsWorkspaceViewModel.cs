/*
 * Holds the bindable state for a workspace that shows face suggestions, selectable suggestion
 * items, a person chooser and a photo details pane. Most display flags are not stored; they are
 * computed on each read from isActive, the item collection, two people views, the suggestion view
 * and the license manager, and those flags read false while isActive is false. Setters that change
 * an input to those flags also raise change notifications for the dependent flags, so bound views
 * re-read them. Commands are built lazily on first access and cached in private fields. Changing
 * MaxSuggestionDisplay while active blocks the caller until RefreshSuggestionsAsync completes.
 */
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public partial class SuggestionsWorkspaceViewModel : WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>, IPhotoDetailsPaneParent, ICommonFaceItemParentViewModel
    {
        #region Events (and Subscriptions)
        /// <summary>
        /// The messenger holds the subscription through this token, so the token must stay
        /// referenced for as long as messages should arrive.
        /// </summary>
        private MvxSubscriptionToken subscriptionToken;
        private readonly IMvxMessenger messenger;
        #endregion

        #region Fields

        /// <summary>
        /// Static, so one logger is shared by every instance of the workspace.
        /// </summary>
        private static ILogger Logger;
        private bool isActive;
        private PersonChooserViewModel _personChooserViewModel;
        private PhotoDetailsPaneBaseViewModel photoDetailsPane;
        private bool personChooserShown;
        private readonly ILicenseManagerService licenseManager;
        private IMvxViewModelLoader _vmLoader;
        /// <summary>
        /// An initial and maximum count of 1 admits one holder at a time, giving a mutual-exclusion
        /// lock that, unlike lock, can be awaited.
        /// </summary>
        private readonly SemaphoreSlim updateLock = new SemaphoreSlim(1, 1);
        private SuggestionsPeopleCountPaneViewModel peopleCountPane;
        private IDialogService _dialogService;
        private readonly IPlatformServices _platformServices;
        private IFaceService _faceService;
        private INordetiaImageService _nordetiaImageService;
        private IThumbnailService thumbnailService;
        private ILibraryService libraryService;
        private IRecentlyUsedPeopleService _recentlyUsedPeopleService;
        private IPopularPeopleService popularPeopleService;
        private bool navigateToSettingsPrompt;
        private bool singleSuggestionMode;
        /// <summary>
        /// Read without a null check by IsDisplayingDefaultEmptyMessage and
        /// IsDisplayingCarouselNavigationArrows, so it must be assigned before isActive turns true
        /// or those getters throw.
        /// </summary>
        private EntityCollectionView<TrackedPerson> peopleView;
        private EntityCollectionView<TrackedSuggestion> _suggestionsCollectionView;
        private EntityCollectionViewWindow<TrackedSuggestion> _suggestionsViewWindow;
        /// <summary>
        /// Also read without a null check by IsDisplayingDefaultEmptyMessage,
        /// IsDisplayingCarouselNavigationArrows and
        /// IsReplacingDisplayedPeopleWithSingleSuggestions, while IsDisplayingMoreButton guards it
        /// with ?.
        /// </summary>
        private EntityCollectionView<TrackedPerson> _peopleView;
        private EntityCollectionViewWindow<TrackedPerson> _peopleViewWindow;
        private bool replacingSingleSuggestions;
        /// <summary>
        /// Exposed read-only through ActualSuggestionsCount.
        /// </summary>
        private int suggestionTotal = 0;
        private int currentPage = 0;
        private Dictionary<string, int> _personSuggestionCounts = [];
        private SelectedClusterInfo selectedClusterInfo = null;
        private SuggestionItemViewModel _lastSelectedSuggestion = null;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly MvxObservableCollection<SuggestionItemViewModel> suggestionItems = [];
        private ISet<SuggestionItemViewModel> _selectedSuggestions = new HashSet<SuggestionItemViewModel>();
        /// <summary>
        /// A set, so adding the same item twice leaves one entry;
        /// AtLeastOneIntendedSuggestionAction is true whenever it holds at least one.
        /// </summary>
        private ISet<SuggestionItemViewModel> _pendingSuggestions = new HashSet<SuggestionItemViewModel>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool imageDetailsVisible = false;
        public int facesByRow = 0;
        /// <summary>
        /// Initialized from PhotoDetailsPaneBaseViewModel.rowsByCluster when the instance is
        /// created.
        /// </summary>
        public int rowsByCluster = PhotoDetailsPaneBaseViewModel.rowsByCluster;
        private int rowCount;
        private IDictionary<long, SuggestionItemViewModel> suggestionsById;
        private object syncRoot;
        #endregion

        #region Observable properties

        public PersonChooserViewModel PersonChooserPaneViewModel
        {
            get
            {
                return _personChooserViewModel;
            }

            private set
            {
                // SetProperty raises PropertyChanged only when the new value differs from the
                // stored one.
                SetProperty(ref _personChooserViewModel, value);
            }
        }

        public PhotoDetailsPaneBaseViewModel PhotoDetailsPaneViewModel
        {
            get
            {
                return photoDetailsPane;
            }

            set
            {
                SetProperty(ref photoDetailsPane, value);
            }
        }

        public MvxObservableCollection<SuggestionItemViewModel> SuggestionViewModels
        {
            get
            {
                return suggestionItems;
            }
        }

        public bool ImageDetailsPaneVisible
        {
            get
            {
                return imageDetailsVisible;
            }

            // Assigns the field directly without raising PropertyChanged, so bound views learn of
            // a change only if something else notifies them.
            private set
            {
                imageDetailsVisible = value;
            }
        }

        public uint MaxAllowedPeople
        {
            get
            {
                // Read from the license manager on every access, with no cached copy.
                return licenseManager.MaxIdPeopleAllowed;
            }
        }

        public int ActualSuggestionsCount
        {
            get
            {
                return suggestionTotal;
            }
        }


        public bool PersonChooserVisible
        {
            get
            {
                return personChooserShown;
            }

            set
            {
                // The extra notification is needed because IsDisplayingResetAndCommitButton reads
                // PersonChooserVisible; it is raised even when SetProperty found the value
                // unchanged.
                SetProperty(ref personChooserShown, value);
                RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButton));
            }
        }

        public bool IsNavigateToSettingsPromptDisplayed
        {
            get
            {
                return navigateToSettingsPrompt;
            }

            set
            {
                // Each of the four flags raised below reads this prompt flag, so each needs a
                // fresh notification.
                SetProperty(ref navigateToSettingsPrompt, value);
                RaisePropertyChanged(nameof(IsEmptyFacesMessageDisplayed));
                RaisePropertyChanged(nameof(IsDisplayingDefaultEmptyMessage));
                RaisePropertyChanged(nameof(IsDisplayingAnyFaces));
                RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButton));

                // The null-conditional calls skip the count pane when none is assigned; otherwise
                // the pane is hidden while the prompt shows and shown again when it clears.
                if (value)
                {
                    peopleCountPane?.MakeInvisible();
                }
                else
                {
                    peopleCountPane?.MakeVisible();
                }
            }
        }

        public bool IsDisplayingPeopleWithSingleSuggestion
        {
            get
            {
                return singleSuggestionMode;
            }

            set
            {
                // These three flags read singleSuggestionMode, directly or through another flag,
                // so each is re-raised after the change.
                SetProperty(ref singleSuggestionMode, value);
                RaisePropertyChanged(nameof(IsDisplayingDefaultEmptyMessage));
                RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButton));
                RaisePropertyChanged(nameof(IsDisplayingCompletedPersonPrompt));
            }
        }
        
        private bool AtLeastOneFace
        {
            get
            {
                // Example: active, 3 faces and the prompt hidden gives true; the same with the
                // prompt shown gives false.
                return isActive && NordetiaDataProvider.Faces.Count > 0 && !IsNavigateToSettingsPromptDisplayed;
            }
        }

        public bool IsEmptyFacesMessageDisplayed
        {
            get
            {
                // Since AtLeastOneFace already excludes the prompt case, this is true only when
                // active with zero faces and no prompt; with 3 faces it is false.
                return isActive && !AtLeastOneFace && !IsNavigateToSettingsPromptDisplayed;
            }
        }

        public bool IsDisplayingDefaultEmptyMessage
        {
            get
            {
                // Example: active, 5 faces, prompt hidden and both people views at 0 gives true;
                // if either view holds a person it is false.
                return isActive && !IsEmptyFacesMessageDisplayed && !IsNavigateToSettingsPromptDisplayed && _peopleView.Count <= 0 && peopleView.Count <= 0;
            }
        }

        public bool IsDisplayingDefaultEmptyMessageAndHasActiveFilter
        {
            get
            {
                return isActive && IsDisplayingDefaultEmptyMessage && HasActiveFilter;
            }
        }

        public bool IsDisplayingGreaterThanPeopleLimitMessage
        {
            get
            {
                // True only when the license imposes a people limit and more people are identified
                // than it allows; with a limit of 10, 11 identified people gives true and 10 gives
                // false.
                return isActive && licenseManager.HasPeopleCountConstraint()
                       && licenseManager.AmountOfIdPeople() > (long)licenseManager.MaxIdPeopleAllowed;
            }
        }

        public bool IsDisplayingMoreButton
        {
            get
            {
                // A null view makes ?.Count null, and comparing null with > yields false, so a
                // missing view never shows the button. Example: with a limit of 20, a suggestion
                // view of 25 gives true.
                return isActive && ((IsDisplayingPeopleWithSingleSuggestion && _peopleView?.Count > MaxSuggestionDisplay) || _suggestionsCollectionView?.Count > MaxSuggestionDisplay);
            }
        }

        public bool IsDisplayingCarouselNavigationArrows
        {
            get
            {
                // True for two or more entries in peopleView, or for exactly one entry when
                // _peopleView also has at least one.
                return isActive && (peopleView.Count > 1 || (peopleView.Count > 0 && _peopleView.Count > 0));
            }
        }
        public bool IsReplacingDisplayedPeopleWithSingleSuggestions
        {
            get
            {
                // The getter also needs more people in _peopleView than the display limit, so
                // setting the flag true can still read false; with a limit of 20 and 15 people it
                // reads false.
                return isActive && replacingSingleSuggestions && MaxSuggestionDisplay < _peopleView.Count;
            }

            private set
            {
                SetProperty(ref replacingSingleSuggestions, value);
            }
        }

        public bool IsDisplayingCompletedPersonPrompt
        {
            get
            {
                // Requires the suggestion view to exist and be empty outside single-suggestion
                // mode, and no other empty message to be showing.
                return isActive && !IsDisplayingPeopleWithSingleSuggestion && _suggestionsCollectionView != null && _suggestionsCollectionView.Count <= 0 
                    && !IsDisplayingDefaultEmptyMessage && !IsEmptyFacesMessageDisplayed;
            }
        }

        public bool IsDisplayingAnyFaces
        {
            get
            {
                return isActive && suggestionItems.Count >= 1 && !IsNavigateToSettingsPromptDisplayed;
            }
        }

        public bool IsDisplayingResetAndCommitButton
        {
            get
            {
                // Hidden while the person chooser is open; this is why PersonChooserVisible
                // re-raises it.
                return isActive && !PersonChooserVisible && suggestionItems.Count >= 1 && !IsNavigateToSettingsPromptDisplayed;
            }
        }

        private bool committing = false;
        public bool IsCommittingIntendedActions
        {
            get
            {
                return committing;
            }

            set
            {
                SetProperty(ref committing, value);
            }
        }

        private TrackedPerson currentPerson = null;
        public TrackedPerson DisplayedPerson
        {
            get
            {
                return currentPerson;
            }

            set
            {
                SetProperty(ref currentPerson, value);
            }
        }

        private Thumbnail currentThumbnail = null;
        public Thumbnail DisplayedPersonThumbnail
        {
            get
            {
                return currentThumbnail;
            }

            set
            {
                SetProperty(ref currentThumbnail, value);
            }
        }

        private int startIndex = 0;
        public int StartDisplayIndex
        {
            get
            {
                return startIndex;
            }

            private set
            {
                SetProperty(ref startIndex, value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool screenResized = false;
        public bool ScreenSizeChanged
        {
            get
            {
                return screenResized;
            }

            set
            {
                screenResized = value;
            }
        }

        /// <summary>
        /// Starts at SavePaneViewModel.MaxSuggestionCount until a new limit is set.
        /// </summary>
        private int maxSuggestions = SavePaneViewModel.MaxSuggestionCount;
        public int MaxSuggestionDisplay
        {
            get
            {
                return maxSuggestions;
            }

            set
            {
                // An equal value or an inactive workspace is ignored entirely, so the new value is
                // not stored. Wait blocks the caller until the refresh finishes, and an exception
                // from the refresh surfaces as an AggregateException.
                if (maxSuggestions != value && isActive)
                {
                    SetProperty(ref maxSuggestions, value);
                    RefreshSuggestionsAsync().Wait();
                }
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool personNavEnabled = true;
        public bool IsPersonNavArrowsEnabled
        {
            get
            {
                return personNavEnabled;
            }

            // Assigns the field directly, so no PropertyChanged is raised for this flag.
            set
            {
                personNavEnabled = value;
            }
        }

        public bool AtLeastOneIntendedSuggestionAction
        {
            get
            {
                bool result = _pendingSuggestions.Count > 0;
                return result;
            }
        }

        #endregion

        #region Commands

        // Navigation commands
        public MvxCommand NavigateToSettingsCommand => navigateToSettingsAction ??= new MvxCommand(NavigateToSettings);
        /// <summary>
        /// The ??= in the property creates the MvxCommand on first read and returns that same
        /// instance on every later read; the fields below follow the same pattern.
        /// </summary>
        private MvxCommand navigateToSettingsAction = null;

        public MvxCommand ImportFromJalroliaCommand => importJalroliaAction ??= new MvxCommand(NavigateToImport);
        private MvxCommand importJalroliaAction = null;

        public MvxCommand DisplayNextPersonCommand => nextPersonAction ??= new MvxCommand(ExecuteDeferredAction);
        private MvxCommand nextPersonAction = null;

        public MvxCommand DisplayPreviousPersonCommand => previousPersonAction ??= new MvxCommand(RunDeferredUpdate);
        private MvxCommand previousPersonAction = null;
        
        // Intended actions commands
        public MvxCommand ResetIntendedActionsCommand => resetActionsAction ??= new MvxCommand(ApplyFilter);
        private MvxCommand resetActionsAction = null;

        public MvxCommand CommitIntendedActionsCommand => commitActionsAction ??= new MvxCommand(HandleSelectionChangedAsync);
        private MvxCommand commitActionsAction = null;

        public MvxCommand BeginCommitIntendedActionsCommand => beginCommitAction ??= new MvxCommand(HandleReloadAsync);
        private MvxCommand beginCommitAction = null;

        public MvxCommand MarkRemainingSuggestionsAsAcceptedCommand => acceptRemainingAction ??= new MvxCommand(RequestReload);
        private MvxCommand acceptRemainingAction = null;

        public MvxCommand MarkRemainingSuggestionsAsRejectedCommand => rejectRemainingAction ??= new MvxCommand(MarkRemainingSuggestionsAsRejected);
        private MvxCommand rejectRemainingAction = null;

        public MvxCommand MarkRemainingFacesAsDeletedCommand => deleteRemainingAction ??= new MvxCommand(MarkRemainingFacesAsDeleted);
        private MvxCommand deleteRemainingAction = null;

        public MvxCommand SelectAllFacesWithNoIntendedAction => selectNoActionAction ??= new MvxCommand(RequestRefreshUnanswered);
        private MvxCommand selectNoActionAction = null;

        public MvxCommand AssignAnotherToRemainingSuggestionsCommand => assignRemainingAction ??= new MvxCommand(AssignAnotherToRemainingSuggestions);
        private MvxCommand assignRemainingAction = null;

        public MvxCommand MarkSelectedFacesAsDeletedCommand => deleteSelectedAction ??= new MvxCommand(RequestSelectionReset);
        private MvxCommand deleteSelectedAction = null;

        // Display suggestions
        public MvxCommand DisplayMoreNextSuggestionsForContextCommand => nextContextAction ??= new MvxCommand(RefreshPageAsync);
        private MvxCommand nextContextAction = null;


        public MvxCommand DisplayMorePreviousSuggestionsForContextCommand => previousContextAction ??= new MvxCommand(DisplayMorePreviousSuggestionsForContext);
        private MvxCommand previousContextAction = null;


        public MvxCommand ClearSelectionsCommand => clearSelectionAction ??= new MvxCommand(NavigateBack);
        private MvxCommand clearSelectionAction = null;

        public MvxCommand MoveToTheRightFaceCommand => rightFaceAction ??= new MvxCommand(MoveSelectionRight);
        private MvxCommand rightFaceAction = null;


        public MvxCommand MoveToTheLeftFaceCommand => leftFaceAction ??= new MvxCommand(MoveSelectionLeft);
        private MvxCommand leftFaceAction = null;


        public MvxCommand MoveToTheUpFaceCommand => upFaceAction ??= new MvxCommand(MoveSelectionUp);
        private MvxCommand upFaceAction = null;

        public MvxCommand MoveToTheDownFaceCommand => downFaceAction ??= new MvxCommand(MoveSelectionDown);
        private MvxCommand downFaceAction = null;

        public MvxCommand DisplayPlansCommand => plansAction ??= new MvxCommand(OpenHelpUrl);
        private MvxCommand plansAction = null;

        private MvxCommand dismissAction;
        private MvxCommand confirmAction;
        private MvxCommand cancelAction;
        #endregion

        #region Logic

        /// <summary>
        /// Starts null, so any code that cancels through it must check for null first.
        /// </summary>
        private CancellationTokenSource _cts = null;

        #endregion
        private int focusedIndex;
        private string activeFilterText;
    }
}
