/*
 * Runs the lifecycle of the unidentified-faces workspace. On ViewAppearing it builds live entity
 * views for clusters, lone faces, faces in the current cluster and saved-for-later faces, then
 * restores the cluster position and display flags that ViewDisappearing cached, refreshes the
 * displayed person and notifies the bindings. ViewDisappearing caches that state, detaches
 * handlers, disposes all seven views and windows and clears isInitialized, so the next appearance
 * rebuilds them. A paged window over the current cluster's faces feeds UnidentifiedFaceViewModels
 * through its CollectionChanged handler, which posts follow-up work such as moving to the next
 * person to the synchronization context. ViewAppeared and ViewDisappearing pair the library-added
 * event and the messenger subscription.
 */
using Microsoft.EntityFrameworkCore;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Web;
using System.Windows;
using Nordetia.Core.Collections;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;
using Nordetia.ViewModels.Unidentified;
using Nordetia.ViewModels.Unidentified.Interfaces;
using Zejji.Entity;

namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
    {
        /// <summary>
        /// Faces the user has selected. A face can appear at most once. The set is passed to the
        /// page-number calculation when the current cluster's window is rebuilt.
        /// </summary>
        public HashSet<UnidentifiedFaceViewModel> SelectedFaces { get; } = new HashSet<UnidentifiedFaceViewModel>();
        /// <summary>
        /// Created with an initial and maximum count of one, so at most one caller can hold it at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        private bool canDeleteName = true;

        private bool canSaveForLater = true;
        private bool canAssignName = true;

        /// <summary>
        /// Faces with pending actions. Together with SelectedFaces, it feeds the page-number
        /// calculation when the window is rebuilt.
        /// </summary>
        private HashSet<UnidentifiedFaceViewModel> facesWithIntendedActions = new HashSet<UnidentifiedFaceViewModel>();

        /// <summary>
        /// Face view models keyed by face Id. The Add branch of the window handler overwrites an
        /// existing key rather than adding it twice, so each Id maps to the latest view model.
        /// </summary>
        private IDictionary<long, UnidentifiedFaceViewModel> cachedUnidentifiedItemViewModels = new Dictionary<long, UnidentifiedFaceViewModel>();

        public bool ScreenSizeChanged { get; set; } = false;

        /// <summary>
        /// Default of 20 faces per page. The window itself is sized from MaxFaceDisplayed.
        /// </summary>
        private int maxFaceDisplayed = 20;

        /// <summary>
        /// Bound list that mirrors the current cluster's window position by position. Add and
        /// Remove events are applied at the same indexes the window reports, so the two must stay
        /// in step.
        /// </summary>
        public ObservableCollection<UnidentifiedFaceViewModel> UnidentifiedFaceViewModels { get; }
            = new ObservableCollection<UnidentifiedFaceViewModel>();

        public bool IsPersonNavArrowsEnabled { get; set; } = true;

        /// <summary>
        /// Created lazily on first access with ??= and reused afterwards, so bindings always see
        /// the same command instance.
        /// </summary>
        public MvxCommand MoveToTheUpFaceCommand => moveToTheUpFaceCommand ??= new MvxCommand(() =>
            MoveSelectionToAnotherFace(FaceSelectionDirection.Up)
            );

        public MvxCommand MoveToTheDownFaceCommand => moveToTheDownFaceCommand ??= new MvxCommand(() =>
            MoveSelectionToAnotherFace(FaceSelectionDirection.Down)
            );

        /// <summary>
        /// Holds the selected cluster's index, its next and previous neighbours, its tracked item
        /// Id and flags describing the last operation. ViewAppearing fills it, and the window
        /// handler sets its operation flags.
        /// </summary>
        private SelectedClusterInfo selectedClusterInfo = new SelectedClusterInfo();
        private object processingCommitLock = new object();
        private int commitActionsEntrancyCount = 0;

        /// <summary>
        /// Only stores the services and sets the title and top navigation type. Event and messenger
        /// subscriptions are made in ViewAppeared so that ViewDisappearing can undo them.
        /// </summary>
        public UnidentifiedWorkspaceViewModel(IThumbnailService thumbnailService,
            IMvxViewModelLoader mvxViewModelLoader, ILibraryService libraryService, IRecentlyUsedPeopleService recentlyUsedPeopleService,
            IPopularPeopleService popularPeopleService, IDialogService dialogService, INordetiaImageService nordetiaImageService,
            ILicenseManagerService licenseManagerService, IMvxMessenger mvxMessenger)
        {
            Title = Strings.Unknown_Title;
            this.thumbnailService = thumbnailService;
            this.mvxViewModelLoader = mvxViewModelLoader;
            this.libraryService = libraryService;
            this.recentlyUsedPeopleService = recentlyUsedPeopleService;
            this.popularPeopleService = popularPeopleService;
            this.dialogService = dialogService;
            this.nordetiaImageService = nordetiaImageService;
            this.licenseManagerService = licenseManagerService;
            this.mvxMessenger = mvxMessenger;

            topNavViewModelType = typeof(CommonTopNavViewModel);
        }

        /// <summary>
        /// Runs after ViewAppearing, which creates peopleCountPane if it is null. Resets the three
        /// operation flags on the selected cluster so the new visit starts with none of them set.
        /// </summary>
        public override void ViewAppeared()
        {
            base.ViewAppeared();
            NavigationService.Navigate(peopleCountPane);
            photoDetailsPane.parent = this;
            libraryService.LibraryAdded += LibraryService_LibraryAdded;
            // The token is kept so that ViewDisappearing can dispose it and end the subscription;
            // messages are delivered on the main thread.
            subscriptionNavigateToSavedForLaterToken = mvxMessenger.SubscribeOnMainThread<NavigateToSavedForLaterMessage>(OnNavigateToSavedForLaterMessageReceived);

            selectedClusterInfo.IsItemAssigned = false;
            selectedClusterInfo.IsItemOperationReset = false;
            selectedClusterInfo.IsItemOperationRemove = false;
        }

        /// <summary>
        /// Hides the prompt that ViewAppearing shows when the library count is zero, as soon as a
        /// library is added.
        /// </summary>
        private void LibraryService_LibraryAdded(object sender, EventArgs e)
        {
            IsNavigateToSettingsPromptDisplayed = false;
        }

        /// <summary>
        /// Releases the window before the view it pages over. Each is unhooked, disposed and set to
        /// null, and a null view makes the next ViewAppearing rebuild everything.
        /// </summary>
        private void ClearUnidentifiedFacesWithoutClusterView()
        {
            ClearUnidentifiedFacesWithoutClusterViewWindow();

            if (unidentifiedFacesWithoutClusterView != null)
            {
                unidentifiedFacesWithoutClusterView.CollectionChanged -= UnidentifiedFacesWithoutClusterView_CollectionChanged;
                unidentifiedFacesWithoutClusterView.Dispose();
                unidentifiedFacesWithoutClusterView = null;
            }
        }

        /// <summary>
        /// Unhooks, disposes and nulls the cluster view. Its null state is one of the triggers for
        /// reinitialisation in ViewAppearing.
        /// </summary>
        private void ClearUnidentifiedFacesInClusterView()
        {
            if (unidentifiedClustersView != null)
            {
                unidentifiedClustersView.CollectionChanged -= UnidentifiedClustersView_CollectionChanged;
                unidentifiedClustersView.Dispose();
                unidentifiedClustersView = null;
            }
        }

        /// <summary>
        /// Disposes the window first, because the window is constructed over this view, and then
        /// disposes the view itself.
        /// </summary>
        private void ClearUnidentifiedFacesInCurrentClusterView()
        {

            logger.Trace("ClearUnidentifiedFacesInCurrentClusterView()");

            ClearUnidentifiedFacesInCurrentClusterViewWindow();


            if (unidentifiedFacesInCurrentClusterView != null)
            {
                unidentifiedFacesInCurrentClusterView.Dispose();
                unidentifiedFacesInCurrentClusterView = null;
            }
        }

        /// <summary>
        /// Same pattern as the other Clear methods: the window goes first, then the saved-for-later
        /// view is unhooked, disposed and set to null.
        /// </summary>
        private void ClearUnidentifiedSavedForLaterFacesView()
        {
            ClearUnidentifiedSavedForLaterFacesViewWindow();

            if (unidentifiedSavedForLaterFacesView != null)
            {
                unidentifiedSavedForLaterFacesView.CollectionChanged -= UnidentifiedSavedForLaterFacesView_CollectionChanged;
                unidentifiedSavedForLaterFacesView.Dispose();
                unidentifiedSavedForLaterFacesView = null;
            }
        }

        /// <summary>
        /// Unhooks the handler before disposing, so changes raised during disposal do not reach
        /// UnidentifiedFacesInCurrentClusterViewWindow_CollectionChanged.
        /// </summary>
        private void ClearUnidentifiedFacesInCurrentClusterViewWindow()
        {

            logger.Trace("ClearUnidentifiedFacesInCurrentClusterViewWindow()");

            if (unidentifiedFacesInCurrentClusterViewWindow != null)
            {
                unidentifiedFacesInCurrentClusterViewWindow.CollectionChanged -= UnidentifiedFacesInCurrentClusterViewWindow_CollectionChanged;
                unidentifiedFacesInCurrentClusterViewWindow.Dispose();
                unidentifiedFacesInCurrentClusterViewWindow = null;
            }
        }

        private void ClearUnidentifiedFacesWithoutClusterViewWindow()
        {
            if (unidentifiedFacesWithoutClusterViewWindow != null)
            {
                unidentifiedFacesWithoutClusterViewWindow.CollectionChanged -= UnidentifiedFacesWithoutClusterViewWindow_CollectionChanged;
                unidentifiedFacesWithoutClusterViewWindow.Dispose();
                unidentifiedFacesWithoutClusterViewWindow = null;
            }
        }

        private void ClearUnidentifiedSavedForLaterFacesViewWindow()
        {
            if (unidentifiedSavedForLaterFacesViewWindow != null)
            {
                unidentifiedSavedForLaterFacesViewWindow.CollectionChanged -= UnidentifiedSavedForLaterFacesViewWindow_CollectionChanged;
                unidentifiedSavedForLaterFacesViewWindow.Dispose();
                unidentifiedSavedForLaterFacesViewWindow = null;
            }
        }

        /// <summary>
        /// The method is async void, so the surrounding try/catch is what stops an exception from
        /// escaping; failures are logged instead.
        /// </summary>
        public override async void ViewAppearing()
        {
            try
            {
                // Do not reload unidentified faces if this is the second ViewAppearing event in a row
                if (!isInitialized
                    || unidentifiedClustersView == null
                    || unidentifiedFacesWithoutClusterView == null
                    || unidentifiedFacesInCurrentClusterView == null
                    || unidentifiedSavedForLaterFacesView == null)
                {
                    // Each Initialize call builds a fresh view. The panes below are created only
                    // when missing and are reused across visits.
                    InitializeUnidentifiedSavedForLaterFacesView();
                    InitializeUnidentifiedFacesWithoutClusterView();
                    InitializeUnidentifiedFacesInClusterView();
                    InitializeUnidentifiedFacesInCurrentClusterView();
                    if (peopleCountPane == null) peopleCountPane = new UnidentifiedPeopleCountPaneViewModel(this);
                    if (PhotoDetailsPane == null) PhotoDetailsPane = mvxViewModelLoader
                        .LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PhotoDetailsPaneBaseViewModel)), null, null) as PhotoDetailsPaneBaseViewModel;
                    // Set only after all views exist. Until then, the window handler ignores Reset
                    // events.
                    isInitialized = true;
                }


                // Counts fall back to 0 when a view is null, so the defaults below still work.
                int clustersCount = unidentifiedClustersView?.Count ?? 0;
                int loneFacesCount = unidentifiedFacesWithoutClusterView?.Count ?? 0;

                // If Lone or Saved for later flags have changed since last time, reset displayedPageNumber to 0,
                // so we always see data when transition lone faces/saved for later <=> clusters
                if (IsDisplayingSavedForLaterFaces != (cachedIsDisplayingSavedForLaterFaces ?? false)
                    || IsDisplayingLoneFaces != (cachedIsDisplayingLoneFaces ?? false))
                {
                    displayedPageNumber = 0;
                }

                // Read remembered isDisplayingLoneFaces flag when switching the main tabs
                if (cachedIsDisplayingLoneFaces != null)
                {
                    IsDisplayingLoneFaces = (bool)cachedIsDisplayingLoneFaces;
                }
                else
                {
                    // With no remembered choice, lone faces are shown only when there are no
                    // clusters but some lone faces. For example, 0 clusters and 5 lone faces gives
                    // true, while 3 clusters gives false.
                    IsDisplayingLoneFaces = (clustersCount == 0 && loneFacesCount > 0);
                }

                // Read remembered isDisplayingSavedForLaterFaces flag when switching the main tabs
                if (cachedIsDisplayingSavedForLaterFaces != null)
                {
                    IsDisplayingSavedForLaterFaces = (bool)cachedIsDisplayingSavedForLaterFaces;
                }
                else
                {
                    IsDisplayingSavedForLaterFaces = false;
                }
                if (!isDisplayingLoneFaces && !IsDisplayingSavedForLaterFaces && unidentifiedClustersView != null)
                {
                    // The cached index is reused only if it still falls inside the current cluster
                    // range. Otherwise the selection starts again at cluster 0.
                    if (cachedIndex != null && 0 <= cachedIndex && cachedIndex < clustersCount)
                    {
                        // This is when switching main tabs
                        selectedClusterInfo.Index = cachedIndex.Value;
                        selectedClusterInfo.TrackedItemId = cachedTrackedItemId;

                        // Neighbours wrap around. With 5 clusters, index 4 gives next 0 and
                        // previous 3, and index 0 gives previous 4. With 1 cluster, next and
                        // previous are both 0.
                        selectedClusterInfo.NextIndex = clustersCount != 1 && (selectedClusterInfo.Index + 1) < clustersCount ? selectedClusterInfo.Index + 1 : 0;
                        selectedClusterInfo.PreviousIndex = 0 <= (selectedClusterInfo.Index - 1) ? selectedClusterInfo.Index - 1 : clustersCount - 1;
                    }
                    else
                    {
                        // This happens when adding new folders
                        selectedClusterInfo.Index = 0;
                        // With no clusters, only Index is reset. TrackedItemId and the neighbour
                        // indexes keep their earlier values.
                        if (clustersCount > 0)
                        {
                            selectedClusterInfo.TrackedItemId = unidentifiedClustersView[0].Id;
                            // For example, 3 clusters gives next 1 and previous 2, while a single
                            // cluster gives next 0 and previous 0.
                            selectedClusterInfo.NextIndex = clustersCount != 1 ? selectedClusterInfo.Index + 1 : 0;
                            selectedClusterInfo.PreviousIndex = clustersCount - 1;
                        }
                    }
                }
                // The displayed person is refreshed only when there is something to show.
                // Selections are cleared first so they do not carry over to a different person.
                if (IsAtLeastOneUnidentifiedFaceAvailable
                    || clustersCount > 0
                    || IsDisplayingLoneFaces
                    || IsDisplayingSavedForLaterFaces)
                {
                    ClearSelectedFaces();
                    await UpdateDisplayedPerson();
                }

                // The check is strictly greater than: once the count of identified people exceeds
                // the allowed maximum, deleting and assigning names are both turned off. Nothing
                // in this method turns them back on.
                if (licenseManagerService.HasPeopleCountConstraint()
                    && licenseManagerService.AmountOfIdPeople() > licenseManagerService.MaxIdPeopleAllowed
                )
                {
                    logger.Warn($"Delete and Tag names are disabled due to max allowed limit reached with {licenseManagerService.AmountOfIdPeople()} people");
                    CanDeleteName = false;
                    CanAssignName = false;
                }

                // These are derived properties whose inputs changed without going through their
                // setters, so each one is announced explicitly so the view re-reads it.
                await RaisePropertyChanged(() => IsDisplayingCarouselNavigationArrows);
                await RaisePropertyChanged(() => IsAtLeastOneUnidentifiedFaceAvailable);
                await RaisePropertyChanged(() => IsNoRemainingSuggestionsForCluster);
                await RaisePropertyChanged(() => IsDisplayingResetAndCommitButtons);
                await RaisePropertyChanged(() => IsDisplayingClusteredFaceTitle);
                await RaisePropertyChanged(() => IsDisplayingDefaultEmptyMessage);
                await RaisePropertyChanged(() => IsSavedForLaterEmptyMessageDisplayed);
                await RaisePropertyChanged(() => IsEmptyFacesMessageDisplayed);
                await RaisePropertyChanged(() => IsDisplayingAnyFaces);
                await RaisePropertyChanged(() => IsDisplayingMoreButton);
                await RaisePropertyChanged(() => IsPersonNavArrowsEnabled);
                await RaisePropertyChanged(() => NameButtonText);
                await RaisePropertyChanged(() => IsNameButtonEnabled);
                await RaisePropertyChanged(() => RemoveButtonText);

                // Uses a read-only database scope just to count libraries. When there are zero,
                // the prompt to go to settings is shown.
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    var numLibraries = libraryService.GetQueryable()
                        .Count();

                    if (numLibraries < 1)
                    {
                        IsNavigateToSettingsPromptDisplayed = true;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "ViewAppearing failed");
            }
        }

        /// <summary>
        /// Caches the selection and display flags first and only then tears the views down.
        /// ViewAppearing reads these cached values on the next visit.
        /// </summary>
        public override void ViewDisappearing()
        {
            logger.Trace("ViewDissappearing()");

            base.ViewDisappearing();

            // If selectedClusterInfo is null, the cached values become null. ViewAppearing then
            // treats the index as unknown and selects cluster 0.
            cachedIndex = selectedClusterInfo?.Index;
            cachedTrackedItemId = selectedClusterInfo?.TrackedItemId;

            cachedIsDisplayingLoneFaces = IsDisplayingLoneFaces;
            cachedIsDisplayingSavedForLaterFaces = IsDisplayingSavedForLaterFaces;

            ClearUnidentifiedFacesInCurrentClusterViewWindow();
            ClearUnidentifiedFacesInCurrentClusterView();
            ClearUnidentifiedFacesInClusterView();
            ClearUnidentifiedFacesWithoutClusterViewWindow();
            ClearUnidentifiedFacesWithoutClusterView();
            ClearUnidentifiedSavedForLaterFacesViewWindow();
            ClearUnidentifiedSavedForLaterFacesView();


            // Unsubscribes every pane event before dropping the pane, so a discarded pane no
            // longer calls back into this view model.
            if (PersonChooserPane != null)
            {
                PersonChooserPane.Cancelled -= PersonChooserPane_Cancelled;
                PersonChooserPane.AssignRequested -= PersonChooserPane_AssignRequested;
                PersonChooserPane.CreateNewPersonRequested -= PersonChooserPane_CreateNewPersonRequested;
                PersonChooserPane.DeleteRequested -= PersonChooserPane_DeleteRequested;
                PersonChooserPane = null;
            }
            libraryService.LibraryAdded -= LibraryService_LibraryAdded;
            if (subscriptionNavigateToSavedForLaterToken != null)
            {
                subscriptionNavigateToSavedForLaterToken.Dispose();
                subscriptionNavigateToSavedForLaterToken = null;
            }

            // Cleared last. This guarantees that the next ViewAppearing rebuilds every view and
            // disables Reset handling until then.
            isInitialized = false;
        }

        /// <summary>
        /// Rebuilds the page window over the current cluster's faces. The new page number comes
        /// from the old page, the page size, whether the screen size changed and the selected and
        /// pending faces.
        /// </summary>
        private void InitializeUnidentifiedFacesInCurrentClusterViewWindow()
        {
            logger.Trace("InitializeUnidentifiedFacesInCurrentClusterViewWindow()");

            ClearUnidentifiedFacesInCurrentClusterViewWindow();

            var newDisplayedPageNumber = ViewExtensions.SetUnknownNewDisplayedPageNumber(
                displayedPageNumber, MaxFaceDisplayed, ScreenSizeChanged,
                SelectedFaces, facesWithIntendedActions, unidentifiedFacesInCurrentClusterView
            );

            // The window starts at page number times page size. For example, page 2 with 20 faces
            // per page starts at item 40 and holds up to 20 faces.
            unidentifiedFacesInCurrentClusterViewWindow = new EntityCollectionViewWindow<TrackedFace>(
                unidentifiedFacesInCurrentClusterView, MaxFaceDisplayed, newDisplayedPageNumber * MaxFaceDisplayed);

            displayedPageNumber = newDisplayedPageNumber;

            // The handler is attached after the window is built, so only later changes reach it.
            unidentifiedFacesInCurrentClusterViewWindow.CollectionChanged += UnidentifiedFacesInCurrentClusterViewWindow_CollectionChanged;
        }

        /// <summary>
        /// Applies changes in the window to UnidentifiedFaceViewModels and then refreshes the
        /// derived properties. Follow-up navigation is posted rather than run inline, and nothing
        /// happens while lone faces are shown.
        /// </summary>
        private void UnidentifiedFacesInCurrentClusterViewWindow_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            bool displayNextProcessWaiting = false;

            if (IsDisplayingLoneFaces == false)
            {

                if (logger.IsTraceEnabled)
                {
                    logger.Trace("UnidentifiedFacesInCurrentClusterViewWindow_CollectionChanged");
                    logger.Trace("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}", e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                    logger.Trace("NumViewModels: {0}", unidentifiedFacesInCurrentClusterView.Count);
                }

                try
                {
                    switch (e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            // Each new face gets a view model from the cache and is inserted at
                            // its window position. For example, NewStartingIndex 3 with two items
                            // inserts at positions 3 and 4.
                            for (int i = 0; i < e.NewItems.Count; i++)
                            {
                                var newItem = (TrackedFace)e.NewItems[i];
                                var viewModel = GetCachedUnidentifiedItemSync(newItem);

                                var key = viewModel.Face.Id;
                                if (cachedUnidentifiedItemViewModels.ContainsKey(key))
                                {
                                    cachedUnidentifiedItemViewModels[viewModel.Face.Id] = viewModel;
                                }
                                else
                                {
                                    cachedUnidentifiedItemViewModels.Add(key, viewModel);
                                }

                                UnidentifiedFaceViewModels.Insert(i + e.NewStartingIndex, viewModel);
                            }
                            break;
                        case NotifyCollectionChangedAction.Remove:
                            // Walks backwards from the last removed position so that removing an
                            // item does not shift the ones still to be removed. For example,
                            // OldStartingIndex 2 with 3 items removes positions 4, 3 and 2.
                            for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; i--)
                            {
                                var viewModel = UnidentifiedFaceViewModels[i];
                                RemovedFace(viewModel);

                                UnidentifiedFaceViewModels.RemoveAt(i);
                            }

                            // If the whole cluster is empty, the operation is marked as a removal
                            // and the next person is shown after the notifications. If only the
                            // page is empty, more faces from the same cluster are loaded.
                            if (unidentifiedFacesInCurrentClusterView.Count <= 0)
                            {
                                displayNextProcessWaiting = true;

                                selectedClusterInfo.IsItemOperationRemove = true;
                            }
                            else if (UnidentifiedFaceViewModels.Count == 0)
                            {
                                // Post queues the work on the current synchronization context, so
                                // it runs after this handler returns instead of changing the
                                // collections while they are still being updated.
                                System.Threading.SynchronizationContext.Current.Post(async (state)
                                    => await DisplayMoreNextFacesForContext(),
                                    null
                                );
                            }
                            break;
                        case NotifyCollectionChangedAction.Reset:
                            // Ignored while isInitialized is false. When handled, the operation is
                            // recorded as a reset rather than an assignment or removal.
                            if (isInitialized)
                            {
                                selectedClusterInfo.IsItemAssigned = false;
                                selectedClusterInfo.IsItemOperationRemove = false;
                                selectedClusterInfo.IsItemOperationReset = true;
                                if (!IsDisplayingLoneFaces)
                                {
                                    var lastIndex = unidentifiedClustersView.Count - 1;
                                    // When the selected cluster is the last one or beyond it, the
                                    // handler moves to the next person. Otherwise it chooses
                                    // between repopulating the faces and advancing.
                                    if ((selectedClusterInfo.Index >= lastIndex))
                                    {
                                        displayNextProcessWaiting = true;
                                    }
                                    else
                                    {
                                        // Faces are repopulated when no total has been recorded
                                        // yet or the cluster still has faces. Otherwise the
                                        // handler advances only if the recorded total is at most
                                        // the global count. For example, 50 against 50 advances,
                                        // while 50 against 48 does nothing.
                                        if (TotalUnknownFaces == 0 || unidentifiedFacesInCurrentClusterView.Count > 0)
                                        {
                                            System.Threading.SynchronizationContext.Current.Post(async (state)
                                            => await PopulateFaces(),
                                            null
                                            );
                                        }
                                        else if (TotalUnknownFaces <= peopleCountPane.GlobalUnidentifiedFacesCount)
                                        {
                                            System.Threading.SynchronizationContext.Current.Post(async (state)
                                            => await DisplayNextPerson(),
                                            null
                                            );
                                        }

                                        // The global count is recorded so the next Reset compares
                                        // against it.
                                        TotalUnknownFaces = peopleCountPane.GlobalUnidentifiedFacesCount;
                                    }
                                }
                            }
                            break;

                        case NotifyCollectionChangedAction.Replace:

                            // Each replaced face is refreshed in place at its window position.
                            // Items that are not TrackedFace are skipped.
                            if (e.NewItems != null)
                            {
                                for (int i = 0; i < e.NewItems.Count; i++)
                                {
                                    var face = e.NewItems[i] as TrackedFace;
                                    if (face != null)
                                        RefreshUnidentifiedFaceViewModel(face, e.NewStartingIndex + i);
                                }
                            }

                            break;
                        // Any other action, such as Move, is handled by rebuilding the list from
                        // scratch.
                        default:
                            //Post operation requested again
                            System.Threading.SynchronizationContext.Current.Post(async (state)
                                => await PopulateFaces(),
                                null
                            );
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // If any branch throws, the error is logged and a full repopulation is posted
                    // so the list recovers.
                    logger.Error(ex, "UnidentifiedFacesInCurrentClusterViewWindow_CollectionChanged Received bad arguments! View will be repopulated");

                    //Post operation requested again
                    System.Threading.SynchronizationContext.Current.Post(async (state)
                        => await PopulateFaces(),
                        null
                    );
                }
                // The handler is synchronous, so these notifications are started but not awaited.
                RaisePropertyChanged(() => IsAtLeastOneUnidentifiedFaceAvailable);
                RaisePropertyChanged(() => IsNoRemainingSuggestionsForCluster);
                RaisePropertyChanged(() => IsDisplayingResetAndCommitButtons);
                RaisePropertyChanged(() => IsDisplayingClusteredFaceTitle);
                RaisePropertyChanged(() => IsDisplayingDefaultEmptyMessage);
                RaisePropertyChanged(() => IsEmptyFacesMessageDisplayed);
                RaisePropertyChanged(() => IsDisplayingAnyFaces);
                RaisePropertyChanged(() => IsDisplayingMoreButton);
                RaisePropertyChanged(() => IsDisplayingCarouselNavigationArrows);
                peopleCountPane.UpdateCount();

                //Added because of issue when System.InvalidOperationException: Collection was modified; enumeration operation may not execute.
                //This was in UnidentifiedFaceViewModels.Add() where UnidentifiedFaceViewModels was observable collection.
                if (displayNextProcessWaiting)
                {
                    // Posted after the notifications and the count update, so those run before the
                    // next person is displayed.
                    System.Threading.SynchronizationContext.Current.Post(async (state)
                                            => await DisplayNextPerson(),
                                            null
                                            );
                }
            }
        }

        /// <summary>
        /// Builds the live view of clusters and attaches its change handler. Any previous view is
        /// released first.
        /// </summary>
        private void InitializeUnidentifiedFacesInClusterView()
        {
            logger.Trace("InitializeUnidentifiedFacesInClusterView()");

            ClearUnidentifiedFacesInClusterView();

            // A cluster is a person who is not yet identified, has an external cluster Id and has
            // more than one face. People with a single face are left out of this view.
            unidentifiedClustersView = new EntityCollectionView<TrackedPerson>(NordetiaDataProvider.People,
                p => p.IdentificationStatus == PersonIdentificationStatus.NotIdentified
                && !string.IsNullOrEmpty(p.ExternalClusterId)
                && p.FacesCount > 1
            );
            unidentifiedClustersView.CollectionChanged += UnidentifiedClustersView_CollectionChanged;

            // Sort first by number of faces descending, then by ID ascending
            unidentifiedClustersView.SortDescriptions.Add(new SortDescription("FacesCount", ListSortDirection.Descending));
            unidentifiedClustersView.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Ascending));
        }
    }
}
