/*
 * Keeps the suggestion list in step with a tracked-people window and manages which suggestion
 * items are selected and which are pending an action. Window change events insert or remove
 * SuggestionItemViewModel entries, reusing cached items from suggestionsById or building new ones
 * from the face record. Selection state lives both in each item's Selected flag and in
 * _selectedSuggestions, with _lastSelectedSuggestion as the anchor for range selection. The
 * MarkAll methods and HandleAddPersonAsync move every selected item into _pendingSuggestions, and
 * each selection change refreshes the photo details pane from the selected items' images.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// ViewModel for displaying actionable suggestions
    /// </summary>
    public partial class SuggestionsWorkspaceViewModel
        : WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>, IPhotoDetailsPaneParent, ICommonFaceItemParentViewModel
    {
        #region EventHandlers
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void PeopleWithOneSuggestionViewWindow_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Events are ignored unless the single-suggestion view is showing, so
            // SuggestionViewModels only mirrors the people window in that mode.
            if (this.IsDisplayingPeopleWithSingleSuggestion)
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("Event received");
                    Logger.Trace("e.Action={0}, e.NewItems.Count={1}, e.NewStartingIndex={2}, e.OldItems.Count={3}, e.OldStartingIndex={4}", e.Action, e.NewItems?.Count, e.NewStartingIndex, e.OldItems?.Count, e.OldStartingIndex);
                    Logger.Trace("Suggestion count = {0}, NotificationArgs.Action = {1} ", SuggestionViewModels.Count, e.Action);
                }

                try
                {
                    switch (e.Action)
                    {
                        case NotifyCollectionChangedAction.Add:
                            // Items are added only while the window is non-empty.
                            if (_peopleViewWindow.Count > 0)
                            {
                                for (int i = 0; i < e.NewItems.Count; i++)
                                {
                                    var tp = (TrackedPerson)e.NewItems[i];
                                    Logger.Trace("Tracked person ID {0}, Name {1} ", tp.Id, tp.Name);

                                    // The first suggestion whose SuggestionMethodID matches the
                                    // tracked person is the one shown for that person.
                                    var suggestion = NordetiaDataProvider.Suggestions.Values
                                    .Where(x =>
                                    {
                                        return x.SuggestionMethodID == tp.SuggestionMethodID;
                                    })
                                    .FirstOrDefault();
                                    if (suggestion == null)
                                    {
                                        Logger.Warn("Tracked person ID {0}, had {1} suggestions", tp.Id, tp.SuggestionsCount);
                                    }

                                    Logger.Trace("Adding view for suggestion ID {0}", suggestion.Id);
                                    SuggestionItemViewModel sivm = GetOrCreateSuggestionItem(suggestion);
                                    sivm.SuggestedPersonName = tp.Name;
                                    // Offsetting by NewStartingIndex keeps the list in the same
                                    // order as the window: with NewStartingIndex 3 and two new
                                    // people, the items go to positions 3 and 4.
                                    this.SuggestionViewModels.Insert(i + e.NewStartingIndex, sivm);
                                }
                            }
                            break;

                        case NotifyCollectionChangedAction.Remove:
                            // Removal runs from the highest index down so earlier indices stay
                            // valid; with OldStartingIndex 2 and three old items, i takes 4, 3,
                            // then 2.
                            for (int i = e.OldStartingIndex + e.OldItems.Count - 1; i >= e.OldStartingIndex; i--)
                            {
                                var sivm = this.SuggestionViewModels[i];
                                RemoveSuggestionItem(sivm);
                                this.SuggestionViewModels.RemoveAt(i);
                                // The details pane is refreshed after each removal, since a
                                // removed item may have been selected.
                                RefreshPhotoDetails();
                            }

                            // Once _peopleView is empty, a full refresh is posted to the current
                            // synchronization context so it runs after this handler returns rather
                            // than inside the change notification.
                            if (_peopleView.Count < 1
                                && this.IsDisplayingPeopleWithSingleSuggestion)
                            {
                                SynchronizationContext.Current.Post(RunRefreshAsync, null);
                            }
                            break;

                        // Replace leaves the list untouched.
                        case NotifyCollectionChangedAction.Replace:
                            break;

                        // Move, Reset and any other action fall back to a full sync, posted for
                        // the same reason as the refresh above.
                        default:
                            SynchronizationContext.Current.Post(RunSyncAsync, null);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Exception updating suggestions view from tracked person change event");
                    // The reset is posted to the same context so the list is not cleared while the
                    // failing notification is still being handled.
                    SynchronizationContext.Current.Post((state) =>
                    {
                        SuggestionViewModels.Clear();
                        SetFirstFaceSelected();
                    }, null);
                }
                // These run on every event path, including after an exception, so the count pane
                // and the bound state properties always re-read the current list.
                peopleCountPane.UpdateCount();
                RaisePropertyChanged(nameof(IsDisplayingAccepted));
                RaisePropertyChanged(nameof(IsDisplayingRejected));
                RaisePropertyChanged(nameof(IsDisplayingRenamed));
                RaisePropertyChanged(nameof(IsDisplayingDeletion));

                RaisePropertyChanged(nameof(IsAcceptMarked));
                RaisePropertyChanged(nameof(IsRejectMarked));
                RaisePropertyChanged(nameof(IsNewPersonMarked));
                RaisePropertyChanged(nameof(IsDeleteMarked));
            }
        }

        /// <summary>
        /// The work is synchronous, so a completed task is returned to fit the async handler
        /// signature.
        /// </summary>
        private Task HandleResetAsync(object sender, EventArgs e)
        {
            ClearSelectedSuggestions();
            RaiseMarkedStatesChanged();
            return Task.CompletedTask;
        }

        private Task HandleAddPersonAsync(object sender, EventArgs e)
        {
            var person = _personChooserViewModel.GetSelectedPerson();
            // The loop ends because AddToPending deselects each face, removing it from
            // _selectedSuggestions.
            while (_selectedSuggestions.Count > 0)
            {
                var currentFace = _selectedSuggestions.FirstOrDefault();
                currentFace.ClearResponses();
                currentFace.NewPersonName = person.Name;
                currentFace.IsMarkedForAlternativePerson = true;
                AddToPending(currentFace);
            }
            // The chosen person is recorded as recently used only after every selected face has
            // been marked for them.
            _recentlyUsedPeopleService.AddPerson(person.Id, person.Name);
            PhotoDetailsPaneViewModel.Clear();
            RaiseMarkedStatesChanged();
            return Task.CompletedTask;
        }
        #endregion

        #region internals
        /// <summary>
        /// Unsubscribing before Dispose keeps the handler from seeing notifications during
        /// disposal, and nulling the field makes repeat calls no-ops.
        /// </summary>
        private void DisposePeopleWindow()
        {
            if (_peopleViewWindow != null)
            {
                _peopleViewWindow.CollectionChanged -= PeopleWithOneSuggestionViewWindow_CollectionChanged;
                _peopleViewWindow.Dispose();
                _peopleViewWindow = null;
            }
        }

        /// <summary>
        /// Tears down the suggestions window first, then the collection view, then the per-person
        /// counts, leaving all three ready to be rebuilt.
        /// </summary>
        private void ResetCollections()
        {
            DisposeSuggestionsWindow();
            if (_suggestionsCollectionView != null)
            {
                _suggestionsCollectionView.Dispose();
                _suggestionsCollectionView = null;
            }
            _personSuggestionCounts.Clear();
        }

        private void DisposeSuggestionsWindow()
        {
            if (_suggestionsViewWindow != null)
            {
                _suggestionsViewWindow.CollectionChanged -= OnSuggestionsWindowChanged;
                _suggestionsViewWindow.Dispose();
                _suggestionsViewWindow = null;
            }
        }

        private void RefreshPersonName()
        {
            peopleCountPane?.UpdatePersonName(DisplayedPerson?.Name);
        }

        /// <summary>
        /// Returns the cached item for this suggestion when one exists, taking it out of
        /// suggestionsById as it is reused; otherwise builds a new item. Throws
        /// ArgumentNullException on a null suggestion.
        /// </summary>
        private SuggestionItemViewModel GetOrCreateSuggestionItem(TrackedSuggestion suggestion)
        {
            if (suggestion == null)
            {
                throw new ArgumentNullException("suggestion");
            }

            SuggestionItemViewModel viewModel;

            if (suggestionsById.TryGetValue(suggestion.Id, out viewModel))
            {
                suggestionsById.Remove(suggestion.Id);
            }
            else
            {
                viewModel = CreateSuggestionViewModel(suggestion);
                // The thumbnail load runs on the thread pool and is not awaited, so the new item
                // is returned and shown before its thumbnail is ready.
                _ = Task.Run(viewModel.SetThumbnailAsync);
            }

            return viewModel;
        }

        /// <summary>
        /// Looks up the suggestion's face inside a read-only DbContext scope and passes both the
        /// face and its ThumbnailId to the new item. A missing face raises ArgumentNullException
        /// naming the face id.
        /// </summary>
        private SuggestionItemViewModel CreateSuggestionViewModel(TrackedSuggestion suggestion)
        {
            if (suggestion == null)
            {
                throw new ArgumentNullException("suggestion");
            }

            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("Creating view model for suggestion {0} face {1}", suggestion.Id, suggestion.FaceId);
            }

            long? faceThumbnail = null;
            Face face = null;
            using (DbContextScopeFactory.CreateReadOnly())
            {
                face = _faceService.Find(suggestion.FaceId);
                if (face == null)
                {
                    throw new ArgumentNullException("suggestion.Face", string.Format("Couldn't load corresponding face {0} for suggestion", suggestion.FaceId));
                }
                faceThumbnail = face.ThumbnailId;
            }

            return new SuggestionItemViewModel(suggestion, faceThumbnail, this, face);
        }

        /// <summary>
        /// Updates the PhotoDetailsPaneViewModel:
        /// - by fetching each selected face's corresponding image
        /// - and updating the view model to display the images
        /// </summary>
        private void RefreshPhotoDetails()
        {
            // A HashSet means two selected faces from the same photo show that photo only once.
            ISet<NordetiaImage> nordetiaImages = new HashSet<NordetiaImage>();
            TrackedSuggestion suggestion = null;
            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var selectedViewModel in this._selectedSuggestions)
                {
                    // Result blocks until the image files are loaded, so this method finishes
                    // synchronously.
                    var nordetiaImage = _nordetiaImageService.GetNordetiaImageFiles(selectedViewModel.Suggestion.NordetiaImageId).Result;
                    nordetiaImages.Add(nordetiaImage);
                    // After the loop this holds the last selected suggestion; it is read only when
                    // exactly one is selected, so it is then that one.
                    suggestion = selectedViewModel.Suggestion;
                }
                PhotoDetailsPaneViewModel.UpdateDisplayedImages(nordetiaImages);
            }

            // With a single selection the face is highlighted in its photo; with none or several,
            // no face is highlighted.
            if (_selectedSuggestions.Count == 1)
            {
                PhotoDetailsPaneViewModel.ToggleFaceSelected(NordetiaDataProvider.Faces[suggestion.FaceId],true);
            }
            else
            {
                PhotoDetailsPaneViewModel.ClearSelectedFaces();
            }
        }

        /// <summary>
        /// The Selected check keeps a face from being added twice, so the flag and
        /// _selectedSuggestions stay in step.
        /// </summary>
        private void SelectSuggestion(SuggestionItemViewModel face)
        {
            if (!face.Selected)
            {
                face.Selected = true;

                this._selectedSuggestions.Add(face);

                this.UpdateSelectionCount();
            }
        }

        /// <summary>
        /// Builds a case-insensitive substring filter on person names. Null or empty text matches
        /// everyone; otherwise "  Ann " becomes "ann" and matches "Joanna", while people with a
        /// null name never match.
        /// </summary>
        private Predicate<TrackedPerson> CreatePersonFilter(string personText)
        {
            if (string.IsNullOrEmpty(personText))
            {
                return (person => true);
            }

            personText = personText.Trim().ToLower();

            return (person => person.Name != null && person.Name.ToLower().Contains(personText));
        }

        /// <summary>
        /// Cancels any in-flight photo details load and drops the source so later calls do not
        /// cancel it again.
        /// </summary>
        private void CancelPendingLoad()
        {
            _cancelPhotoDetailsPaneUpdateSource?.Cancel();
            _cancelPhotoDetailsPaneUpdateSource = null;
        }

        internal long GetSuggestionCount()
        {
            return SuggestionViewModels.Count;
        }

        /// <summary>
        /// Mirrors SelectSuggestion: only a selected face is removed and unflagged, and the
        /// selection count is updated.
        /// </summary>
        private void DeselectSuggestion(SuggestionItemViewModel face)
        {
            if (face.Selected)
            {
                this._selectedSuggestions.Remove(face);
                face.Selected = false;

                this.UpdateSelectionCount();
            }
        }

        private void ClearSelectedSuggestions()
        {
            // Each DeselectSuggestion removes the face from _selectedSuggestions, so the loop ends
            // when the set is empty.
            while (this._selectedSuggestions.Count > 0)
            {
                var face = this._selectedSuggestions.FirstOrDefault();
                DeselectSuggestion(face);
            }

            // Clearing the anchor means a later range selection has nothing to extend from until a
            // face is toggled or selected again.
            _lastSelectedSuggestion = null;
            PhotoDetailsPaneViewModel.Clear();
        }

        #endregion

        #region public interface

        /// <summary>
        /// Selects the first face in the list
        /// </summary>
        public void SetFirstFaceSelected()
        {
            if (this.SuggestionViewModels.Count > 0)
            {
                // Deselects the item at the index GetSelectedIndex returns, then toggles the first
                // item, which also makes it the range anchor and refreshes the details pane.
                DeselectSuggestion(SuggestionViewModels[GetSelectedIndex()]);
                ToggleSuggestionSelection(this.SuggestionViewModels[0]);
            }
        }

        // Handle call from UI for changing selected action on face/thumbnail.
        internal void ToggleSuggestionSelection(SuggestionItemViewModel face)
        {
            if (_selectedSuggestions.Contains(face))
            {
                DeselectSuggestion(face);
            }
            else
            {
                SelectSuggestion(face);
            }
            // The toggled face becomes the range anchor whether it was just selected or just
            // deselected.
            _lastSelectedSuggestion = face;
            RefreshPhotoDetails();
        }

        /// <summary>
        /// Clears all selection, then selects only the given face and makes it the anchor. With
        /// null the selection is just cleared and the anchor is left as it was.
        /// </summary>
        internal void SelectOnly(SuggestionItemViewModel face)
        {
            while (_selectedSuggestions?.Count > 0)
            {
                DeselectSuggestion(_selectedSuggestions.FirstOrDefault());
            }
            if (face != null)
            {
                SelectSuggestion(face);
                _lastSelectedSuggestion = face;
            }

            RefreshPhotoDetails();
        }

        /// <summary>
        /// Selects every item between the anchor and the given face, inclusive, in list order,
        /// without deselecting anything outside the range.
        /// </summary>
        internal void SelectFaceRangeTo(SuggestionItemViewModel face)
        {
            bool anchorFound = false;
            bool faceFound = false;

            // Without an anchor in the list there is no range to select, so nothing changes.
            if (_lastSelectedSuggestion != null && SuggestionViewModels.Contains(_lastSelectedSuggestion))
            {
                foreach (var viewModel in SuggestionViewModels)
                {
                    if (viewModel == face)
                    {
                        faceFound = true;
                    }
                    if (viewModel == _lastSelectedSuggestion)
                    {
                        anchorFound = true;
                    }

                    // The two flags differ only between the first endpoint met and the second, so
                    // those items are inside the range. With A B C D E, anchor B and face D: A is
                    // skipped, B and C are selected, D sets both flags and is selected before the
                    // loop stops.
                    if (anchorFound != faceFound)
                    {
                        SelectSuggestion(viewModel);
                    }
                    else if (anchorFound && faceFound)
                    {
                        SelectSuggestion(viewModel);
                        break;
                    }
                }

                RefreshPhotoDetails();
            }
        }

        /// <summary>
        /// An optional face is added to the selection first; then each selected face has its
        /// earlier responses cleared, is flagged for rejection and moved to pending. The loop ends
        /// because AddToPending deselects each face.
        /// </summary>
        internal void MarkAllForRejection(SuggestionItemViewModel face)
        {
            if (face != null)
            {
                SelectSuggestion(face);
            }
            while (_selectedSuggestions.Count > 0)
            {
                var currentFace = _selectedSuggestions.FirstOrDefault();
                currentFace.ClearResponses();
                currentFace.IsMarkedForRejection = true;
                AddToPending(currentFace);
            }
            // Nothing is left selected, so the details pane is emptied.
            PhotoDetailsPaneViewModel.Clear();
        }

        /// <summary>
        /// Same sequence as MarkAllForRejection, but each face is flagged for deletion.
        /// </summary>
        internal void MarkAllForDeletion(SuggestionItemViewModel face)
        {
            if (face != null)
            {
                SelectSuggestion(face);
            }
            while (_selectedSuggestions.Count > 0)
            {
                var currentFace = _selectedSuggestions.FirstOrDefault();
                currentFace.ClearResponses();
                currentFace.IsMarkedForDeletion = true;
                AddToPending(currentFace);
            }
            PhotoDetailsPaneViewModel.Clear();
        }

        /// <summary>
        /// Same sequence as MarkAllForRejection, but each face is flagged for acceptance.
        /// </summary>
        internal void MarkAllForAcceptance(SuggestionItemViewModel face)
        {
            if (face != null)
            {
                SelectSuggestion(face);
            }
            while (_selectedSuggestions.Count > 0)
            {
                var currentFace = _selectedSuggestions.FirstOrDefault();
                currentFace.ClearResponses();
                currentFace.IsMarkedForAcceptance = true;
                AddToPending(currentFace);
            }
            PhotoDetailsPaneViewModel.Clear();
        }

        /// <summary>
        /// Deselecting first is what lets the MarkAll loops terminate.
        /// </summary>
        private void AddToPending(SuggestionItemViewModel viewModel)
        {
            DeselectSuggestion(viewModel);
            // Pending entries are unique by SuggestionId, so a face marked again keeps its single
            // pending entry while its flags reflect the latest mark.
            if (!this._pendingSuggestions.Any(x => x.SuggestionId == viewModel.SuggestionId))
            {
                this._pendingSuggestions.Add(viewModel);
            }

            RaisePropertyChanged(nameof(IsAcceptMarked));
            RaisePropertyChanged(nameof(IsRejectMarked));
            RaisePropertyChanged(nameof(IsNewPersonMarked));
            RaisePropertyChanged(nameof(IsDeleteMarked));
        }

        /// <summary>
        /// Removes the item from pending, clears its responses, and re-raises the marked-state
        /// properties so bound controls update.
        /// </summary>
        private void RemoveFromPending(SuggestionItemViewModel viewModel)
        {
            _pendingSuggestions.Remove(viewModel);
            viewModel.ClearResponses();
            RaisePropertyChanged(nameof(IsAcceptMarked));
            RaisePropertyChanged(nameof(IsRejectMarked));
            RaisePropertyChanged(nameof(IsNewPersonMarked));
            RaisePropertyChanged(nameof(IsDeleteMarked));

            if (_personChooserViewModel != null)
            {
                _personChooserViewModel.countPCCForAssign = 0;
            }
        }

        private void ClearPendingActions()
        {
            // RemoveFromPending takes the item out of _pendingSuggestions, so the loop ends when
            // every pending action is cleared.
            while (_pendingSuggestions.Count > 0)
            {
                var suggestionViewModel = _pendingSuggestions.FirstOrDefault();
                suggestionViewModel.ClearResponses();
                RemoveFromPending(suggestionViewModel);
            }
            // Transient people in the recently used list are cleared once no pending action refers
            // to them.
            _recentlyUsedPeopleService.ClearTransientPeople();
        }

        /// <summary>
        /// Clears the selection, reloads unanswered suggestions, then shows the person chooser with
        /// no person.
        /// </summary>
        private void ResetSelectionAndChooser()
        {
            ClearSelectedSuggestions();
            RefreshUnansweredSuggestions();
            DisplayPersonChooser(null);
        }

        private void ResetAndMarkRejection()
        {
            ClearSelectedSuggestions();
            RefreshUnansweredSuggestions();
            // With a null face, this marks whatever is selected once RefreshUnansweredSuggestions
            // returns, since the selection was cleared just before.
            MarkAllForRejection(null);
        }

        #endregion
    }
}
