/*
 * Holds the state and bindable surface of a workspace where unidentified faces are reviewed in
 * three modes: faces clustered under a suggested person, lone faces, and faces saved for later.
 * Each mode is backed by an entity collection view paired with a window over it. Two mode flags
 * and the isActive flag feed a set of computed display flags that the view binds to. Because those
 * computed flags have no backing fields, the setters of the mode flags and of the settings prompt
 * re-raise change notifications for them. Commands are created on first read and then cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MvvmCross.Commands;
using MvvmCross.Ioc;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Exceptions;
using Nordetia.Core.Models;
using Nordetia.Core.Operations.Exceptions;
using Nordetia.Core.Operations.Requests.Entities;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Config;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Mvvm;
using Nordetia.Core.Services.Operations.Requests;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Subscriptions;
using Nordetia.ViewModels.Unidentified.Interfaces;
using Nordetia.Windows.Tray;
using Nordetia.Windows.Tray.Models.Config;
using Nordetia.Windows.Tray.Services.Config;
using Nordetia.Windows.Tray.Services.Mvvm;
using Nordetia.Windows.Tray.ViewModels;

namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
    {
        #region Fields

        /// <summary>
        /// Static, so one logger is shared by every instance of the workspace.
        /// </summary>
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gates nearly every computed display property below: while it is false they all return
        /// false, and MaxFaceDisplayed ignores new values.
        /// </summary>
        private bool isActive;

        private int cachedGlobalFaceCount;

        private readonly ILicenseManagerService licenseManager;

        private UnidentifiedPeopleCountPaneViewModel peopleCountPane;

        /// <summary>
        /// Created with an initial count of one, so only one caller at a time can hold it.
        /// </summary>
        private readonly SemaphoreSlim loadLock = new SemaphoreSlim(1);

        #region Fields raising property changed notifications

        private PersonChooserViewModel personChooser;
        private bool personChooserVisible;
        private bool isReplacingLoneFaces;
        private bool canDeleteName;
        private bool canSaveForLater;
        private bool canAssignName;
        private PhotoDetailsPaneBaseViewModel photoDetailsPane;
        private TrackedPerson displayedCluster;

        #endregion

        private IMvxViewModelLoader viewModelLoader;
        private IThumbnailService thumbnailService;
        private INordetiaImageService imageService;
        private IRecentlyUsedPeopleService recentlyUsedPeopleService;
        private IPopularPeopleService popularPeopleService;
        private IDialogService dialogService;
        private ILibraryService libraryService;

        /// <summary>
        /// Views for the three display modes. The computed flags read them through null-conditional
        /// counts, so a view that is not loaded yet counts as empty rather than throwing.
        /// </summary>
        private EntityCollectionView<TrackedPerson> clusterViews;
        private EntityCollectionView<TrackedFace> allFaces;
        private EntityCollectionViewWindow<TrackedFace> currentClusterFaceWindow;
        private EntityCollectionView<TrackedFace> loneFaces;
        private EntityCollectionViewWindow<TrackedFace> loneFacesWindow;
        private EntityCollectionView<TrackedFace> savedForLaterFaces;
        private EntityCollectionViewWindow<TrackedFace> savedForLaterFacesWindow;
        /// <summary>
        /// Face view models keyed by a long id.
        /// </summary>
        private IDictionary<long, UnidentifiedFaceViewModel> faceViewModelsById;

        /// <summary>
        /// Readonly and returned as-is by SelectedFaces, so callers change this same set rather
        /// than a copy.
        /// </summary>
        private readonly HashSet<UnidentifiedFaceViewModel> selectedFaceSet = new HashSet<UnidentifiedFaceViewModel>();

        /// <summary>
        /// Its count alone decides IsAtLeastOneIntendedFaceActionQueued, so any face added here
        /// reports that actions are pending.
        /// </summary>
        private HashSet<UnidentifiedFaceViewModel> excludedFaces = new HashSet<UnidentifiedFaceViewModel>();
        private UnidentifiedFaceViewModel activeFace;
        public int facesByRow;
        public int rowsByCluster;
        private int columnCount;
        private bool isDisplayingLoneFaces;
        private bool isDisplayingSavedForLaterFaces;
        /// <summary>
        /// Its Index must be zero or more for the clustered-face title to show.
        /// </summary>
        private SelectedClusterInfo selectedClusterInfo;

        /// <summary>
        /// Exposed as ScreenSizeChanged through a plain getter and setter that raise no change
        /// notification.
        /// </summary>
        private bool isRefreshing;

        /// <summary>
        /// Read and written through MaxFaceDisplayed. It is also the threshold for the More button
        /// in every display mode.
        /// </summary>
        private int pageSize;
        private int currentPage;
        private object loadLock2;
        /// <summary>
        /// Exposed as IsPersonNavArrowsEnabled, again without any change notification.
        /// </summary>
        private bool canRaiseChanges;
        private bool isNavigateToSettingsPromptDisplayed;
        private bool isCommittingIntendedActions;

        private MvxCommand navigateToSettingsCommand;
        private MvxCommand importFromJalroliaCommand;
        private MvxCommand displayNextPersonCommand;
        private MvxCommand displayPreviousPersonCommand;
        private MvxCommand markSelectedFacesAsDeletedCommand;
        private MvxCommand markRemainingFacesAsDeletedCommand;
        private MvxCommand markSelectedFacesAsSavedForLaterCommand;
        private MvxCommand markRemainingFacesAsSavedForLaterCommand;
        private MvxCommand markRemainingFacesToNameCommand;
        private MvxCommand selectAllFacesWithNoIntendedActionCommand;
        private MvxCommand overrideRemainingUnidentifiedCommand;
        private MvxCommand resetIntendedActionsCommand;
        private MvxCommand beginCommitIntendedActionsCommand;
        private MvxCommand commitIntendedActionsCommand;
        private MvxCommand displayMoreNextFacesCommand;
        private MvxCommand displayMorePreviousFacesCommand;
        private MvxCommand clearSelectionsCommand;
        private MvxCommand moveToTheRightFaceCommand;
        private MvxCommand moveToTheLeftFaceCommand;
        private MvxCommand moveToTheUpFaceCommand;
        private MvxCommand moveToTheDownFaceCommand;

        /// <summary>
        /// Backing field for <see cref="UnidentifiedFaceViewModels"/> property
        /// </summary>
        private readonly ObservableCollection<UnidentifiedFaceViewModel> faceViewModelList = new ObservableCollection<UnidentifiedFaceViewModel>();
        private int pendingFaceIndex;
        #endregion

        #region Properties (observable)

        /// <summary>
        /// Returns the same collection instance every time, so the view observes adds and removes
        /// on it directly.
        /// </summary>
        public ObservableCollection<UnidentifiedFaceViewModel> UnidentifiedFaceViewModels => faceViewModelList;

        public PersonChooserViewModel PersonChooserPane
        {
            get => personChooser;
            private set => SetProperty(ref personChooser, value);
        }

        public bool PersonChooserVisible
        {
            get => personChooserVisible;
            private set
            {
                // IsDisplayingResetAndCommitButtons is computed partly from this flag, so it is
                // re-raised here to keep its binding current.
                SetProperty(ref personChooserVisible, value);
                RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButtons));
            }
        }

        /// <summary>
        /// All four conditions must hold. For example, an active workspace with the chooser hidden,
        /// one face and no prompt gives true, while the same state with zero faces gives false.
        /// </summary>
        public bool IsDisplayingResetAndCommitButtons =>
            isActive && !PersonChooserVisible && faceViewModelList.Count >= 1 && !IsNavigateToSettingsPromptDisplayed;

        public bool IsReplacingDisplayedLoneFaces
        {
            get => isReplacingLoneFaces;
            private set => SetProperty(ref isReplacingLoneFaces, value);
        }

        /// <summary>
        /// True whenever the collections say there is at least one unidentified face to show to the user.
        /// False otherwise.
        /// </summary>
        public bool IsAtLeastOneUnidentifiedFaceAvailable
        {
            get
            {
                if (isActive)
                {
                    // A comparison against a null count is false, so a collection that is not
                    // loaded counts as having no faces.
                    return loneFaces?.Count > 0
                           || allFaces?.Count > 0
                           || savedForLaterFaces?.Count > 0;
                }

                return false;
            }
        }
        private bool AtLeastOneFace
        {
            get
            {
                if (isActive)
                {
                    // Reads the face count of NordetiaDataProvider rather than this workspace's
                    // collections, and is forced false while the settings prompt shows.
                    return NordetiaDataProvider.Faces.Count > 0 && !IsNavigateToSettingsPromptDisplayed;
                }

                return false;
            }
        }

        public bool IsEmptyFacesMessageDisplayed
        {
            get
            {
                if (isActive)
                {
                    // The prompt check is needed on top of AtLeastOneFace. While the prompt shows,
                    // AtLeastOneFace is false, so without this check the empty message would
                    // appear over the prompt.
                    return !AtLeastOneFace
                           && !IsNavigateToSettingsPromptDisplayed;
                }

                return false;
            }
        }

        public bool IsDisplayingDefaultEmptyMessage
        {
            get
            {
                if (isActive)
                {
                    // This is the fallback message. It is true only when no other message is shown
                    // and no cluster view and no clustered, lone or saved face has any items.
                    return !IsEmptyFacesMessageDisplayed
                           && !IsNavigateToSettingsPromptDisplayed
                           && !(clusterViews?.Count > 0)
                           && !IsAtLeastOneUnidentifiedFaceAvailable;
                }

                return false;
            }
        }

        public bool IsDisplayingClusteredFaceTitle
        {
            get
            {
                if (isActive)
                {
                    // Titles a cluster only when neither other mode is active, clustered faces are
                    // loaded and a cluster index is set.
                    return !IsDisplayingLoneFaces
                           && !IsDisplayingSavedForLaterFaces
                           && allFaces != null
                           && selectedClusterInfo.Index >= 0;
                }

                return false;
            }
        }

        public bool IsDisplayingMoreButton
        {
            get
            {
                if (isActive)
                {
                    // Only the branch for the current mode is tested. With pageSize 20 in lone
                    // mode, for example, 25 lone faces show the button, while the clustered count
                    // is never examined.
                    if (isDisplayingLoneFaces)
                    {
                        if (loneFaces?.Count > MaxFaceDisplayed)
                            return true;
                    }
                    else if (isDisplayingSavedForLaterFaces)
                    {
                        // MaxFaceDisplayed returns pageSize, so this is the same threshold the
                        // other two branches use.
                        if (savedForLaterFaces?.Count > pageSize)
                            return true;
                    }
                    else if (allFaces != null && allFaces?.Count > MaxFaceDisplayed)
                        return true;
                }

                return false;
            }
        }

        public bool IsDisplayingCarouselNavigationArrows
        {
            get
            {
                if (isActive)
                {
                    // Counts how many of the four sources have content. The arrows appear only
                    // when there are at least two places to move between: for example, 3 clustered
                    // faces and 2 lone faces give 2, so the arrows show.
                    int availableChoices = allFaces?.Count > 0 ? 1 : 0;
                    availableChoices += clusterViews?.Count > 0 ? 1 : 0;
                    availableChoices += loneFaces?.Count > 0 ? 1 : 0;
                    availableChoices += savedForLaterFaces?.Count > 0 ? 1 : 0;

                    return availableChoices > 1;
                }

                return false;
            }
        }

        /// <summary>
        /// True when there is at least one face displayed AND IsNavigateToSettingsPromptDisplayed is False.
        /// False when displaying a message is preferable.
        /// </summary>
        public bool IsDisplayingAnyFaces
        {
            get
            {
                if (isActive)
                {
                    // Any message takes priority over the grid, including an empty cluster that
                    // reports no remaining suggestions.
                    return !IsDisplayingDefaultEmptyMessage
                           && !IsNavigateToSettingsPromptDisplayed
                           && !IsNoRemainingSuggestionsForCluster;
                }

                return false;
            }
        }

        public bool CanDeleteName
        {
            get => canDeleteName;
            set => SetProperty(ref canDeleteName, value);
        }

        public bool CanSaveForLater
        {
            get => canSaveForLater;
            set => SetProperty(ref canSaveForLater, value);
        }

        public bool CanAssignName
        {
            get => canAssignName;
            set => SetProperty(ref canAssignName, value);
        }

        public PhotoDetailsPaneBaseViewModel PhotoDetailsPane
        {
            get => photoDetailsPane;
            set => SetProperty(ref photoDetailsPane, value);
        }

        public TrackedPerson DisplayedCluster
        {
            get => displayedCluster;
            set => SetProperty(ref displayedCluster, value);
        }

        public HashSet<UnidentifiedFaceViewModel> SelectedFaces => selectedFaceSet;

        public bool IsDisplayingLoneFaces
        {
            get => isDisplayingLoneFaces;
            private set
            {
                // Every flag computed from the current mode is re-raised after the change so that
                // titles, buttons and arrows update together.
                SetProperty(ref isDisplayingLoneFaces, value);
                RaisePropertyChanged(nameof(IsDisplayingLoneFacesTitle));
                RaisePropertyChanged(nameof(IsDisplayingClusteredFaceTitle));
                RaisePropertyChanged(nameof(IsDisplayingMoreButton));
                RaisePropertyChanged(nameof(IsDisplayingSavedForLaterFacesTitle));
                RaisePropertyChanged(nameof(IsDisplayingCarouselNavigationArrows));
                RaisePropertyChanged(nameof(IsDisplayingUnlabeledFaceButtons));
            }
        }

        /// <summary>
        /// Needs the lone mode and at least one lone face; in lone mode an empty list hides the
        /// title.
        /// </summary>
        public bool IsDisplayingLoneFacesTitle => IsDisplayingLoneFaces
                                                  && loneFaces.Count > 0;

        public bool IsDisplayingSavedForLaterFaces
        {
            get => isDisplayingSavedForLaterFaces;
            private set
            {
                // Mirrors the lone-mode setter, because the titles and buttons depend on both mode
                // flags.
                SetProperty(ref isDisplayingSavedForLaterFaces, value);
                RaisePropertyChanged(nameof(IsDisplayingSavedForLaterFacesTitle));
                RaisePropertyChanged(nameof(IsDisplayingLoneFacesTitle));
                RaisePropertyChanged(nameof(IsDisplayingClusteredFaceTitle));
                RaisePropertyChanged(nameof(IsDisplayingMoreButton));
                RaisePropertyChanged(nameof(IsDisplayingCarouselNavigationArrows));
                RaisePropertyChanged(nameof(IsDisplayingUnlabeledFaceButtons));
            }
        }

        public bool IsDisplayingSavedForLaterFacesTitle =>
            IsDisplayingSavedForLaterFaces
            && savedForLaterFaces?.Count > 0;

        public bool ScreenSizeChanged
        {
            get => isRefreshing;
            set => isRefreshing = value;
        }

        public int MaxFaceDisplayed
        {
            get => pageSize;
            set
            {
                // A new value is ignored unless it differs from the current one and the workspace
                // is active. In that case the value is stored and the calling thread waits on
                // RefreshPeopleAsync until the refresh completes, so the reload uses the new page
                // size.
                if (pageSize != value
                    && isActive)
                {
                    SetProperty(ref pageSize, value);
                    RefreshPeopleAsync().Wait();
                }
            }
        }

        public bool IsAtLeastOneIntendedFaceActionQueued => excludedFaces.Count > 0;

        public bool IsPersonNavArrowsEnabled
        {
            get => canRaiseChanges;
            set => canRaiseChanges = value;
        }

        public bool IsNavigateToSettingsPromptDisplayed
        {
            get => isNavigateToSettingsPromptDisplayed;
            set
            {
                // Three computed flags read this prompt flag, so all of them are re-raised. The
                // flag's own name is raised again after SetProperty.
                SetProperty(ref isNavigateToSettingsPromptDisplayed, value);
                RaisePropertyChanged(nameof(IsDisplayingDefaultEmptyMessage));
                RaisePropertyChanged(nameof(IsNavigateToSettingsPromptDisplayed));
                RaisePropertyChanged(nameof(IsDisplayingResetAndCommitButtons));

                // Hides the people count pane while the prompt shows and shows it again otherwise.
                // This runs on every set, and a null pane is skipped.
                if (value)
                    peopleCountPane?.MakeInvisible();
                else
                    peopleCountPane?.MakeVisible();
            }
        }

        public bool IsCommittingIntendedActions
        {
            get => isCommittingIntendedActions;
            set => SetProperty(ref isCommittingIntendedActions, value);
        }

        /// <summary>
        /// True only in cluster mode when clustered and saved faces are both loaded and both empty.
        /// If savedForLaterFaces is null the result stays false, and no "no suggestions" state is
        /// reported.
        /// </summary>
        public bool IsNoRemainingSuggestionsForCluster
            => !IsDisplayingLoneFaces
               && !IsDisplayingSavedForLaterFaces
               && allFaces != null
               && allFaces.Count <= 0
               && savedForLaterFaces != null
               && !(savedForLaterFaces.Count > 0);

        #endregion

        #region Properties (commands)

        /// <summary>
        /// Each command is built on its first read and cached in its field, so every binding gets
        /// the same instance, and the handler it wraps is fixed when it is created.
        /// </summary>
        public MvxCommand NavigateToSettingsCommand
            => navigateToSettingsCommand ?? (navigateToSettingsCommand = new MvxCommand(NavigateToSettings));

        public MvxCommand ImportFromJalroliaCommand
            => importFromJalroliaCommand ?? (importFromJalroliaCommand = new MvxCommand(NavigateToImportParameters));

        public MvxCommand DisplayNextPersonCommand
            => displayNextPersonCommand ?? (displayNextPersonCommand = new MvxCommand(RunDeferredAsync));

        public MvxCommand DisplayPreviousPersonCommand
            => displayPreviousPersonCommand ?? (displayPreviousPersonCommand = new MvxCommand(RunSaveAsync));

        public MvxCommand MarkSelectedFacesAsDeletedCommand
            => markSelectedFacesAsDeletedCommand ?? (markSelectedFacesAsDeletedCommand = new MvxCommand(DeleteSelectedFaces2));

        public MvxCommand MarkRemainingFacesAsDeletedCommand
            => markRemainingFacesAsDeletedCommand ?? (markRemainingFacesAsDeletedCommand = new MvxCommand(PromptForCommit));

        public MvxCommand MarkSelectedFacesAsSavedForLaterCommand
            => markSelectedFacesAsSavedForLaterCommand ?? (markSelectedFacesAsSavedForLaterCommand = new MvxCommand(OnSaveFacesForLater));

        public MvxCommand MarkRemainingFacesAsSavedForLaterCommand
            => markRemainingFacesAsSavedForLaterCommand ?? (markRemainingFacesAsSavedForLaterCommand = new MvxCommand(ResetWorkspace));

        public MvxCommand MarkRemainingFacesToNameCommand
            => markRemainingFacesToNameCommand ?? (markRemainingFacesToNameCommand = new MvxCommand(OnRefreshRequested));

        /// <summary>
        /// Lazily created and cached like the other commands. Its property name omits the Command
        /// suffix, so bindings must use this exact name.
        /// </summary>
        public MvxCommand SelectAllFacesWithNoIntendedAction
            => selectAllFacesWithNoIntendedActionCommand ?? (selectAllFacesWithNoIntendedActionCommand = new MvxCommand(OnProcessUnmarkedFaces));

        public MvxCommand OverrideRemainingUnidentifiedCommand
            => overrideRemainingUnidentifiedCommand ?? (overrideRemainingUnidentifiedCommand = new MvxCommand(OnReloadWorkspace));

        public MvxCommand ResetIntendedActionsCommand
            => resetIntendedActionsCommand ?? (resetIntendedActionsCommand = new MvxCommand(OnClearPendingFaces));

        /// <summary>
        /// Wraps OnCommitAsync, while CommitIntendedActionsCommand below wraps a separate handler,
        /// so the begin and commit steps are bound to different buttons.
        /// </summary>
        public MvxCommand BeginCommitIntendedActionsCommand
            => beginCommitIntendedActionsCommand ?? (beginCommitIntendedActionsCommand = new MvxCommand(OnCommitAsync));

        public MvxCommand CommitIntendedActionsCommand
            => commitIntendedActionsCommand ?? (commitIntendedActionsCommand = new MvxCommand(OnApplyChangesAsync));

        #endregion
    }
}
