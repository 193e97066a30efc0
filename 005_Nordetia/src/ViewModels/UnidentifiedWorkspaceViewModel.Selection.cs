/*
 * Manages selection of unidentified face view models and the bulk actions applied to them, and
 * keeps the displayed face list in step with the saved-for-later collection. SelectedFaces holds
 * the chosen faces and each face's Selected flag mirrors that membership; SelectFace and
 * DeselectFace keep the two aligned, and activeFace is the anchor for shift-range selection.
 * Delete, save for later, assign and create-person each drain SelectedFaces by flagging the first
 * face and passing it to MarkFaceForAction, whose deselection removes it, so the loops shrink on
 * every pass. After selection changes, UpdateSelectionCount pushes the count to the person chooser
 * and UpdatePhotoDetails reloads the selected faces' images into the details pane.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Features.FaceRecognition;
using Nordetia.Core.Features.People.Models;
using Nordetia.Core.Job;
using Nordetia.Core.Json;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Configuration;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Messages;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
    {
        #region Domain events

        /// <summary>
        /// Acts only while saved-for-later faces are displayed. It mirrors each change of the
        /// saved-for-later window into UnidentifiedFaceViewModels, blocking on async work with
        /// Result and Wait, and then raises the dependent property notifications whether or not the
        /// change succeeded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UnidentifiedSavedForLaterFacesViewWindow_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsDisplayingSavedForLaterFaces)
            {
                if (logger.IsTraceEnabled)
                {
                    logger.Trace("In UnidentifiedClusterViewModel_CollectionChanged the collection has been changed.");
                    logger.Trace("The type of change was {Action} the new items affected were: {NewItemsCount} the new position of the items is: {NewPosition} the number of old items changed was: {OldItemsCount} and their original position is {OldPosition}",
                        e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex
                        );
                    logger.Trace("Faces to display are {Count}", savedForLaterFaces.Count);
                }
                try
                {
                    switch (e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            for (var i = 0; i < e.NewItems.Count; i++)
                            {
                                var entry = (TrackedFace)e.NewItems[i];
                                // A view model is built only while the window holds items;
                                // positions are offset by NewStartingIndex, so with
                                // NewStartingIndex 3 and two new items they are inserted at 3 and
                                // 4.
                                if (savedForLaterFacesWindow.Count > 0)
                                {
                                    var viewModel = CreateViewModelAsync(entry).Result;
                                    var eid = viewModel.Face.Id;
                                    // The id map is overwritten for a face id already present
                                    // rather than added twice, which would throw on a duplicate
                                    // key.
                                    if (faceViewModelsById.ContainsKey(eid))
                                    {
                                        faceViewModelsById[viewModel.Face.Id] = viewModel;
                                    }
                                    else
                                    {
                                        faceViewModelsById.Add(viewModel.Face.Id, viewModel);
                                    }
                                    UnidentifiedFaceViewModels.Insert(i + e.NewStartingIndex, viewModel);
                                }
                            }
                            break;
                        case NotifyCollectionChangedAction.Remove:
                            {
                                // Walks the removed range from its last index down to
                                // OldStartingIndex so each removal does not shift the positions
                                // still to visit; OldStartingIndex 2 with three old items visits
                                // 4, 3, then 2.
                                for (var i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; --i)
                                {
                                    var item = UnidentifiedFaceViewModels[i];
                                    if (item != null)
                                    {
                                        // Pending marks, selection and the id mapping are cleared
                                        // before the view model leaves the list.
                                        RemoveFaceFromView(item);
                                        UnidentifiedFaceViewModels.Remove(item);
                                    }
                                }

                                // With no saved-for-later faces left but clusters or lone faces
                                // available, a discard is posted; otherwise a retry is posted only
                                // when the displayed list has emptied. Posting defers that work
                                // until this handler has returned.
                                if (savedForLaterFaces.Count < 1 
                                    && (clusterViews.Count > 0 || loneFaces?.Count > 0 ))
                                {
                                    SynchronizationContext.Current.Post(HandleDiscardAsync, null);
                                }
                                else
                                {
                                    if (UnidentifiedFaceViewModels.Count == 0)
                                    {
                                        SynchronizationContext.Current.Post(HandleRetryAsync, null);
                                    }
                                    
                                }
                                    

                                break;
                            }
                        case NotifyCollectionChangedAction.Reset:
                            {
                                peopleCountPane.UpdateCount();
                                // A cached count of -1 triggers a rebuild of the face views; any
                                // other value is reset to -1 and the whole view is reloaded
                                // instead.
                                if (cachedGlobalFaceCount == -1)
                                {
                                    ResetFaceViews();
                                    CreatePersonFacesView();
                                    RefreshFaceViewsAsync().Wait();
                                }
                                else
                                {
                                    cachedGlobalFaceCount = -1;
                                    ReloadViewAsync().Wait();
                                }

                                break;
                            }
                        case NotifyCollectionChangedAction.Replace:
                            {
                                // Replacements leave the displayed list unchanged.
                                break;
                            }
                        // Moves and any unlisted action fall back to a full refresh of the face
                        // views.
                        case NotifyCollectionChangedAction.Move:
                        default:
                            RefreshFaceViewsAsync().Wait();
                            break;
                    }

                }
                catch (Exception exception)
                {
                    // Any failure above is logged and answered with a full refresh, so the
                    // notifications below still run.
                    logger.Error(exception, "Error on changed collection");
                    RefreshFaceViewsAsync().Wait();
                }

                // Update ViewModel in View
                RaisePropertyChanged(() => FacesCount);
                RaisePropertyChanged(() => UnknownPeoplePageSelectedTabIndex);
                RaisePropertyChanged(() => NameButtonLabel);
                RaisePropertyChanged(() => DisplayStartup);
                RaisePropertyChanged(() => NoUnidentifiedFaces);
                RaisePropertyChanged(() => DisplayRemaining);
                RaisePropertyChanged(() => Intelligence);
                RaisePropertyChanged(() => Status);
                RaisePropertyChanged(() => DisplayNotification);

                peopleCountPane.UpdateCount();
            }
        }
        /// <summary>
        /// Clears the face's pending mark, deselects it (which refreshes the details pane), drops
        /// its id mapping and pushes the new selection count.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveFaceFromView(UnidentifiedFaceViewModel faceViewModel)
        {
            RemoveFromPending(faceViewModel);
            DeselectFace(faceViewModel);
            faceViewModelsById.Remove(faceViewModel.Face.Id);
            UpdateSelectionCount();
        }
        #endregion
        #region User interface methods

        /// <summary>
        /// Makes the given face the only selection and the anchor; unlike ReplaceSelections it does
        /// not check for null or refresh the selection count afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnidentifiedClusterViewModel_ReplacedSelections(UnidentifiedFaceViewModel selectedItem)
        {
            ClearSelection();
            SelectFace(selectedItem);
            UpdateLastSelectedItem(selectedItem);
        }

        /// <summary>
        /// activeFace is the anchor ShiftRangeSelect starts from, and ClearSelection resets it to
        /// null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLastSelectedItem(UnidentifiedFaceViewModel viewModel)
        {
            activeFace = viewModel;
        }

        /// <summary>
        /// The chooser pane is loaded and its four events subscribed only on first use; later calls
        /// reuse it, refresh the popular people list and reset its state before showing it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisplayPersonChooser()
        {
            // Don't need to show transition animation, therefore setting visibility directly
            if (PersonChooserPane == null)
            {
                PersonChooserPane = viewModelLoader.LoadViewModel(
                    MvxViewModelRequest.GetDefaultRequest(typeof(PersonChooserViewModel)), null, null) as PersonChooserViewModel;

                // Enabling the delete option lets the chooser raise DeleteRequested, handled by
                // OnPersonChooserDeleteRequested.
                PersonChooserPane.DisplayDeleteOption = true;

                PersonChooserPane.Cancelled += OnPersonChooserCancelled;
                PersonChooserPane.AssignRequested += OnPersonChooserAssignRequested;
                PersonChooserPane.CreateNewPersonRequested += OnPersonChooserCreateNewPersonRequested;
                PersonChooserPane.DeleteRequested += OnPersonChooserDeleteRequested;
            }

            popularPeopleService.UpdatePopularPeopleList();
            PersonChooserPane.ResetState();
            PersonChooserVisible = true;
            // Runs after the pane exists, since UpdateSelectionCount does nothing while
            // PersonChooserPane is null.
            UpdateSelectionCount();
        }
        /// <summary>
        /// Flags every selected face for deletion through DeleteFaces(null) and closes the chooser.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task OnPersonChooserDeleteRequested(object sender, EventArgs e)
        {
            DeleteFaces(null);
            HidePersonChooser();
            return Task.CompletedTask;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task OnPersonChooserCreateNewPersonRequested(object sender, EventArgs e)
        {
            var personName = PersonChooserPane.PersonName;

            // Faces are changed only for a non-empty name; the name is still passed to the
            // recently used service and the chooser closes either way.
            if (!string.IsNullOrEmpty(personName))
            {
                while (SelectedFaces.Count > 0)
                {
                    var selectedFace = SelectedFaces.FirstOrDefault();

                    // Earlier intended actions are cleared before the assignment flag and name are
                    // set.
                    selectedFace.ClearIntendedActions();
                    selectedFace.IsMarkedForAssignment = true;
                    selectedFace.Name = personName;
                
                    // keep track of changed faces
                    MarkFaceForAction(selectedFace);
                }
            }

            recentlyUsedPeopleService.AddPerson(personName);
            RaisePropertyChanged(() => RecentlyUsedCollection);

            HidePersonChooser();

            return Task.CompletedTask;
        }
        /// <summary>
        /// Gives every selected face the chosen person's name, records the person's id and name as
        /// recently used, then refreshes the count and clears the details pane.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task OnPersonChooserAssignRequested(object sender, EventArgs e)
        {
            var person = PersonChooserPane.GetSelectedPerson();

            while (SelectedFaces.Count > 0)
            {
                var selectedFace = SelectedFaces.FirstOrDefault();

                selectedFace.ClearIntendedActions();
                selectedFace.IsMarkedForAssignment = true;
                selectedFace.Name = person.Name;

                // keep track of changed faces
                MarkFaceForAction(selectedFace);
            }

            recentlyUsedPeopleService.AddPerson(person.Id, person.Name);
            UpdateSelectionCount();
            PhotoDetailsPane.Clear();
            RaisePropertyChanged(() => RecentlyUsedCollection);

            HidePersonChooser();

            return Task.CompletedTask;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task OnPersonChooserCancelled(object sender, EventArgs e)
        {
            // Cancelling drops the whole selection as well as hiding the chooser.
            ClearSelection();
            HidePersonChooser();
            return Task.CompletedTask;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HidePersonChooser()
        {
            PersonChooserVisible = false;
        }
        /// <summary>
        /// Adds the face to the existing selection rather than replacing it, then opens the chooser
        /// for all selected faces.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReassignSelectedFaces(UnidentifiedFaceViewModel faceViewModel)
        {
            SelectFace(faceViewModel);
            DisplayPersonChooser();
        }

        /// <summary>
        /// Deselect all selections and make the sent in faceviewmodel the only selected item
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReplaceSelections(UnidentifiedFaceViewModel faceViewModel)
        {
            ClearSelection();
            if (faceViewModel != null)
            {
                SelectFace(faceViewModel);
                UpdateLastSelectedItem(faceViewModel);
            }
            // Count and details are refreshed even for a null face, leaving an empty selection.
            UpdateSelectionCount();
            UpdatePhotoDetails();
        }
        /// <summary>
        /// Deselect a single item
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeselectFace(UnidentifiedFaceViewModel faceViewModel)
        {
            // The Selected guard keeps list and flag aligned; deselecting an unselected face does
            // nothing.
            if (faceViewModel.Selected)
            {
                SelectedFaces.Remove(faceViewModel);
                faceViewModel.Selected = false;
                UpdatePhotoDetails();
            }
        }
        /// <summary>
        /// Select a single item
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectFace(UnidentifiedFaceViewModel faceViewModel)
        {
            // The guard prevents a face from entering SelectedFaces twice.
            if (!faceViewModel.Selected)
            {
                SelectedFaces.Add(faceViewModel);
                faceViewModel.Selected = true;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShiftRangeSelect(UnidentifiedFaceViewModel faceViewModel)
        {
            // Without an anchor in the list there is no range, so nothing changes.
            if (activeFace == null || !UnidentifiedFaceViewModels.Contains(activeFace))
            {
                return;
            }

            // start flips at the anchor and end at the clicked face; items are selected while
            // exactly one has been seen, and the item setting the second flag is selected before
            // the loop stops. With A B C D E, anchor B and click D, B, C and D are selected;
            // clicking B itself selects only B. Existing selections are kept.
            var start = false;
            var end = false;
            foreach (var item in UnidentifiedFaceViewModels)
            {
                if (item == faceViewModel)
                {
                    end = true;
                }
                if (item == activeFace)
                {
                    start = true; 
                }

                if (start != end)
                {
                    SelectFace(item);
                }
                else if (start && end)
                {
                    SelectFace(item);
                    break;
                }
            }

            UpdateSelectionCount();
            UpdatePhotoDetails();
        }
        /// <summary>
        /// Deselects one face at a time, each call refreshing the details pane, then drops the
        /// anchor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearSelection()
        {
            while (SelectedFaces.Count > 0)
            {
                DeselectFace(SelectedFaces.FirstOrDefault());
            }

            activeFace = null;
            UpdatePhotoDetails();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateSelectionCount()
        {
            // Does nothing until the chooser has been loaded, and only then is the row count
            // recomputed.
            if (PersonChooserPane != null)
            {
                PersonChooserPane.SelectionCount = SelectedFaces.Count;
                UpdateRowCount();
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateRowCount()
        {
            // Ceiling division of the face count by facesByRow: 10 faces at 4 per row gives 10 / 4
            // + 1 = 3, while 8 faces give exactly 2. With no faces or a non-positive facesByRow,
            // columnCount keeps its previous value.
            if (UnidentifiedFaceViewModels.Count > 0)
            {
                if (facesByRow > 0 && UnidentifiedFaceViewModels.Count > 0)
                {
                    if ((UnidentifiedFaceViewModels.Count % facesByRow) != 0)
                    {
                        columnCount = (UnidentifiedFaceViewModels.Count / facesByRow) + 1;
                    }
                    else
                    {
                        columnCount = UnidentifiedFaceViewModels.Count / facesByRow;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdatePhotoDetails()
        {
            // Reads the image files for selected faces inside a read-only DbContext scope,
            // blocking on each lookup, and hands the collected set to the details pane.
            ISet<NordetiaImage> displayedNordetiaImageModels = new HashSet<NordetiaImage>();
            int count = 0;
            TrackedFace singleSelectedFace = null;

            // Retrieve NordetiaImages
            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var selectedFaceViewModel in SelectedFaces)
                {
                    var maybeNordetiaImageId = selectedFaceViewModel.Face.NordetiaImageId;
                    // count tallies every selected face, while singleSelectedFace ends as the last
                    // one whose image id has a value.
                    count++;
                    if (maybeNordetiaImageId.HasValue)
                    {
                        var nordetiaFiles = imageService.GetNordetiaImageFiles(maybeNordetiaImageId.Value).Result;
                        displayedNordetiaImageModels.Add(nordetiaFiles);
                        singleSelectedFace = selectedFaceViewModel.Face;
                    }
                }

                // Update the PhotoDetailPane
               
                PhotoDetailsPane.UpdateDisplayedImages(displayedNordetiaImageModels);
               
            }

            // Update the selected faces
            if (count == 1)
            {
                // Exactly one selected face is highlighted in the pane; any other count clears the
                // pane's face highlights.
                PhotoDetailsPane.ToggleFaceSelected(singleSelectedFace, true);
            }
            else
            {
                PhotoDetailsPane.ClearSelectedFaces();
            }
        }

        /// <summary>
        /// Selecting also moves the anchor to this face; deselecting leaves the anchor where it
        /// was.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleSelection(UnidentifiedFaceViewModel faceViewModel)
        {
            if (faceViewModel.Selected)
            {
                DeselectFace(faceViewModel);
            }
            else
            {
                SelectFace(faceViewModel);
                UpdateLastSelectedItem(faceViewModel);
            }

            UpdateSelectionCount();
            UpdatePhotoDetails();
        }
        /// <summary>
        /// An optional source face joins the selection first; every selected face is then flagged
        /// for deletion and moved out through MarkFaceForAction, ending with an empty selection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteFaces(UnidentifiedFaceViewModel sourceFaceViewModel)
        {
            if (sourceFaceViewModel != null)
            {
                SelectFace(sourceFaceViewModel);
            }

            while (SelectedFaces.Count > 0)
            {
                var selectedFace = SelectedFaces.FirstOrDefault();
                selectedFace.ClearIntendedActions();
                selectedFace.IsMarkedForDeletion = true;
                MarkFaceForAction(selectedFace);
            }

            UpdateSelectionCount();
            PhotoDetailsPane.Clear();
            RaisePropertyChanged(() => RecentlyUsedCollection);
        }

        /// <summary>
        /// Same draining pattern as DeleteFaces, flagging faces for saving for later instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveFacesForLater(UnidentifiedFaceViewModel sourceFaceViewModel)
        {
            if (sourceFaceViewModel != null)
            {
                SelectFace(sourceFaceViewModel);
            }

            while (SelectedFaces.Count > 0)
            {
                var selectedFace = SelectedFaces.FirstOrDefault();
                selectedFace.ClearIntendedActions();
                selectedFace.IsMarkedForSavingForLater = true;
                MarkFaceForAction(selectedFace);
            }

            UpdateSelectionCount();
            PhotoDetailsPane.Clear();
            RaisePropertyChanged(() => RecentlyUsedCollection);
        }
        #endregion

        /// <summary>
        /// Deselects the face at FindFirstSelectedIndex, then toggles the first face, which also
        /// makes it the anchor when it ends up selected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFirstFaceSelected()
        {
            if (UnidentifiedFaceViewModels.Count > 0)
            {
                DeselectFace(UnidentifiedFaceViewModels[FindFirstSelectedIndex()]);
                ToggleSelection(UnidentifiedFaceViewModels[0]);
            }
        }

        /// <summary>
        /// excludedFaces gets each face at most once; the deselection removes it from
        /// SelectedFaces, which is what lets the draining loops end.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MarkFaceForAction(UnidentifiedFaceViewModel faceViewModel)
        {
            if (!excludedFaces.Contains(faceViewModel))
                excludedFaces.Add(faceViewModel);

            DeselectFace(faceViewModel);
        }

        /// <summary>
        /// Returns the number of displayed view models widened to long.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public long GetDisplayedUnknownFacesCount()
        {
            var countTask = UnidentifiedFaceViewModels.Count;
            return countTask;
        }

        #region screen view state changes

        /// <summary>
        /// Scans clusters from index onward for one whose id owns a face in the data provider,
        /// checking indexes only up to Count - 2; with four clusters and index 1 it checks 1 and 2,
        /// then returns the first cluster's id.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private long GetPersonIdAt(int index)
        {
            logger.Debug("Looking up person id from index {Index}", index);

            while (index < clusterViews?.Count - 1)
            {
                if (NordetiaDataProvider.Faces.Values.Any(face => face.Owner == clusterViews[index].Id))
                {
                    return clusterViews[index].Id;
                }
                index++;
            }

            return clusterViews[0].Id;
        }

        /// <summary>
        /// Lone faces take precedence over saved-for-later faces, then all faces; a null collection
        /// yields 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal long GetDisplayedFaceCount()
        {
            var r = IsDisplayingLoneFaces
                ? loneFaces?.Count
                : IsDisplayingSavedForLaterFaces
                    ? savedForLaterFaces?.Count
                    : allFaces?.Count;
            return r.GetValueOrDefault();
        }

        #endregion


        /// <summary>
        /// Clears the selection and runs ProcessUnmarkedFaces before DeleteFaces(null) flags
        /// whatever is selected at that point.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeleteSelectedFaces()
        {
            ClearSelection();
            ProcessUnmarkedFaces();
            DeleteFaces(null);
        }

        /// <summary>
        /// Same sequence as DeleteSelectedFaces, ending in SaveFacesForLater(null).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SaveSelectedFacesForLater()
        {
            ClearSelection();
            ProcessUnmarkedFaces();
            SaveFacesForLater(null);
        }

        /// <summary>
        /// Same sequence, ending by opening the person chooser for whatever is selected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AssignSelectedFaces()
        {
            ClearSelection();
            ProcessUnmarkedFaces();
            DisplayPersonChooser();
        }
    }
}
