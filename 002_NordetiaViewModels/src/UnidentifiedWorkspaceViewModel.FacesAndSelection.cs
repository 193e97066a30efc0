using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Commands.People;
using Nordetia.Core.Commands;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Models;
using Nordetia.Core.Collections;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Unidentified.Interfaces;
using NLog;
using System.Collections.Concurrent;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Workspace for unidentified faces
    /// </summary>
    public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
    {
        #region Core Methods

        // Loads of faces for the current view
        private async Task PopulateFaces()
        {
            logger.Debug("PopulateFaces() Begin");
            if (logger.IsTraceEnabled)
            {
                logger.Trace($"IsDisplayingLoneFaces: {IsDisplayingLoneFaces}");
                logger.Trace($"IsDisplayingSavedForLaterFaces: {IsDisplayingSavedForLaterFaces}");
                logger.Trace($"unidentifiedFacesWithoutClusterViewWindow is set: {unidentifiedFacesWithoutClusterViewWindow != null}");
                logger.Trace($"unidentifiedSavedForLaterFacesViewWindow is set: {unidentifiedSavedForLaterFacesViewWindow != null}");
                logger.Trace($"unidentifiedFacesInCurrentClusterViewWindow is set: {unidentifiedFacesInCurrentClusterViewWindow != null}");
            }

            // The new cache holds only view-models placed on screen or kept off-page this pass; it
            // replaces the old cache at the end, so every face not kept here is dropped from the
            // cache.
            IDictionary<long, UnidentifiedFaceViewModel> newCachedUnidentifiedItemViewModels = new Dictionary<long, UnidentifiedFaceViewModel>();
            // Snapshots are taken before the lists are cleared below, so selections and queued
            // actions on faces outside the current page survive a page change.
            var preservedOffPageIntended = (facesWithIntendedActions?.ToList()) ?? new List<UnidentifiedFaceViewModel>();
            var preservedOffPageSelected = (SelectedFaces?.ToList()) ?? new List<UnidentifiedFaceViewModel>();

            // Lone faces take priority over saved-for-later; when neither flag is set the current
            // cluster window is used.
            EntityCollectionViewWindow<TrackedFace> sourceView = IsDisplayingLoneFaces ? unidentifiedFacesWithoutClusterViewWindow :
                IsDisplayingSavedForLaterFaces ? unidentifiedSavedForLaterFacesViewWindow : unidentifiedFacesInCurrentClusterViewWindow;

            // With no source window nothing is cleared, so the previous page, selections and cache
            // stay as they were.
            if (sourceView == null)
            {
                logger.Warn("Unable to get a reference to a source view to iterate.");
                logger.Warn($"A CollectionViewWindows was null when it shouldn't be. IsDisplayingLonefaces: {IsDisplayingLoneFaces}; IsDisplayingSavedForLaterFaces: {IsDisplayingSavedForLaterFaces}");
                return;
            }
            if (UnidentifiedFaceViewModels == null) {
                logger.Warn($"UnidentifiedFaceViewModels is null!");
            }
            // The displayed list is emptied before refilling so each face appears once and in
            // window order.
            UnidentifiedFaceViewModels?.Clear(); // Clear it for Reposition Buttons

            using (DbContextScopeFactory.CreateReadOnly())
            {
                // One read-only scope covers the whole enumeration, so thumbnail lookups for every
                // face share it.
                foreach (TrackedFace trackedFace in sourceView)
                {
                    // Create the view-model for the unidentified face and its thumbnail.
                    var faceViewModel = await GetCachedUnidentifiedItem(trackedFace);
                    // Cached view-models are reused across views, so this flag is reset on every
                    // pass to match the current view.
                    faceViewModel.IsSavedForLaterItem = IsDisplayingSavedForLaterFaces;
                    UnidentifiedFaceViewModels.Add(faceViewModel); // Add it to the workspace item set
                    // Add throws on a duplicate key, so the source window is expected to yield
                    // each face id at most once.
                    newCachedUnidentifiedItemViewModels.Add(faceViewModel.Face.Id, faceViewModel);
                }
            }

            // Update UI
            // Re-use already selected faces                     
            if (SelectedFaces == null)
            {
                logger.Warn($"SelectedFaces is null!");
            }
            SelectedFaces?.Clear();
            if (facesWithIntendedActions == null)
            {
                logger.Warn($"facesWithIntendedActions is null!");
            }
            facesWithIntendedActions?.Clear();

            // Selection and queued-action lists are rebuilt from the flags on the view-models now
            // on screen, so on-page state comes from the view-models rather than the old lists.
            foreach (var faceVM in UnidentifiedFaceViewModels.Where(vm => vm.Selected))
                SelectedFaces.Add(faceVM);
            foreach (var faceVM in UnidentifiedFaceViewModels.Where(vm => vm.IsMarkedWithIntendedAction))
                facesWithIntendedActions.Add(faceVM);

            // Re-populate off-page saved actions (they may still exist in the current view window)
            var currentFacesView = GetCurrentUnidentifiedFacesView();
            // Off-page queued actions are kept only if their face is still in the current view;
            // faces that left the view lose their queued action here.
            foreach (var faceVM in preservedOffPageIntended)
            {
                // Faces already on the page were restored from their own flags above; skipping
                // them avoids adding them twice.
                if (UnidentifiedFaceViewModels.Any(vm => vm.Face.Id == faceVM.Face.Id)) continue;
                if (currentFacesView != null && currentFacesView.Cast<TrackedFace>().Any(f => f.Id == faceVM.Face.Id))
                {
                    facesWithIntendedActions.Add(faceVM);
                    // The indexer, not Add, is used so a face already in the new cache is
                    // overwritten instead of throwing.
                    newCachedUnidentifiedItemViewModels[faceVM.Face.Id] = faceVM;
                }
            }

            // Re-populate off-page selected faces (they may still exist in the current view window)
            foreach (var faceVM in preservedOffPageSelected)
            {
                // Same rule as for queued actions: on-page faces were already re-added from their
                // Selected flag.
                if (UnidentifiedFaceViewModels.Any(vm => vm.Face.Id == faceVM.Face.Id)) continue;
                if (currentFacesView != null && currentFacesView.Cast<TrackedFace>().Any(f => f.Id == faceVM.Face.Id))
                {
                    SelectedFaces.Add(faceVM);
                    newCachedUnidentifiedItemViewModels[faceVM.Face.Id] = faceVM;
                }
            }

            // Update Details Pane with selected images
            this.UpdateImagesInPhotoDetailsPaneAsync();

            logger.Trace($"Resetting cachedUnidentifiedItemViewModels..");
            // Clearing the old dictionary before swapping also empties any other reference still
            // holding it.
            cachedUnidentifiedItemViewModels?.Clear();
            cachedUnidentifiedItemViewModels = newCachedUnidentifiedItemViewModels;
            logger.Trace($"cachedUnidentifiedItemViewModels Reset.");

            logger.Trace($"Clearing peopleCountPane..");
            if (peopleCountPane == null) {
                logger.Warn($"peopleCountPane is null!");
            }
            // If peopleCountPane is null this awaits a null task and throws, after the warning
            // above is logged.
            await peopleCountPane?.UpdateCount();
            logger.Trace($"peopleCountPane cleared.");

            await RaisePropertyChanged("IsAtLeastOneUnidentifiedFaceAvailable");
            await RaisePropertyChanged("IsDisplayingCarouselNavigationArrows");
            await RaisePropertyChanged("IsNoRemainingSuggestionsForCluster");
            await RaisePropertyChanged("IsDisplayingResetAndCommitButtons");
            await RaisePropertyChanged("IsDisplayingClusteredFaceTitle");
            await RaisePropertyChanged("IsDisplayingSavedForLaterFacesTitle");
            await RaisePropertyChanged("IsDisplayingDefaultEmptyMessage");
            await RaisePropertyChanged("IsEmptyFacesMessageDisplayed");
            await RaisePropertyChanged("IsDisplayingAnyFaces");
            await RaisePropertyChanged("IsDisplayingMoreButton");
            await RaisePropertyChanged("IsDisplayingCarouselNavigationArrows");
            // If there is only one face, select it to save time of the operator
            AutoSelectSingleFace();
        }

        // Refreshes the UnidentifiedFaceViewModel for the given TrackedFace using freshly loaded data.
        private void RefreshUnidentifiedFaceViewModel(TrackedFace trackedFace, int indexInView)
        {
            // Reloading inside a read-only scope avoids using the face's possibly stale navigation
            // thumbnail; on failure the view-model is still updated, with a null thumbnail.
            if (trackedFace == null) return;

            // Reload fresh thumbnail from DB instead of using stale navigation property
            Thumbnail freshThumbnail = null;
            if (trackedFace.ThumbnailId != null)
            {
                try
                {
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        freshThumbnail = thumbnailService.GetThumbnail(trackedFace.ThumbnailId.Value);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Failed to load refreshed thumbnail for face {0}", trackedFace.Id);
                }
            }

            // Prefer updating the exact view-model instance bound by the UI at the displayed index
            UnidentifiedFaceViewModel uivm = null;
            // The index is checked against the live collection because the view may have changed
            // since it was computed.
            if (indexInView >= 0 && indexInView < UnidentifiedFaceViewModels.Count)
                uivm = UnidentifiedFaceViewModels[indexInView];

            // If no UI instance was found at the index, try the cache
            if (uivm == null || uivm.Face == null || uivm.Face.Id != trackedFace.Id)
                cachedUnidentifiedItemViewModels.TryGetValue(trackedFace.Id, out uivm);

            if (uivm != null)
            {
                uivm.UpdateFaceAndThumbnail(trackedFace, freshThumbnail);
                // Keep cache in sync with the instance that is actually displayed
                cachedUnidentifiedItemViewModels[trackedFace.Id] = uivm;

                // If the view instance at the index is a different object than the cached instance,
                // replace the item in the observable collection to force the UI to rebind
                if (indexInView >= 0 && indexInView < UnidentifiedFaceViewModels.Count &&
                    !object.ReferenceEquals(UnidentifiedFaceViewModels[indexInView], uivm) &&
                    UnidentifiedFaceViewModels[indexInView]?.Face?.Id == trackedFace.Id)
                {
                    // Replacing the item raises a collection change, which makes bound UI rebind
                    // to the updated instance.
                    UnidentifiedFaceViewModels[indexInView] = uivm;
                }
            }
            else
            {
                // Ensure no stale cached view-model remains; it will be recreated on next population
                cachedUnidentifiedItemViewModels.Remove(trackedFace.Id);
            }
        }

        /// <summary>
        /// Returns the cached view-model for the face, creating one on a miss or refreshing its
        /// face and thumbnail when the cached entity differs; it never adds to the cache itself.
        /// </summary>
        private async Task<UnidentifiedFaceViewModel> GetCachedUnidentifiedItem(TrackedFace face)
        {
            // A miss creates a new view-model but does not cache it; PopulateFaces puts it into
            // the new cache.
            if (!cachedUnidentifiedItemViewModels.TryGetValue(face.Id, out UnidentifiedFaceViewModel viewModel))
            {
                // Not in cache, so we need to create a new view-model and ensure its data is loaded from storage
                long? thumbnailId = face.ThumbnailId;
                Thumbnail thumbnail = null;
                if (thumbnailId != null)
                {
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        thumbnail = await thumbnailService.FindAsync(thumbnailId.Value);
                    }
                }
                // A null thumbnail is passed when the face has no ThumbnailId.
                viewModel = new UnidentifiedFaceViewModel(this, face, thumbnail);
            }
            else if (viewModel.Face == null || viewModel.Face.ThumbnailId != face.ThumbnailId ||
                     !ReferenceEquals(viewModel.Face, face))
            {
                // In the cache, but not the right version, so reload
                // Reload fresh thumbnail from DB instead of using potentially stale navigation property
                Thumbnail thumbnail = null;
                if (face.ThumbnailId != null)
                {
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        thumbnail = await thumbnailService.FindAsync(face.ThumbnailId.Value);
                    }
                }
                viewModel.UpdateFaceAndThumbnail(face, thumbnail);
            }

            return viewModel; // Return the view-model
        }

        /// <summary>
        /// Synchronous twin of GetCachedUnidentifiedItem with the same cache and refresh rules, for
        /// callers that cannot await.
        /// </summary>
        private UnidentifiedFaceViewModel GetCachedUnidentifiedItemSync(TrackedFace face)
        {
            if (!cachedUnidentifiedItemViewModels.TryGetValue(face.Id, out UnidentifiedFaceViewModel viewModel))
            {
                long? thumbnailId = face.ThumbnailId;
                Thumbnail thumbnail = null;
                if (thumbnailId != null)
                {
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        thumbnail = thumbnailService.GetThumbnail(thumbnailId.Value);
                    }
                }
                viewModel = new UnidentifiedFaceViewModel(this, face, thumbnail);
            }
            else if (viewModel.Face == null || viewModel.Face.ThumbnailId != face.ThumbnailId ||
                     !ReferenceEquals(viewModel.Face, face))
            {
                // In the cache, but not the right version, so reload the thumbnail
                Thumbnail thumbnail = null;
                if (face.ThumbnailId != null)
                {
                    using (DbContextScopeFactory.CreateReadOnly())
                    {
                        thumbnail = thumbnailService.GetThumbnail(face.ThumbnailId.Value);
                    }
                }
                viewModel.UpdateFaceAndThumbnail(face, thumbnail);
            }

            return viewModel; // Return the view-model
        }

        // Called by an unidentified face item for when the items should completely replace all selections.
        public void UnidentifiedClusterViewModel_ReplacedSelections(UnidentifiedFaceViewModel selectedItem)
        {
            // Clearing first also resets the last selected item, which is then set to the new item
            // as the shift-range anchor.
            ClearSelectedFaces();
            AddToSelections(selectedItem);
            UpdateLastSelectedItem(selectedItem);
            UpdateFaceSelectionCount();
        }

        public void UpdateLastSelectedItem(UnidentifiedFaceViewModel viewModel)
        {
            lastSelectedFaceItem = viewModel;
        }

        #endregion

        #region Person Chooser

        /// <summary>
        /// Displays the person chooser.
        /// </summary>
        public void DisplayPersonChooser()
        {
            // Load the person chooser view model and hook into its updates
            if (PersonChooserPane == null)
            {
                // The pane is loaded once and its events wired once; later calls only reset it, so
                // handlers are never attached twice.
                PersonChooserPane = mvxViewModelLoader.LoadViewModel(
                    MvxViewModelRequest.GetDefaultRequest(typeof(PersonChooserViewModel)), null, null) as PersonChooserViewModel;
                PersonChooserPane.DisplayDeleteOption = true;
                PersonChooserPane.Cancelled += PersonChooserPane_Cancelled;
                PersonChooserPane.AssignRequested += PersonChooserPane_AssignRequested;
                PersonChooserPane.CreateNewPersonRequested += PersonChooserPane_CreateNewPersonRequested;
                PersonChooserPane.DeleteRequested += PersonChooserPane_DeleteRequested;
            }

            // Popular people are refreshed before ResetState so the chooser shows current entries
            // when it opens.
            popularPeopleService.UpdatePopularPeopleList();
            PersonChooserPane.ResetState();
            PersonChooserVisible = true;
            UpdateFaceSelectionCount();
        }

        /// <summary>
        /// When deleting requested in the person chooser
        /// </summary>
        private Task PersonChooserPane_DeleteRequested(object sender, EventArgs e)
        {
            DeleteFaces(null);
            HidePersonChooser();
            return Task.CompletedTask;
        }

        /// <summary>
        /// When new person creation requested in the person chooser
        /// </summary>
        private Task PersonChooserPane_CreateNewPersonRequested(object sender, EventArgs e)
        {
            var personName = PersonChooserPane.PersonName;
            if (!string.IsNullOrEmpty(personName))
            {
                // Each pass removes the first face from SelectedFaces through
                // AddToFacesWithIntendedAction, which is what ends the loop.
                while (SelectedFaces.Count > 0)
                {
                    var unidentifiedFaceViewModel = SelectedFaces.FirstOrDefault();
                    unidentifiedFaceViewModel.ClearIntendedAction();
                    unidentifiedFaceViewModel.IsMarkedForAssignment = true;
                    unidentifiedFaceViewModel.Name = personName;
                    AddToFacesWithIntendedAction(unidentifiedFaceViewModel);
                }
            }

            // Runs even when the name is empty and no face was marked.
            recentlyUsedPeopleService.AddPerson(personName);
            RaisePropertyChanged("IsAtLeastOneIntendedFaceActionQueued");
            HidePersonChooser();
            return Task.CompletedTask;
        }

        /// <summary>
        /// When assigning existing person/group requested
        /// </summary>
        private async Task PersonChooserPane_AssignRequested(object sender, EventArgs e)
        {
            var selectedGroup = PersonChooserPane.GetSelectedGroup();
            if (selectedGroup != null)
            {
                // Ids are copied before the command runs so the list is fixed even if the
                // selection changes while it awaits.
                var faceIds = SelectedFaces.Select(f => f.Face.Id).ToArray();
                await CommandManager.Execute(new AssociateFacesToGroupCommand(faceIds, selectedGroup.Id));
                // Group assignment is done at once by the command, so the faces are only
                // deselected, not queued as intended actions.
                while (SelectedFaces.Count > 0)
                {
                    var faceViewModel = SelectedFaces.FirstOrDefault();
                    if (faceViewModel == null)
                        break;
                    RemoveFromSelections(faceViewModel);
                }
                HidePersonChooser();
                return;
            }

            var selectedPerson = PersonChooserPane.GetSelectedPerson();
            if (selectedPerson == null)
            {
                HidePersonChooser();
                return;
            }
            // Existing-person assignment is only queued: each face is marked and moved out of the
            // selection until the actions are committed.
            while (SelectedFaces.Count > 0) 
            { 
                var unidentifiedFaceViewModel = SelectedFaces.FirstOrDefault();
                unidentifiedFaceViewModel.ClearIntendedAction();
                unidentifiedFaceViewModel.IsMarkedForAssignment = true;
                unidentifiedFaceViewModel.Name = selectedPerson.Name;
                AddToFacesWithIntendedAction(unidentifiedFaceViewModel);
            }

            // Add person in Recently Used People list
            recentlyUsedPeopleService.AddPerson(selectedPerson.Id, selectedPerson.Name);
            UpdateFaceSelectionCount();
            PhotoDetailsPane.Clear();
            await RaisePropertyChanged("IsAtLeastOneIntendedFaceActionQueued");
            HidePersonChooser();
        }

        /// <summary>
        /// When person chooser cancelled
        /// </summary>
        private Task PersonChooserPane_Cancelled(object sender, EventArgs e)
        {
            // Cancelling drops the whole selection, not just the chooser.
            ClearSelectedFaces();
            HidePersonChooser();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hide person chooser
        /// </summary>
        private void HidePersonChooser()
        {
            PersonChooserVisible = false;
        }

        /// <summary>
        /// Reassign the selected faces
        /// </summary>
        /// <param name="faceViewModel">The source face view model.</param>
        public void ReassignSelectedFaces(UnidentifiedFaceViewModel faceViewModel)
        {
            // The clicked face is added to any existing selection rather than replacing it.
            AddToSelections(faceViewModel);
            DisplayPersonChooser();
        }
        #endregion

        #region Faces Selection Logic

        // For single left-click
        public void ReplaceSelections(UnidentifiedFaceViewModel faceViewModel)
        {
            // Clearing already refreshes the count and pane; the calls after cover the newly added
            // face.
            ClearSelectedFaces();
            if (faceViewModel != null)
            {
                AddToSelections(faceViewModel);
                UpdateLastSelectedItem(faceViewModel);
            }
            UpdateFaceSelectionCount();
            this.UpdateImagesInPhotoDetailsPaneAsync();
        }

        //  Only removes from Selected so that it will not appear in the Removed List
        private void RemoveFromSelections(UnidentifiedFaceViewModel faceViewModel)
        {
            // The Selected flag guards against removing a face twice and keeps the list and flag
            // in step.
            if (faceViewModel.Selected)
            {
                SelectedFaces.Remove(faceViewModel);
                faceViewModel.Selected = false;
                this.UpdateImagesInPhotoDetailsPaneAsync();
                UpdateFaceSelectionCount();
            }
        }

        private void AddToSelections(UnidentifiedFaceViewModel faceViewModel)
        {
            // The Selected flag prevents the same face being added twice to SelectedFaces.
            if (!faceViewModel.Selected)
            {
                SelectedFaces.Add(faceViewModel);
                faceViewModel.Selected = true;
                UpdateFaceSelectionCount();
            }
        }

        /// <summary>
        /// Add another range of faces to the selections.
        /// </summary>
        /// <param name="faceViewModel">The view-model that was clicked on to broadcast this operation.</param>
        public void ShiftRangeSelect(UnidentifiedFaceViewModel faceViewModel)
        {
            // Without an anchor from an earlier click there is no range, so shift-click does
            // nothing.
            if (lastSelectedFaceItem == null || !UnidentifiedFaceViewModels.Contains(lastSelectedFaceItem))
            {
                return;
            }
            // Adds every face between the anchor and the clicked face inclusive, in either order.
            // Faces 2 to 5 of 0 to 6: on reaching face 2 one flag turns true and faces are added
            // until the other flag turns true at face 5, which is added before the loop stops.
            bool anchorReached = false;
            bool lastClickedItemReached = false;

            foreach (var faceItem in UnidentifiedFaceViewModels)
            {
                if (faceItem == faceViewModel)
                {
                    lastClickedItemReached = true;
                }
                if (faceItem == lastSelectedFaceItem)
                {
                    anchorReached = true;
                }

                // Exactly one flag set means the walk is inside the range.
                if (anchorReached != lastClickedItemReached)
                {
                    AddToSelections(faceItem);
                }
                else if (anchorReached && lastClickedItemReached)
                {
                    AddToSelections(faceItem);
                    break;
                }
            }

            UpdateFaceSelectionCount();
            this.UpdateImagesInPhotoDetailsPaneAsync();
        }

        // Clears the actual selection list
        private void ClearSelectedFaces()
        {
            // RemoveFromSelections removes the face from the list, which ends the loop; each
            // removal also refreshes the pane and count.
            while (SelectedFaces.Count > 0)
            {
                RemoveFromSelections(SelectedFaces.FirstOrDefault());
            }
            lastSelectedFaceItem = null;
            UpdateImagesInPhotoDetailsPaneAsync();
            UpdateFaceSelectionCount();
        }

        // Clears the intended actions and the actual selection list
        private void ClearPageSelectionState()
        {
            // RemoveFromFacesWithFutureIntent is expected to shrink the list, otherwise this loop
            // would not end.
            while (facesWithIntendedActions.Count > 0)
            {
                RemoveFromFacesWithFutureIntent(facesWithIntendedActions.First());
            }
            ClearSelectedFaces();
        }
        #endregion

        #region Others

        private void UpdateFaceSelectionCount()
        {
            // The row count is recomputed only while the chooser pane exists.
            if(PersonChooserPane != null)
            {
                PersonChooserPane.SelectionCount = SelectedFaces.Count;
                UpdateFilledRows();
            }
            RaisePropertyChanged("SelectedFacesCount");
            RaisePropertyChanged("IsSelectionActive");
            RaisePropertyChanged("NameButtonText");
            RaisePropertyChanged("IsNameButtonEnabled");
            RaisePropertyChanged("SaveClusterButtonText");
            RaisePropertyChanged("RemoveButtonText");
            RaisePropertyChanged("IsRemoveButtonEnabled");
            RaisePropertyChanged("RemoveButtonToolTip");
            RaisePropertyChanged("SaveForLaterButtonToolTip");
            RaisePropertyChanged("RemoveButtonToolTip");
            RaisePropertyChanged("IsResetButtonVisible");
            RaisePropertyChanged("ResetButtonText");
            
        }

        private void UpdateFilledRows()
        {
            // Rows are rounded up: 10 faces at 4 per row give 3 rows, 8 faces give 2. With no
            // faces or no row size the previous value is kept.
            if(UnidentifiedFaceViewModels.Count > 0 && facesByRow > 0)
            {
                if (UnidentifiedFaceViewModels.Count % facesByRow != 0)
                    filledRows = UnidentifiedFaceViewModels.Count / facesByRow + 1;
                else
                    filledRows = UnidentifiedFaceViewModels.Count / facesByRow;
            }
        }

        #endregion

        #region IPhotoDetailsPaneParent Implementation

        private int photoDetailsPaneUpdateCount;

        /// <summary>
        /// Updates the list of images selected and their photo detail images.
        /// </summary>
        private async Task UpdateImagesInPhotoDetailsPaneAsync()
        {
            // Calls are not awaited and can overlap; a call overtaken by a later one leaves the
            // pane to it, so an older selection never replaces a newer one.
            int updateNumber = ++photoDetailsPaneUpdateCount;
            // A set is used so several faces from the same photo show that photo once.
            ISet<NordetiaImage> imagesToDisplay = new HashSet<NordetiaImage>();
            // update the images being displayed in the photo details pane to those associated with this face
            int selectedFacesCount = 0;
            // Keep track of the last selected item in case only one person is selected, so that photoDetailsPane can display it as the selected face.
            TrackedFace lastSelectedTrackedFaceIterated = null;
            // Image files are loaded inside one read-only scope for all selected faces.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var faceViewModel in SelectedFaces.ToList())
                {
                    long? nordetiaImageId = faceViewModel.Face.NordetiaImageId;
                    // Counted before the image check, so a face without an image still counts
                    // towards the single-face test below.
                    selectedFacesCount++;
                    if (nordetiaImageId != null)
                    {
                        //Including all the navigation properties.
                        var image = await nordetiaImageService.GetNordetiaImageFiles(nordetiaImageId.Value);
                        imagesToDisplay.Add(image);
                        lastSelectedTrackedFaceIterated = faceViewModel.Face;
                    }
                }
                if (updateNumber != photoDetailsPaneUpdateCount) return;
                PhotoDetailsPane?.UpdateDisplayedImages(imagesToDisplay);
            }

            if (PhotoDetailsPane != null)
            {
                // Only a single selected face is highlighted in the pane; with none or several,
                // the highlight is cleared.
                if (selectedFacesCount == 1) {
                    PhotoDetailsPane.ToggleFaceSelected(lastSelectedTrackedFaceIterated, true);
                } else {
                    PhotoDetailsPane.ClearSelectedFaces();
                }
            }
        }
        #endregion

        #region Actions


        // Logic for when leftclick with Ctrl is pressed
        public void ToggleSelection(UnidentifiedFaceViewModel faceViewModel)
        {
            
            // Only adding sets the shift-range anchor; removing keeps the old one.
            if (faceViewModel.Selected)
            {
                RemoveFromSelections(faceViewModel);
            }
            else
            {
                AddToSelections(faceViewModel);
                UpdateLastSelectedItem(faceViewModel);
            }
            UpdateFaceSelectionCount();
            this.UpdateImagesInPhotoDetailsPaneAsync();
        }

        /// <summary>
        /// Deletes the currently [selected unidentified faces OR if sourceFaceViewModel not null, this faceView].
        /// </summary>
        /// <param name="sourceFaceViewModel">The source face view model to add to selection before deletion.</param>
        public void DeleteFaces(UnidentifiedFaceViewModel sourceFaceViewModel)
        {
            if (sourceFaceViewModel != null)
                AddToSelections(sourceFaceViewModel);
            // Each face leaves the selection through AddToFacesWithIntendedAction, which ends the
            // loop; ClearIntendedAction keeps only one queued action per face.
            while (SelectedFaces.Count > 0) 
            { 
                var faceViewModel = SelectedFaces.FirstOrDefault();
                faceViewModel.ClearIntendedAction();
                faceViewModel.IsMarkedForDeletion = true;
                AddToFacesWithIntendedAction(faceViewModel);
            }
            UpdateFaceSelectionCount();
            //Empty person details pane until faces are saved    
            PhotoDetailsPane.Clear();
            RaisePropertyChanged("IsAtLeastOneIntendedFaceActionQueued");
        }

        /// <summary>
        /// Save faces marked for later (those faces that we don't know who they belong to)
        /// </summary>
        /// <param name="sourceFaceViewModel">The source face view model to add to selection before saving for later.</param>
        public void SaveFacesForLater(UnidentifiedFaceViewModel sourceFaceViewModel)
        {
            // Same loop pattern as DeleteFaces, marking faces to be saved for later instead.
            if (sourceFaceViewModel != null)
                AddToSelections(sourceFaceViewModel);
            while (SelectedFaces.Count > 0) 
            {
                var faceViewModel = SelectedFaces.FirstOrDefault();
                faceViewModel.ClearIntendedAction();
                faceViewModel.IsMarkedForSavingForLater = true;
                AddToFacesWithIntendedAction(faceViewModel);
            }
            UpdateFaceSelectionCount();
            //Empty person details pane until faces are saved    
            PhotoDetailsPane.Clear();
            RaisePropertyChanged("IsAtLeastOneIntendedFaceActionQueued");
        }

        /// <summary>
        /// Opens the currently selected item [or given sourceFaceViewModel] in the photo viewer dialog.
        /// </summary>
        /// <param name="sourceFaceViewModel">The source face view model to add to selection before opening.</param>
        public void OpenSelectedInPhotoViewer(UnidentifiedFaceViewModel sourceFaceViewModel)
        {
            if (sourceFaceViewModel != null)
                AddToSelections(sourceFaceViewModel);
            DisplaySelectedInPhotoViewer();
        }

        /// <summary>
        /// Selects the first item in the flow.
        /// </summary>
        public void SetFirstFaceSelected()
        {
            // FindSelectedFaceIndex is expected to return a valid index into the list while it is
            // not empty.
            if (UnidentifiedFaceViewModels.Count > 0)
            {
                RemoveFromSelections(UnidentifiedFaceViewModels[FindSelectedFaceIndex()]);
                ToggleSelection(UnidentifiedFaceViewModels[0]);
            }
        }

        /// <summary>
        /// If there is only one face in the workspace, it will be selected
        /// </summary>
        private void AutoSelectSingleFace()
        {
            // Failures are only logged at debug level so a population is never aborted by
            // auto-selection.
            if (UnidentifiedFaceViewModels != null && UnidentifiedFaceViewModels.Count == 1)
            {
                try
                {
                    // Selects the first (and only) thumbnail
                    RemoveFromSelections(UnidentifiedFaceViewModels[FindSelectedFaceIndex()]);
                    ToggleSelection(UnidentifiedFaceViewModels[0]);
                }
                catch (Exception ex)
                {
                    logger.Debug("Error in AutoSelectSingleFace: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Attempt to add an item to the intended action set, and remove from the selections.
        /// </summary>
        /// <param name="faceViewModel">The face view-model to add.</param>
        private void AddToFacesWithIntendedAction(UnidentifiedFaceViewModel faceViewModel)
        {
            // Contains keeps a face from being queued twice; removing it from the selection is
            // what ends the callers' while loops.
            if (!facesWithIntendedActions.Contains(faceViewModel))
                facesWithIntendedActions.Add(faceViewModel);
            RemoveFromSelections(faceViewModel);
        }

        public long GetDisplayedUnknownFacesCount()
        {
            return UnidentifiedFaceViewModels.Count;
        }


        #endregion
    }
}
