/*
 * Keeps a selected-cluster cursor and several filtered, sorted face views in step with
 * collection-change notifications. Changes to the tracked-people list move selectedClusterInfo's
 * Index, PreviousIndex, NextIndex and operation flags so the selection follows inserts, removals
 * and resets. When the current list runs out, the handlers switch the display among clusters,
 * saved-for-later faces and lone faces. Face views are built over NordetiaDataProvider.Faces with
 * a filter and an ascending Id sort, and paged windows are cut from those views, with a view
 * created on demand before its window. Follow-up work (suspend, close, refresh, save) is posted to
 * the current SynchronizationContext so it runs after the handler returns.
 */
#region using
using Nordetia.Core.Models;
using Nordetia.ViewModels.Unidentified.Interfaces;
using System;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Threading;
#endregion using
namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
    {
        #region C adapter for V Faces minus the selected cluster and the exclusions
        /// <summary>
        /// Realigns the selected cluster with the tracked-people list after each change. The three
        /// operation flags are cleared first so each notification reports only its own kind of
        /// change. postSuspend records whether a suspend step must be queued once the switch and
        /// the SelectedCluster notification are done.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTrackedPeopleCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var postSuspend = false;

            selectedClusterInfo.IsItemAssigned = false;
            selectedClusterInfo.IsItemOperationReset = false;
            selectedClusterInfo.IsItemOperationRemove = false;
            try
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        if (!IsDisplayingLoneFaces)
                        {
                            // While clusterViews is replacing items, removals are ignored below
                            // and the selected person is found again by Id when it is re-added.
                            // For example, a selection at Index 4 re-added as the second of the
                            // new items at NewStartingIndex 2 gives PreviousIndex 3, NextIndex 4
                            // and Index 3.
                            if (clusterViews.IsReplacingItems)
                            {
                                for (int i = 0; i < e.NewItems.Count; i++)
                                {
                                    var person = (TrackedPerson)e.NewItems[i];

                                    if (person.Id == selectedClusterInfo.TrackedItemId)
                                    {
                                        selectedClusterInfo.PreviousIndex = selectedClusterInfo.Index - 1;
                                        selectedClusterInfo.NextIndex = selectedClusterInfo.Index;
                                        selectedClusterInfo.IsItemAssigned = true;
                                        selectedClusterInfo.Index = e.NewStartingIndex + i;
                                    }
                                }
                            }
                            else
                            {
                                // A plain insert at or before the selection pushes it forward once
                                // per inserted item. Each check uses the already shifted Index, so
                                // with Index 3 and two items inserted at 1 the Index goes to 4,
                                // then 5. A null Index compares false and stays null.
                                for (int i = e.NewStartingIndex; i < e.NewStartingIndex + e.NewItems.Count; i++)
                                {
                                    if (i <= selectedClusterInfo.Index)
                                    {
                                        selectedClusterInfo.Index++;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When lone faces are shown, a new cluster only matters if
                            // unidentified faces exist but none are on screen, in which case a
                            // suspend is queued.
                            if (IsAtLeastOneUnidentifiedFaceAvailable
                                && !IsDisplayingAnyFaces)
                            {
                                postSuspend = true;
                            }
                        }
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        // Resets are handled only while the workspace is active. If the old Index
                        // now lies past the last cluster, the selection falls back to the first
                        // saved-for-later face, then to the first lone face, and a suspend is
                        // queued. If neither list has faces, the selection is left unchanged.
                        if (isActive)
                        {
                            selectedClusterInfo.IsItemOperationReset = true;
                            if (!IsDisplayingLoneFaces)
                            {
                                if (selectedClusterInfo.Index > clusterViews.Count - 1)
                                {
                                    if (savedForLaterFaces?.Count > 0)
                                    {
                                        selectedClusterInfo.Index = 0;
                                        selectedClusterInfo.TrackedItemId = savedForLaterFaces[0].Id;
                                        IsDisplayingSavedForLaterFaces = true;
                                        IsDisplayingLoneFaces = false;

                                        postSuspend = true;
                                    }
                                    else if (loneFaces?.Count > 0)
                                    {
                                        selectedClusterInfo.Index = 0;
                                        selectedClusterInfo.TrackedItemId = loneFaces[0].Id;
                                        IsDisplayingSavedForLaterFaces = false;
                                        IsDisplayingLoneFaces = true;

                                        postSuspend = true;
                                    }
                                }
                                else
                                {
                                    // The Index is still in range, but the person at that position
                                    // may differ after a reset, so the tracked Id is read again
                                    // from the list.
                                    selectedClusterInfo.TrackedItemId = clusterViews[selectedClusterInfo.Index.Value].Id;
                                    IsDisplayingSavedForLaterFaces = false;
                                    IsDisplayingLoneFaces = false;
                                }
                            }
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Removed positions are walked from last to first, so a decrement made for
                        // a later position cannot shift the comparison for an earlier one. With
                        // Index 5 and positions 1..2 removed, i=2 gives 4 and then i=1 gives 3.
                        if (!IsDisplayingLoneFaces && !clusterViews.IsReplacingItems)
                        {
                            for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; i--)
                            {
                                if (i < selectedClusterInfo.Index)
                                {
                                    selectedClusterInfo.Index--;
                                }
                                else if (i == selectedClusterInfo.Index)
                                {
                                    // end becomes the position of the item that now sits at the
                                    // removed start, which is the successor of the removed
                                    // selection. If the start lies past the shortened list and is
                                    // above zero, end is the last position. Otherwise end stays 0.
                                    // Example: with 5 clusters, removing position 4 leaves Count
                                    // 4, so end is 3.
                                    var end = 0;

                                    if (e.OldStartingIndex < clusterViews.Count)
                                    {
                                        end = clusterViews.IndexOf(clusterViews[e.OldStartingIndex]);
                                    }
                                    else if (e.OldStartingIndex > 0)
                                    {
                                        end = clusterViews.Count - 1;
                                    }

                                    // NextIndex wraps to 0 when the removed selection was at the
                                    // end of the shortened list. Otherwise it is set one past the
                                    // old PreviousIndex.
                                    if (selectedClusterInfo.Index == clusterViews.Count)
                                    {
                                        selectedClusterInfo.NextIndex = 0;
                                    }
                                    else if (selectedClusterInfo.Index <= clusterViews.Count - 1)
                                    {
                                        selectedClusterInfo.NextIndex = selectedClusterInfo.PreviousIndex + 1;
                                    }
                                    else
                                    {
                                        selectedClusterInfo.NextIndex = 0;
                                    }

                                    // The remove flag is set only when the selected person's face
                                    // view holds no faces. PreviousIndex wraps to the last cluster
                                    // when the successor is at position 0.
                                    selectedClusterInfo.IsItemOperationRemove = allFaces.Count < 1;
                                    selectedClusterInfo.PreviousIndex = end > 0 ? end - 1 : clusterViews.Count - 1;
                                    selectedClusterInfo.IsItemAssigned = true;

                                    postSuspend = true;

                                    // Fallback order after the selected cluster is removed: the
                                    // successor cluster while any clusters remain, then the first
                                    // saved-for-later face, then the first lone face. A negative
                                    // end only clears the display flags.
                                    if (end < 0)
                                    {
                                        IsDisplayingSavedForLaterFaces = false;
                                        IsDisplayingLoneFaces = false;
                                    }
                                    else if (clusterViews.Count > 0)
                                    {
                                        selectedClusterInfo.Index = end;
                                        selectedClusterInfo.TrackedItemId = clusterViews[end].Id;
                                        IsDisplayingSavedForLaterFaces = false;
                                        IsDisplayingLoneFaces = false;
                                    }
                                    else if (savedForLaterFaces.Count > 0)
                                    {
                                        selectedClusterInfo.Index = 0;
                                        selectedClusterInfo.TrackedItemId = savedForLaterFaces[0].Id;
                                        IsDisplayingSavedForLaterFaces = true;
                                        IsDisplayingLoneFaces = false;
                                    }
                                    else if (loneFaces.Count > 0)
                                    {
                                        selectedClusterInfo.Index = 0;
                                        selectedClusterInfo.TrackedItemId = loneFaces[0].Id;
                                        IsDisplayingSavedForLaterFaces = false;
                                        IsDisplayingLoneFaces = true;
                                    }
                                }
                            }
                        }
                        // Raised for every Remove, whichever branch ran, because any removal may
                        // leave a list empty.
                        RaiseEmptyStateChanged();
                        break;
                }
            }
            catch (Exception ex)
            {
                // On failure the face views are rebuilt by blocking on the refresh, and
                // SelectedCluster is still raised afterwards.
                logger.Error(ex, "Handling tracked people change failed");

                RefreshFaceViewsAsync().Wait();
            }
            RaisePropertyChanged("SelectedCluster");

            if (postSuspend)
            {
                // Post queues the suspend on the current context so it runs after this
                // notification completes. This relies on the event being raised on a thread that
                // has a current SynchronizationContext.
                SynchronizationContext.Current.Post(HandleSuspendAsync, null);
            }
        }

        /// <summary>
        /// Replaces the lone-faces window. The lone-face view is created first if it is missing,
        /// FindFaceSlotIndex picks the page, and the window takes pageSize items from offset
        /// pageIndex * pageSize (page 3 with size 20 starts at 60). currentPage keeps that page so
        /// a later rebuild starts there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateUnidentifiedFacesWindow()
        {
            logger.Trace("Method called");
            ClearUnclusteredFaceWindow();

            int pageIndex;

            bool isViewMissing = loneFaces == null;
            if (isViewMissing)
            {
                CreateUnidentifiedFacesView();
            }

            pageIndex = SelectionIndexing.SelectionIndexHelper.FindFaceSlotIndex(currentPage, pageSize, ScreenSizeChanged, SelectedFaces, excludedFaces, loneFaces);

            loneFacesWindow = new Nordetia.Core.Collections.EntityCollectionViewWindow<Nordetia.Core.Models.TrackedFace>(loneFaces, pageSize, pageIndex * pageSize);
            currentPage = pageIndex;
            // Window changes are mirrored into the face view models by the handler below.
            loneFacesWindow.CollectionChanged += UnidentifiedFacesWithoutClusterViewWindow_CollectionChanged;
        }

        /// <summary>
        /// Lone faces are faces with no TrackedPersonId, sorted by ascending Id. The previous view
        /// is cleared before the field is replaced, and UnidentifiedFaces is raised so bindings
        /// pick up the new instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateUnidentifiedFacesView()
        {
            logger.Trace("Method called");

            ClearLoneFaceView();
            loneFaces = new Nordetia.Core.Collections.EntityCollectionView<Nordetia.Core.Models.TrackedFace>(NordetiaDataProvider.Faces, o => o.TrackedPersonId == null);
            loneFaces.CollectionChanged += OnUnidentifiedFacesViewChanged;
            loneFaces.SortDescriptions.Add(new Nordetia.Core.Collections.SortDescription("Id", Nordetia.Core.Collections.ListSortDirection.Ascending));

            RaisePropertyChanged("UnidentifiedFaces");
        }

        /// <summary>
        /// A removal may empty the lone-face list, so the empty state is raised again. The window
        /// property is refreshed only while lone faces are the ones displayed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnUnidentifiedFacesViewChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    RaiseEmptyStateChanged();
                    break;
            }

            if (IsDisplayingLoneFaces)
            {
                RaisePropertyChanged("LoneFacesWindow");
            }
        }

        #endregion C adapter for V Faces minus the selected cluster and the exclusions

        #region C adapter for V Faces without Tracked Person
        /// <summary>
        /// Builds the face view for one person. The person is the selected cluster's tracked Id, or
        /// the first cluster's Id when none is selected. The lambda captures targetPersonId once,
        /// so a new selection needs a new view. If no Id is found, the filter matches faces whose
        /// TrackedPersonId is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreatePersonFacesView()
        {
            long? targetPersonId = null;

            logger.Trace("Method called");

            ClearClusterFaceView();

            if (selectedClusterInfo != null)
            {
                targetPersonId = selectedClusterInfo.TrackedItemId;
            }
            if (targetPersonId == null && clusterViews?.Count > 0)
            {
                targetPersonId = clusterViews[0].Id;
            }
            allFaces = new Nordetia.Core.Collections.EntityCollectionView<Nordetia.Core.Models.TrackedFace>(NordetiaDataProvider.Faces, o => o.TrackedPersonId == targetPersonId);

            allFaces.SortDescriptions.Add(new Nordetia.Core.Collections.SortDescription("Id", Nordetia.Core.Collections.ListSortDirection.Ascending));
        }

        /// <summary>
        /// Mirrors lone-faces window changes into UnidentifiedFaceViewModels and
        /// faceViewModelsById, and acts only while lone faces are displayed. The trace calls are
        /// guarded so their arguments are only formatted when tracing is on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UnidentifiedFacesWithoutClusterViewWindow_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var postSave = false;
            if (IsDisplayingLoneFaces)
            {
                if (logger.IsTraceEnabled)
                {
                    logger.Trace("Method called");
                    logger.Trace(">>>>>>>>>>>>> {0}, {1}, {2}, {3}, {4}", e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                    logger.Trace("--------- {0}", loneFaces.Count);
                }

                try
                {
                    switch (e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            // Each added face gets a view model built synchronously by blocking on
                            // Result, but only while the window has items. The model is stored
                            // under its face Id, replacing any earlier entry, and is inserted at
                            // its window position i + NewStartingIndex.
                            for (int i = 0; i < e.NewItems.Count; i++)
                            {
                                var face = (TrackedFace)e.NewItems[i];

                                if (loneFacesWindow.Count > 0)
                                {
                                    var newFace = CreateViewModelAsync(face).Result;

                                    var faceId = newFace.Face.Id;
                                    var isKnown = faceViewModelsById.ContainsKey(faceId);
                                    if (isKnown)
                                    {
                                        faceViewModelsById[newFace.Face.Id] = newFace;
                                    }
                                    else
                                    {
                                        faceViewModelsById.Add(newFace.Face.Id, newFace);
                                    }

                                    UnidentifiedFaceViewModels.Insert(i + e.NewStartingIndex, newFace);
                                }
                            }
                            break;
                        case NotifyCollectionChangedAction.Remove:
                            // Removes run from the highest index down so that lower indexes into
                            // UnidentifiedFaceViewModels stay valid. Null entries are skipped.
                            for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; i--)
                            {
                                var faceViewModel = UnidentifiedFaceViewModels[i];
                                if (faceViewModel != null)
                                {
                                    RemoveFaceFromView(faceViewModel);
                                    UnidentifiedFaceViewModels.Remove(faceViewModel);
                                }
                            }

                            // With no lone faces left but clusters or saved-for-later faces still
                            // present, closing is queued. If instead the view model list is empty,
                            // a refresh is queued.
                            if (loneFaces.Count < 1 && (clusterViews.Count > 0 || savedForLaterFaces.Count > 0))
                            {
                                SynchronizationContext.Current.Post(HandleCloseAsync, null);
                            }
                            else if (UnidentifiedFaceViewModels.Count == 0)
                            {
                                SynchronizationContext.Current.Post(HandleRefreshAsync, null);
                            }
                            break;
                        case NotifyCollectionChangedAction.Reset:
                            // A reset while active marks the operation as a reset for handlers
                            // raised during this notification.
                            if (isActive)
                            {
                                selectedClusterInfo.IsItemAssigned = false;
                                selectedClusterInfo.IsItemOperationRemove = false;
                                selectedClusterInfo.IsItemOperationReset = true;

                                // The display switches to saved-for-later faces only when no lone
                                // faces remain and the saved count equals either the cached or the
                                // current global unidentified count. For example, 0 lone, 7 saved
                                // and a global count of 7 switches, resets the cache to 0 and
                                // queues a save.
                                if (loneFaces.Count == 0 
                                    && savedForLaterFaces.Count > 0
                                    && (savedForLaterFaces.Count == cachedGlobalFaceCount || savedForLaterFaces.Count == peopleCountPane.GlobalUnidentifiedFacesCount))
                                {
                                    IsDisplayingSavedForLaterFaces = true;
                                    IsDisplayingLoneFaces = false;

                                    postSave = true;

                                    cachedGlobalFaceCount = 0;

                                    ShowSavedForLaterFaces();
                                }
                                else
                                {
                                    // Otherwise the current global count is cached for the next
                                    // reset, and the views are rebuilt synchronously.
                                    cachedGlobalFaceCount = peopleCountPane.GlobalUnidentifiedFacesCount;
                                    
                                    RefreshFaceViewsAsync().Wait();
                                }
                            }
                            break;
                        // Replace needs no work here, while any other action, such as Move,
                        // rebuilds the face views.
                        case NotifyCollectionChangedAction.Replace:
                            break;
                        default:
                            RefreshFaceViewsAsync().Wait();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and answered with a full synchronous rebuild, so the
                    // view models match the window again.
                    logger.Error(ex, "Method threw exception");

                    RefreshFaceViewsAsync().Wait();
                }

                // Every dependent property is raised after each change, including after a failure,
                // followed by the count pane update.
                RaisePropertyChanged("IsAtLeastOneUnidentifiedFaceAvailable");
                RaisePropertyChanged("UnidentifiedFaces");
                RaisePropertyChanged("LoneFacesWindow");
                RaisePropertyChanged("IsDisplayingAnyFaces");
                RaisePropertyChanged("SelectedCluster");
                RaisePropertyChanged("TotalFacesAvailable");
                RaisePropertyChanged("ShownCountOutOfTotalAvailable");
                RaisePropertyChanged("Count");
                RaisePropertyChanged("UnidentifiedFaceViewModels");
                RaisePropertyChanged("LoneFacesWindow");

                peopleCountPane.UpdateCount();

                // The save is queued only after the notifications, so it runs once this handler
                // has returned.
                if (postSave)
                {
                    SynchronizationContext.Current.Post(HandleSaveAsync, null);
                }

                // The flags are cleared at the end so they describe only this notification to
                // handlers that ran during it.
                selectedClusterInfo.IsItemAssigned = false;
                selectedClusterInfo.IsItemOperationReset = false;
                selectedClusterInfo.IsItemOperationRemove = false;
            }
        }

        #endregion C adapter for V Faces without Tracked Person

        #region C adapter for V Faces Saved for Later
        /// <summary>
        /// Follows the same steps as the lone-faces window, but over the saved-for-later view. It
        /// shares currentPage and pageSize, so switching lists keeps the same page number. Window
        /// changes go to UnidentifiedSavedForLaterFacesViewWindow_CollectionChanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateSavedForLaterFacesWindow()
        {
            logger.Trace("Method called");

            ClearSavedForLaterFaceWindow();

            int pageIndex;

            bool isViewMissing = savedForLaterFaces == null;
            if (isViewMissing)
            {
                CreateSavedForLaterFacesView();
            }

            pageIndex = SelectionIndexing.SelectionIndexHelper.FindFaceSlotIndex(currentPage, pageSize, ScreenSizeChanged, SelectedFaces, excludedFaces, savedForLaterFaces);

            savedForLaterFacesWindow = new Nordetia.Core.Collections.EntityCollectionViewWindow<Nordetia.Core.Models.TrackedFace>(savedForLaterFaces, pageSize, pageIndex * pageSize);
            currentPage = pageIndex;
            savedForLaterFacesWindow.CollectionChanged += UnidentifiedSavedForLaterFacesViewWindow_CollectionChanged;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateSavedForLaterFacesView()
        {
            logger.Trace("Method called");
            ClearSavedForLaterFaceView();
            // Saved-for-later faces are those with IsFlagged equal to 1, sorted by ascending Id
            // like the other views.
            savedForLaterFaces = new Nordetia.Core.Collections.EntityCollectionView<Nordetia.Core.Models.TrackedFace>(NordetiaDataProvider.Faces, o => o.IsFlagged == 1);

            savedForLaterFaces.CollectionChanged += OnSavedForLaterFacesViewChanged;
            savedForLaterFaces.SortDescriptions.Add(new Nordetia.Core.Collections.SortDescription("Id", Nordetia.Core.Collections.ListSortDirection.Ascending));

            RaisePropertyChanged("LoneFacesWindow");
        }

        /// <summary>
        /// A removal may empty the saved list, so the empty state is raised again. Every change
        /// also raises the full set of properties that depend on face counts and on the selection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSavedForLaterFacesViewChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    RaiseEmptyStateChanged();
                    break;
            }

            RaisePropertyChanged("IsAtLeastOneUnidentifiedFaceAvailable");
            RaisePropertyChanged("UnidentifiedFaces");
            RaisePropertyChanged("LoneFacesWindow");
            RaisePropertyChanged("IsDisplayingAnyFaces");
            RaisePropertyChanged("SelectedCluster");
            RaisePropertyChanged("TotalFacesAvailable");
            RaisePropertyChanged("ShownCountOutOfTotalAvailable");
            RaisePropertyChanged("Count");
            RaisePropertyChanged("UnidentifiedFaceViewModels");
            RaisePropertyChanged("LoneFacesWindow");
        }
        #endregion C adapter for V Faces Saved for Later
    }
}
