/*
 * Keeps the face-review workspace in step with several filtered views of tracked faces and
 * clusters. The cluster list, the lone-face view, the saved-for-later view and the paged windows
 * over the last two each raise change events. Handlers turn adds, removes, resets and replaces
 * into updates of the selectedClusterInfo position, of UnidentifiedFaceViewModels and the cached
 * view-model dictionary, and into a burst of property-change notifications for bindings. Window
 * initialisers create their underlying view first when it is null, then page it at
 * maxFaceDisplayed. Heavier follow-up work such as PopulateFaces, DisplayNextPerson and
 * DisplayMoreNextFacesForContext is posted to the current SynchronizationContext, so it runs only
 * after the handler and the raising collection have finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Unidentified;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// The ViewModel for the main UI View that contains three subsets: 
    /// a column for identifying unknown faces manually, 
    /// a column for assigning names to faces in the column above and 
    /// a large column for reviewing ranked face matches.
    /// </summary>
    public partial class UnidentifiedWorkspaceViewModel
        : WorkspaceViewModel,
        IUnidentifiedFaceParent,
        IPhotoDetailsPaneParent
    {
        /* These partial handlers are sent to the UI so when the UI needs to scroll to a face, it uses the positional information we've sent.*/
        #region Partial Handlers

        private void UnidentifiedClustersView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Records whether the workspace should move on to the next person or context once the
            // switch is done; that move is posted at the very end so it does not run inside the
            // collection's own notification.
            bool lastFaceDeleted = false;
            // The three operation flags describe only the current event, so they are cleared first
            // and set again only by the branch that applies.
            selectedClusterInfo.IsItemAssigned = false;
            selectedClusterInfo.IsItemOperationReset = false;
            selectedClusterInfo.IsItemOperationRemove = false;

            try
            {
                #region Collection change action
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Cluster position bookkeeping is done only while clusters are shown; in
                        // lone-face mode the selected index refers to the lone-face list instead.
                        if (IsDisplayingLoneFaces == false)
                        {
                            // When the view reports replacing items, the re-added cluster whose id
                            // matches the selection takes its new slot. Example: selection at
                            // Index 4 and re-inserted as the first new item at NewStartingIndex 2
                            // gives PreviousIndex 3, NextIndex 4, then Index 2.
                            if (unidentifiedClustersView.IsReplacingItems)
                            {
                                for (int i = 0; i < e.NewItems.Count; i++)
                                {
                                    TrackedPerson cluster = (TrackedPerson)e.NewItems[i];

                                    if (cluster.Id == selectedClusterInfo.TrackedItemId)
                                    {                                        
                                        // PreviousIndex and NextIndex are derived from the old
                                        // Index, so they must be set before Index is overwritten
                                        // below.
                                        selectedClusterInfo.PreviousIndex = (selectedClusterInfo.Index - 1);
                                        selectedClusterInfo.NextIndex = selectedClusterInfo.Index;
                                        selectedClusterInfo.IsItemAssigned = true;

                                        selectedClusterInfo.Index = (e.NewStartingIndex + i);
                                    }
                                }
                            }
                            else
                            {
                                // Update the ViewModelIndex to reflect the new ContextVM location
                                for (int i = e.NewStartingIndex; i < (e.NewStartingIndex + e.NewItems.Count); i++)
                                {
                                    // A plain insert at or before the selected slot pushes the
                                    // selection right once per inserted item. Example: Index 3
                                    // with two items added at 1 gives 1<=3 so Index 4, then 2<=4
                                    // so Index 5. A null Index fails the comparison and stays
                                    // null.
                                    if (i <= selectedClusterInfo.Index)
                                    {
                                        selectedClusterInfo.Index++;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // In lone-face mode an add while faces exist but none are shown asks
                            // for the next context, so the workspace does not stay blank.
                            if (IsAtLeastOneUnidentifiedFaceAvailable && !IsDisplayingAnyFaces)
                                lastFaceDeleted = true;
                        }
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        /* Only reposition or do anything if WorkspaceViewModel is initialized. */
                        if (isInitialized)
                        {
                            // Resets before initialisation are ignored, because
                            // selectedClusterInfo and the views may not be ready yet.
                            selectedClusterInfo.IsItemOperationReset = true;

                            if (IsDisplayingLoneFaces == false)
                            {
                                // A missing Index, or one past the end of the shrunken cluster
                                // list, means the selected cluster is gone. The handler then falls
                                // back to the first lone face, or to the empty-workspace message
                                // when there are none.
                                if (!selectedClusterInfo.Index.HasValue || selectedClusterInfo.Index > (unidentifiedClustersView.Count - 1))
                                {
                                    // The null-conditional makes a lone-face view that has not
                                    // been created yet count as empty, because null > 0 is false.
                                    if (unidentifiedFacesWithoutClusterView?.Count > 0)
                                    {
                                        selectedClusterInfo.Index = 0;
                                        selectedClusterInfo.TrackedItemId = unidentifiedFacesWithoutClusterView[0].Id;
                                        IsDisplayingSavedForLaterFaces = false;
                                        IsDisplayingLoneFaces = true;
                                        lastFaceDeleted = true;
                                    }
                                    else
                                    {
                                        IsDisplayingSavedForLaterFaces = false;
                                        IsDisplayingLoneFaces = false;
                                        DisplayEmptyWorkspaceMessageWhenEmpty();
                                    }
                                }
                                else
                                {
                                    // The index is still in range, so the selection keeps its
                                    // position and adopts the id of whichever cluster now sits
                                    // there.
                                    selectedClusterInfo.TrackedItemId = unidentifiedClustersView[selectedClusterInfo.Index.Value].Id;
                                    IsDisplayingSavedForLaterFaces = false;
                                    IsDisplayingLoneFaces = false;
                                }
                            }
                        }
                        break;

                    case NotifyCollectionChangedAction.Remove:
                        // Removals from the lone-face list are handled by the window handler. Here
                        // only the empty-workspace check below applies to them.
                        if (!IsDisplayingLoneFaces)
                        {
                            // During a replace the matching add re-places the selection, so the
                            // remove half of a replace does not move it.
                            if (!unidentifiedClustersView.IsReplacingItems)
                            {
                                // Update the ViewModelIndex to reflect the new ContextVM location
                                for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; i--)
                                {
                                    // The loop walks the removed range from last to first. Each
                                    // removed slot before the selection shifts it left by one.
                                    // Example: Index 5 with items at 1 and 2 removed gives 2<5 so
                                    // 4, then 1<4 so 3.
                                    if (i < selectedClusterInfo.Index)
                                    {
                                        selectedClusterInfo.Index--;
                                    }
                                    else if (i == selectedClusterInfo.Index)
                                    {
                                        // The selected cluster itself was removed, so a successor
                                        // is picked. It is the cluster that slid into the removed
                                        // slot, or the last cluster when the removal was at the
                                        // end, or 0 otherwise. Example: five clusters, the one at
                                        // 4 removed, Count now 4: 4 is not below 4 and is above 0,
                                        // so newIndex is 3.
                                        int newIndex = 0;
                                        if (e.OldStartingIndex < unidentifiedClustersView.Count)
                                        {
                                            // IndexOf of the item now at that slot yields its
                                            // position in the view. A negative result is treated
                                            // further down as no selectable cluster.
                                            newIndex = unidentifiedClustersView.IndexOf(unidentifiedClustersView[e.OldStartingIndex]);
                                        }
                                        else
                                        {
                                            if (e.OldStartingIndex > 0)
                                            {
                                                newIndex = unidentifiedClustersView.Count - 1;
                                            }
                                        }

                                        // When the removed selection was the last slot, NextIndex
                                        // wraps to the start. Otherwise it follows the stored
                                        // PreviousIndex while the index is still in range.
                                        if(selectedClusterInfo.Index == unidentifiedClustersView.Count)
                                        {
                                            selectedClusterInfo.NextIndex = 0;
                                        }
                                        else
                                        {
                                            if(selectedClusterInfo.Index <= (unidentifiedClustersView.Count - 1))
                                            {
                                                selectedClusterInfo.NextIndex = selectedClusterInfo.PreviousIndex + 1;
                                            }
                                            else
                                            {
                                                selectedClusterInfo.NextIndex = 0;
                                            }
                                        }
                                        
                                        // Marks the event as a removal only when the current
                                        // cluster's face view has no faces left.
                                        selectedClusterInfo.IsItemOperationRemove = unidentifiedFacesInCurrentClusterView.Count < 1;
                                        // PreviousIndex wraps to the last cluster when the
                                        // successor is the first. Example: Count 4 and newIndex 0
                                        // gives 3; newIndex 2 gives 1.
                                        selectedClusterInfo.PreviousIndex = (newIndex > 0 ? newIndex - 1 : (unidentifiedClustersView.Count - 1));                                        
                                        selectedClusterInfo.IsItemAssigned = true;
                                        lastFaceDeleted = true;

                                        // With no valid successor both display modes are cleared
                                        // and the posted move to the next person is cancelled.
                                        if (newIndex < 0)
                                        {
                                            IsDisplayingSavedForLaterFaces = false;
                                            IsDisplayingLoneFaces = false;
                                            lastFaceDeleted = false;
                                        }
                                        else
                                        {
                                            // Clusters remain, so the successor becomes the
                                            // selection by both index and id and the workspace
                                            // stays in cluster mode.
                                            if (unidentifiedClustersView.Count > 0)
                                            {
                                                selectedClusterInfo.Index = newIndex;
                                                selectedClusterInfo.TrackedItemId = unidentifiedClustersView[newIndex].Id;
                                                IsDisplayingSavedForLaterFaces = false;
                                                IsDisplayingLoneFaces = false;
                                            }
                                            else
                                            {
                                                // No clusters are left, so the workspace switches to
                                                // lone-face mode at the first lone face when there
                                                // is one.
                                                if (unidentifiedFacesWithoutClusterView.Count > 0)
                                                {
                                                    selectedClusterInfo.Index = 0;
                                                    selectedClusterInfo.TrackedItemId = unidentifiedFacesWithoutClusterView[0].Id;
                                                    IsDisplayingSavedForLaterFaces = false;
                                                    IsDisplayingLoneFaces = true;
                                                }
                                                else
                                                {
                                                    // Nothing is left in either list, so no next person
                                                    // is requested and the empty message check below
                                                    // decides what is shown.
                                                    IsDisplayingSavedForLaterFaces = false;
                                                    IsDisplayingLoneFaces = false;
                                                    lastFaceDeleted = false;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Runs after every removal in either mode, so emptying the last list shows
                        // the empty-workspace message.
                        DisplayEmptyWorkspaceMessageWhenEmpty();
                        break;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception in the bookkeeping is treated as bad event arguments. Posting
                // PopulateFaces rebuilds the faces after the handler returns instead of
                // re-entering the collection mid-notification.
                logger.Error(ex, "UnidentifiedClustersView_CollectionChanged Received bad arguments! View will be repopulated");
                SynchronizationContext.Current.Post(async (state) =>
                {
                    await PopulateFaces();
                }, null);
            }

            // Raised after every event, including failed ones, because carousel arrow visibility
            // depends on the cluster count and the selected position.
            RaisePropertyChanged(() => IsDisplayingCarouselNavigationArrows);

            // The posted DisplayNextPerson reads the selection and mode chosen above, so those
            // must be settled before this point.
            if(lastFaceDeleted)
            {
                SynchronizationContext.Current.Post(async (state) =>
                {
                    await DisplayNextPerson();
                }, null);
            }
        }

        /// <summary>
        /// Rebuilds the paged window over the lone-face view. The old window is cleared, the view
        /// is created if missing, and a page number that keeps the user near the same faces is
        /// recalculated before the new window is built.
        /// </summary>
        private void InitializeUnidentifiedFacesWithoutClusterViewWindow()
        {
            logger.Trace("InitializeUnidentifiedFacesWithoutClusterViewWindow()");

            ClearUnidentifiedFacesWithoutClusterViewWindow();

            // Initialize the FacesView if it is null 
            if (unidentifiedFacesWithoutClusterView == null)
                InitializeUnidentifiedFacesWithoutClusterView();

            // Allow user to toggle page size without changing the location by adjusting the page number
            // to align with the new window size
            int newDisplayedPageNumber = ViewExtensions.SetUnknownNewDisplayedPageNumber(
                displayedPageNumber,
                maxFaceDisplayed,
                ScreenSizeChanged,
                SelectedFaces,
                facesWithIntendedActions,
                unidentifiedFacesWithoutClusterView);
            // The window starts at page times page size. Example: maxFaceDisplayed 20 and page 2
            // start the window at face 40.
            unidentifiedFacesWithoutClusterViewWindow = new EntityCollectionViewWindow<TrackedFace>(unidentifiedFacesWithoutClusterView, maxFaceDisplayed, (newDisplayedPageNumber * maxFaceDisplayed));
            // The page number is stored only after the window is built, so both always describe
            // the same offset.
            displayedPageNumber = newDisplayedPageNumber;
            // This handler mirrors the window's changes into UnidentifiedFaceViewModels, which the
            // UI binds to.
            unidentifiedFacesWithoutClusterViewWindow.CollectionChanged += UnidentifiedFacesWithoutClusterViewWindow_CollectionChanged;
        }

        private void InitializeUnidentifiedFacesWithoutClusterView()
        {
            logger.Trace("InitializeUnidentifiedFacesWithoutClusterView()");

            // Create the unknown identity view model to wrap the unknown identity
            // model collection
            ClearUnidentifiedFacesWithoutClusterView();
            // Lone faces are unidentified, unsuggested, undeleted, not saved for later and alone
            // in their cluster. The SavedForLater test keeps this view disjoint from the
            // saved-for-later view.
            unidentifiedFacesWithoutClusterView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, (f) =>
                f.IdentificationStatus == PersonIdentificationStatus.NotIdentified &&
                f.SuggestionId == null &&
                f.Deleted == false &&
                f.SavedForLater == false &&

                /* For Known Cluster->Unknown Faces, we still need to divide if faces are cluster or lone.*/
                f.NumFacesInCluster == 1
            );
                
            /* Partial Handler */
            /* This is a promise to the UI; If unidentifiedFacesWithoutClusterView changes; update the UI component to reflect this change. */
            unidentifiedFacesWithoutClusterView.CollectionChanged += UnidentifiedFacesWithoutClusterView_CollectionChanged;

            // Faces are ordered by Id, highest first, so window positions follow that order.
            unidentifiedFacesWithoutClusterView.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Descending));
            // The lone-face title depends on this view existing and its count, so bindings are
            // told to re-read it.
            RaisePropertyChanged(() => IsDisplayingLoneFacesTitle);
        }

        /// <summary>
        /// Listens to the whole lone-face view rather than the window. A removal may empty the
        /// workspace, and the More button reflects how many faces remain beyond the page.
        /// </summary>
        private void UnidentifiedFacesWithoutClusterView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    DisplayEmptyWorkspaceMessageWhenEmpty();
                    break;
            }

            if (IsDisplayingLoneFaces)
            {
                RaisePropertyChanged(() => IsDisplayingMoreButton);
            }

        }

        /// <summary>
        /// Builds the face list for the selected cluster. It uses the selection's id, or the first
        /// cluster when there is no selection.
        /// </summary>
        private void InitializeUnidentifiedFacesInCurrentClusterView()
        {
            logger.Trace("InitializeUnidentifiedFacesInCurrentClusterView()");

            // Dispose the old FacesView model
            ClearUnidentifiedFacesInCurrentClusterView();

            // If there is neither a selection nor any cluster, the id stays null. Comparing a long
            // with a null long? is false, so the view comes out empty.
            long? trackedPersonId = null;

            if (selectedClusterInfo != null)
            {
                trackedPersonId = selectedClusterInfo.TrackedItemId;
            }

            if (!trackedPersonId.HasValue && unidentifiedClustersView?.Count > 0)
            {
                trackedPersonId = unidentifiedClustersView[0].Id;
            }

            // The filter captures the local id, so this view stays tied to one cluster and must be
            // rebuilt when the selection changes.
            unidentifiedFacesInCurrentClusterView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, (f) =>
                 f.PersonId.HasValue &&
                 f.PersonId.Value == trackedPersonId &&
                 f.Deleted == false &&
                f.SavedForLater == false
            );
            // Orders the cluster's faces by the date of their source image, newest first, looking
            // each image up through the image service by NordetiaImageId.
            ImageDateLookup.ApplyNewestFirst(unidentifiedFacesInCurrentClusterView, nordetiaImageService, DbContextScopeFactory, face => face.NordetiaImageId);
        }

        /// <summary>
        /// Mirrors the lone-face window into UnidentifiedFaceViewModels position for position.
        /// Events are ignored unless lone faces are the active mode.
        /// </summary>
        private void UnidentifiedFacesWithoutClusterViewWindow_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(IsDisplayingLoneFaces)
            {
                // The check skips building the trace arguments when tracing is off.
                if (logger.IsTraceEnabled)
                {
                    logger.Trace("UnidentifiedFacesWithoutClusterViewWindow_CollectionChanged");
                    logger.Trace("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}",
                        e.Action,
                        e.NewItems?.Count,
                        e.NewStartingIndex,
                        e.OldItems?.Count,
                        e.OldStartingIndex);

                    logger.Trace("NumViewModels: {0}", unidentifiedFacesWithoutClusterView.Count);
                }


                try
                {
                    switch (e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            // Each added face gets a view model through the cache helper, is
                            // stored in the cache under its face id, and is inserted at
                            // NewStartingIndex + i so list positions match the window.
                            for (int i = 0; i < e.NewItems.Count; i++)
                            {
                                TrackedFace face = (TrackedFace)e.NewItems[i];
                                // We have faces in the group
                                if (unidentifiedFacesWithoutClusterViewWindow.Count > 0)
                                {
                                    /* UnidentifiedFaceViewModels is the items in the Collection view */
                                    UnidentifiedFaceViewModel faceViewModel = GetCachedUnidentifiedItemSync(face);
                                    long faceViewModelId = faceViewModel.Face.Id;

                                    // The cache holds one view model per face id. An existing
                                    // entry is overwritten so later lookups get the instance that
                                    // is in the list.
                                    if (cachedUnidentifiedItemViewModels.ContainsKey(faceViewModelId))
                                    {
                                        cachedUnidentifiedItemViewModels[faceViewModel.Face.Id] = faceViewModel;
                                    }
                                    else
                                    {
                                        cachedUnidentifiedItemViewModels.Add(faceViewModel.Face.Id, faceViewModel);
                                    }
                                    UnidentifiedFaceViewModels.Insert(i + e.NewStartingIndex, faceViewModel);
                                }
                            }
                            break;
                        case NotifyCollectionChangedAction.Remove:
                            // The removed range is walked from last to first. Removing higher
                            // slots first leaves the lower indexes still pointing at the right
                            // view models.
                            for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; i--)
                            {
                                UnidentifiedFaceViewModel unidentifiedFaceViewModel = UnidentifiedFaceViewModels[i];

                                if (unidentifiedFaceViewModel != null)
                                {
                                    // RemovedFace runs before the list removal so it can decide
                                    // whether the face's cached view model and pending action
                                    // survive.
                                    RemovedFace(unidentifiedFaceViewModel);
                                    UnidentifiedFaceViewModels.Remove(unidentifiedFaceViewModel);
                                }
                            }

                            // With no lone faces left but clusters remaining, the workspace moves
                            // on to the next person. If only the current page emptied, more faces
                            // are loaded instead.
                            if (unidentifiedFacesWithoutClusterView.Count < 1 && unidentifiedClustersView.Count > 0)
                            {
                                SynchronizationContext.Current.Post(async (state) =>
                                {
                                    await DisplayNextPerson();
                                }, null);
                            }
                            else if (UnidentifiedFaceViewModels.Count == 0)
                            {
                                SynchronizationContext.Current.Post(async (state) =>
                                {
                                    await DisplayMoreNextFacesForContext();
                                }, null);
                            }
                            break;
                        case NotifyCollectionChangedAction.Reset:
                            if (isInitialized)
                            {
                                // Only the reset flag is raised for this event, and the
                                // unknown-face total is refreshed from the people count pane
                                // before the faces are rebuilt.
                                selectedClusterInfo.IsItemAssigned = false;
                                selectedClusterInfo.IsItemOperationRemove = false;
                                selectedClusterInfo.IsItemOperationReset = true;

                                TotalUnknownFaces = peopleCountPane.GlobalUnidentifiedFacesCount;
                                SynchronizationContext.Current.Post(async (state) =>
                                {
                                    await PopulateFaces();
                                }, null);
                            }
                            break;
                        // Replace refreshes each changed face's view model in place at its window
                        // position, without removing and re-inserting it.
                        case NotifyCollectionChangedAction.Replace:
                            if (e.NewItems != null)
                            {
                                for (int i = 0; i < e.NewItems.Count; i++)
                                {
                                    TrackedFace face = e.NewItems[i] as TrackedFace;

                                    if (face != null)
                                        RefreshUnidentifiedFaceViewModel(face, e.NewStartingIndex + i);
                                }
                            }
                            break;
                        // Move and any other action fall back to a full repopulation.
                        default:
                            SynchronizationContext.Current.Post(async (state) =>
                            {
                                await PopulateFaces();
                            }, null);

                            break;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "UnidentifiedFacesWithoutClusterViewWindow_CollectionChanged Received bad arguments! View will be repopulated");
                    SynchronizationContext.Current.Post(async (state) =>
                    {
                        await PopulateFaces();
                    }, null);
                }

                // Notifications are raised after every event, including failed ones, because each
                // of these visibility flags depends on the counts that may have just changed.
                RaisePropertyChanged(() => IsAtLeastOneUnidentifiedFaceAvailable);
                RaisePropertyChanged(() => IsDisplayingLoneFacesTitle);
                RaisePropertyChanged(() => IsDisplayingSavedForLaterFacesTitle);
                RaisePropertyChanged(() => IsDisplayingResetAndCommitButtons);
                RaisePropertyChanged(() => IsDisplayingCarouselNavigationArrows);
                RaisePropertyChanged(() => IsDisplayingClusteredFaceTitle);
                RaisePropertyChanged(() => IsDisplayingDefaultEmptyMessage);
                RaisePropertyChanged(() => IsEmptyFacesMessageDisplayed);
                RaisePropertyChanged(() => IsDisplayingAnyFaces);
                RaisePropertyChanged(() => IsDisplayingMoreButton);
                peopleCountPane.UpdateCount();

                // Clearing the flags here keeps them from carrying over into the next collection
                // event.
                selectedClusterInfo.IsItemAssigned = false;
                selectedClusterInfo.IsItemOperationReset = false;
                selectedClusterInfo.IsItemOperationRemove = false;
            }
        }

        /// <summary>
        /// Builds the saved-for-later window the same way as the lone-face window. It shares
        /// displayedPageNumber and maxFaceDisplayed, so only one of the two windows should be
        /// active at a time.
        /// </summary>
        private void InitializeUnidentifiedSavedForLaterFacesViewWindow()
        {
            logger.Trace("InitializeUnidentifiedSavedForLaterFacesViewWindow()");

            ClearUnidentifiedSavedForLaterFacesViewWindow();

            // Initialize the FacesView if it is null 
            if (unidentifiedSavedForLaterFacesView == null)
                InitializeUnidentifiedSavedForLaterFacesView();

            // Allow user to toggle page size without changing the location by adjusting the page number
            // to align with the new window size
            int newDisplayedPageNumber = ViewExtensions.SetUnknownNewDisplayedPageNumber(
                displayedPageNumber,
                maxFaceDisplayed,
                ScreenSizeChanged,
                SelectedFaces,
                facesWithIntendedActions,
                unidentifiedSavedForLaterFacesView);
            unidentifiedSavedForLaterFacesViewWindow = new EntityCollectionViewWindow<TrackedFace>(unidentifiedSavedForLaterFacesView, maxFaceDisplayed, (newDisplayedPageNumber * maxFaceDisplayed));
            displayedPageNumber = newDisplayedPageNumber;
            unidentifiedSavedForLaterFacesViewWindow.CollectionChanged += UnidentifiedSavedForLaterFacesViewWindow_CollectionChanged;
        }

        private void InitializeUnidentifiedSavedForLaterFacesView()
        {
            logger.Trace("InitializeUnidentifiedSavedForLaterFacesView()");

            // Create the unknown identity view model to wrap the unknown identity
            // model collection
            ClearUnidentifiedSavedForLaterFacesView();
            // Saved-for-later faces have no cluster-size test, so faces from clusters of any size
            // appear here once saved.
            unidentifiedSavedForLaterFacesView = new EntityCollectionView<TrackedFace>(NordetiaDataProvider.Faces, (f) =>
                f.IdentificationStatus == PersonIdentificationStatus.NotIdentified &&
                f.SuggestionId == null &&
                f.Deleted == false &&
                f.SavedForLater
            );

            /* Partial Handler */
            /* This is a promise to the UI; If unidentifiedSavedForLaterFacesView changes; update the UI component to reflect this change. */
            unidentifiedSavedForLaterFacesView.CollectionChanged += UnidentifiedSavedForLaterFacesView_CollectionChanged;

            // Ordered by ThumbnailId, highest first.
            unidentifiedSavedForLaterFacesView.SortDescriptions.Add(new SortDescription("ThumbnailId", ListSortDirection.Descending));
            RaisePropertyChanged(() => IsDisplayingSavedForLaterFacesTitle);
        }

        /// <summary>
        /// Listens to the whole saved-for-later view in every mode. Counts used by titles, empty
        /// messages and HasSavedForLaterFaces can change even when this list is not on screen.
        /// </summary>
        private void UnidentifiedSavedForLaterFacesView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    DisplayEmptyWorkspaceMessageWhenEmpty();
                    break;
            }

            RaisePropertyChanged(() => IsAtLeastOneUnidentifiedFaceAvailable);
            RaisePropertyChanged(() => IsDisplayingLoneFacesTitle);
            RaisePropertyChanged(() => IsDisplayingSavedForLaterFacesTitle);
            RaisePropertyChanged(() => IsDisplayingResetAndCommitButtons);
            RaisePropertyChanged(() => IsDisplayingCarouselNavigationArrows);
            RaisePropertyChanged(() => IsDisplayingClusteredFaceTitle);
            RaisePropertyChanged(() => IsDisplayingDefaultEmptyMessage);
            RaisePropertyChanged(() => IsSavedForLaterEmptyMessageDisplayed);
            RaisePropertyChanged(() => IsEmptyFacesMessageDisplayed);
            RaisePropertyChanged(() => IsDisplayingAnyFaces);
            RaisePropertyChanged(() => IsDisplayingMoreButton);
            RaisePropertyChanged(() => HasSavedForLaterFaces);
        }

        /// <summary>
        /// Mirrors the saved-for-later window into UnidentifiedFaceViewModels in the same way as
        /// the lone-face window. Events are ignored unless saved-for-later faces are the active
        /// mode.
        /// </summary>
        private void UnidentifiedSavedForLaterFacesViewWindow_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDisplayingSavedForLaterFaces)
            {
                if (logger.IsTraceEnabled)
                {
                    logger.Trace("UnidentifiedSavedForLaterFacesViewWindow_CollectionChanged");
                    logger.Trace("Action=>{0}. NewItems: {1}; NewStartingIndex: {2}; OldItems: {3}; OldStartingIndex: {4}",
                        e.Action,
                        e.NewItems?.Count,
                        e.NewStartingIndex,
                        e.OldItems?.Count,
                        e.OldStartingIndex);

                    logger.Trace("NumViewModels: {0}", unidentifiedSavedForLaterFacesView.Count);
                }


                try
                {
                    switch (e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            for (int i = 0; i < e.NewItems.Count; i++)
                            {
                                TrackedFace face = (TrackedFace)e.NewItems[i];
                                // We have faces in the group
                                if (unidentifiedSavedForLaterFacesViewWindow.Count > 0)
                                {
                                    /* UnidentifiedFaceViewModels is the items in the Collection view */
                                    UnidentifiedFaceViewModel faceViewModel = GetCachedUnidentifiedItemSync(face);
                                    long faceViewModelId = faceViewModel.Face.Id;

                                    if (cachedUnidentifiedItemViewModels.ContainsKey(faceViewModelId))
                                    {
                                        cachedUnidentifiedItemViewModels[faceViewModel.Face.Id] = faceViewModel;
                                    }
                                    else
                                    {
                                        cachedUnidentifiedItemViewModels.Add(faceViewModel.Face.Id, faceViewModel);
                                    }
                                    UnidentifiedFaceViewModels.Insert(i + e.NewStartingIndex, faceViewModel);
                                }
                            }
                            break;
                        case NotifyCollectionChangedAction.Remove:
                            for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; i--)
                            {
                                UnidentifiedFaceViewModel unidentifiedFaceViewModel = UnidentifiedFaceViewModels[i];

                                if (unidentifiedFaceViewModel != null)
                                {
                                    RemovedFace(unidentifiedFaceViewModel);
                                    UnidentifiedFaceViewModels.Remove(unidentifiedFaceViewModel);
                                }
                            }

                            // When the saved list empties while clusters or lone faces remain, the
                            // workspace moves to the next person. The null-conditional counts a
                            // missing lone-face view as empty.
                            if (unidentifiedSavedForLaterFacesView.Count < 1 &&
                                (unidentifiedClustersView.Count > 0 || unidentifiedFacesWithoutClusterView?.Count > 0))
                            {
                                SynchronizationContext.Current.Post(async (state) =>
                                {
                                    await DisplayNextPerson();
                                }, null);
                            }
                            else if (UnidentifiedFaceViewModels.Count == 0)
                            {
                                SynchronizationContext.Current.Post(async (state) =>
                                {
                                    await DisplayMoreNextFacesForContext();
                                }, null);
                            }
                            break;
                        case NotifyCollectionChangedAction.Reset:
                            // TotalUnknownFaces equal to -1 acts as a marker. If it is set, the
                            // cluster face views are rebuilt and repopulated. If not, it is set to
                            // -1 and the workspace moves to the next person. Example: a total of
                            // 12 becomes -1 with DisplayNextPerson. A following reset, if nothing
                            // has changed the total in between, takes the rebuild branch.
                            peopleCountPane.UpdateCount();
                            if (TotalUnknownFaces == -1)
                            {
                                InitializeUnidentifiedFacesInClusterView();
                                // The current-cluster view is rebuilt after the other view, and
                                // its filter captures the selection as it is at this moment.
                                InitializeUnidentifiedFacesInCurrentClusterView();
                                SynchronizationContext.Current.Post(async (state) =>
                                {
                                    await PopulateFaces();
                                }, null);                                
                            }
                            else
                            {
                                TotalUnknownFaces = -1;
                                SynchronizationContext.Current.Post(async (state) =>
                                {
                                    await DisplayNextPerson();
                                }, null);
                            }
                            break;
                        // Replace refreshes each changed face's view model in place, as in the
                        // lone-face handler.
                        case NotifyCollectionChangedAction.Replace:
                            if (e.NewItems != null)
                            {
                                for (int i = 0; i < e.NewItems.Count; i++)
                                {
                                    TrackedFace face = e.NewItems[i] as TrackedFace;

                                    if (face != null)
                                        RefreshUnidentifiedFaceViewModel(face, e.NewStartingIndex + i);
                                }
                            }
                            break;
                        default:
                            SynchronizationContext.Current.Post(async (state) =>
                            {
                                await PopulateFaces();
                            }, null);

                            break;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "UnidentifiedSavedForLaterFacesViewWindow_CollectionChanged Received bad arguments! View will be repopulated");
                    SynchronizationContext.Current.Post(async (state) =>
                    {
                        await PopulateFaces();
                    }, null);
                }

                RaisePropertyChanged(() => IsAtLeastOneUnidentifiedFaceAvailable);
                RaisePropertyChanged(() => IsDisplayingLoneFacesTitle);
                RaisePropertyChanged(() => IsDisplayingSavedForLaterFacesTitle);
                RaisePropertyChanged(() => IsDisplayingResetAndCommitButtons);
                RaisePropertyChanged(() => IsDisplayingCarouselNavigationArrows);
                RaisePropertyChanged(() => IsDisplayingClusteredFaceTitle);
                RaisePropertyChanged(() => IsDisplayingDefaultEmptyMessage);
                RaisePropertyChanged(() => IsEmptyFacesMessageDisplayed);
                RaisePropertyChanged(() => IsDisplayingAnyFaces);
                RaisePropertyChanged(() => IsDisplayingMoreButton);
                peopleCountPane.UpdateCount();
            }
        }

        /// <summary>
        /// Decides what happens to a face's view model when it leaves the visible window. It is
        /// always removed from the selection. It stays cached with its pending action if the face
        /// is still in the active view, for example when it has only moved off the page. Otherwise
        /// both the pending action and the cache entry are dropped.
        /// </summary>
        private void RemovedFace(UnidentifiedFaceViewModel faceVM)
        {
            RemoveFromSelections(faceVM);

            EntityCollectionView<TrackedFace> currentFacesView = GetCurrentUnidentifiedFacesView();
            // The pending action is kept only when the face is both marked for an action and still
            // present in the current view. Any scans the whole view, so the cost grows with the
            // view's size.
            bool faceInFacesViewWithFutureIntent = facesWithIntendedActions.Contains(faceVM) &&
                currentFacesView != null &&
                currentFacesView.Cast<TrackedFace>().Any(f => f.Id == faceVM.Face.Id);

            if (faceInFacesViewWithFutureIntent)
            {
                // The cache entry is rewritten with this instance so the pending action is found
                // again when the face comes back into the window.
                cachedUnidentifiedItemViewModels[faceVM.Face.Id] = faceVM;
                UpdateFaceSelectionCount();
            }
            else
            {
                // The face has left the view, so its pending action and cached view model are
                // discarded. The selection count is updated in both branches.
                RemoveFromFacesWithFutureIntent(faceVM);
                cachedUnidentifiedItemViewModels.Remove(faceVM.Face.Id);
                UpdateFaceSelectionCount();
            }
        }

        #endregion
    }
}
