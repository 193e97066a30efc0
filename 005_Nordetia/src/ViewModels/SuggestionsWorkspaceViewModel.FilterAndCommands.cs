/*
 * Implements the name filter, keyboard movement through the face grid, item numbering for paging
 * and the command handlers of the suggestions workspace view model. Changing CurrentNameFilter
 * rebuilds the people and suggestions views through the two match predicates, then tracks the
 * first person and reloads. If the people view comes back empty, it switches to the
 * single-suggestion list instead. The selection helpers share _selectedSuggestions,
 * SuggestionViewModels, facesByRow and rowCount, so UpdateRowCount must have run for the current
 * grid before vertical moves can work. The command methods forward to these helpers or to the
 * navigation and platform services.
 */
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Collections;
using Nordetia.Core.EF;
using Nordetia.Core.EF.Classification;
using Nordetia.Core.EF.Selections;
using Nordetia.Core.EF.Suggestions;
using Nordetia.Core.EF.Thumbnails;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.Photo.Decode;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public partial class SuggestionsWorkspaceViewModel : WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>, IPhotoDetailsPaneParent, ICommonFaceItemParentViewModel
    {
        /// <summary>
        /// Creates the shared logger once for the type, before any instance exists;
        /// BeginProcessingActions writes through it.
        /// </summary>
        static SuggestionsWorkspaceViewModel()
        {
            Logger = LogManager.GetCurrentClassLogger();
        }

        #region filter
        /// <summary>
        /// Substring filter on person names. The views are rebuilt only when SetProperty reports a
        /// changed value, so assigning the same text again does nothing.
        /// </summary>
        public string CurrentNameFilter
        {
            get => activeFilterText;
            set
            {
                if (SetProperty(ref activeFilterText, value))
                    OnNameFilterChanged();
            }
        }
        /// <summary>
        /// Whitespace-only text counts as no filter, the same test the match predicates use.
        /// </summary>
        public bool HasActiveFilter => !string.IsNullOrWhiteSpace(activeFilterText);

        /// <summary>
        /// Rebuilds both views with the current filter. When the multi-suggestion list is showing,
        /// it tracks the first person in peopleView; if that view is empty, it switches to the
        /// single-suggestion list. Each reload is waited on synchronously, so the setter returns
        /// only after it finishes.
        /// </summary>
        private void OnNameFilterChanged()
        {
            CreatePeopleView();
            CreateSuggestionsView();

            // Raised before the branch so bindings see the current mode; the else branch may
            // change it again.
            RaisePropertyChanged(nameof(IsDisplayingPeopleWithSingleSuggestion));

            if (!IsDisplayingPeopleWithSingleSuggestion)
            { 
                if (peopleView.Count > 0)
                {
                    // Only the index and tracked id are set here; the next and previous ids keep
                    // their old values, whereas ClearFilterandReload sets all four.
                    selectedClusterInfo.Index = 0;
                    selectedClusterInfo.TrackedItemId = peopleView[0].Id;
                    ReloadAsync().Wait();
                }
                else
                {
                    IsDisplayingPeopleWithSingleSuggestion = true;
                    ReloadAsync().Wait();
                }
            }

        }
        /// <summary>
        /// Goes through the property setter so OnNameFilterChanged rebuilds the views.
        /// </summary>
        public void ClearFilter() => CurrentNameFilter = null;

        /// <summary>
        /// Full reset: clears the filter and all selected, pending and indexed suggestions,
        /// disposes and recreates the views, and returns to the first page. It then re-raises every
        /// list, cluster and paging property so the UI rebinds. Setting CurrentNameFilter first
        /// already runs one rebuild and reload when the value changes; the later steps rebuild from
        /// scratch regardless.
        /// </summary>
        public void ClearFilterandReload()
        {
            CurrentNameFilter = null;

            ClearSelectedSuggestions();
            _pendingSuggestions.Clear();
            suggestionsById.Clear();
            ResetCollections();
            DisposeSuggestionsView();
            DisposePeopleWindow();
            DisposePeopleView();
            // Paging restarts at page zero, which GetFirstItemNumber uses to number items.
            currentPage = 0;
            CreateSuggestionsView();
            CreatePeopleView();
            // An empty people view forces the single-suggestion list, so the block below runs only
            // when a first person exists to track.
            IsDisplayingPeopleWithSingleSuggestion = peopleView.Count == 0;
            if (!IsDisplayingPeopleWithSingleSuggestion && peopleView.Count > 0)
            {
                // With two or more people, the next id is the second person's; with one person it
                // is null. Previous is null because index 0 has no predecessor.
                selectedClusterInfo.Update(
                    index: 0,
                    trackedItemId: peopleView[0].Id,
                    nextTrackedItemId: peopleView.Count > 1 ? peopleView[1].Id : (long?)null,
                    previousTrackedItemId: null);
            }
            ReloadAsync().Wait();
            // Recomputed after the reload so vertical moves use the new grid size.
            UpdateRowCount();
            peopleCountPane?.UpdateCount();

            RaisePropertyChanged(nameof(CurrentNameFilter));
            RaisePropertyChanged(nameof(PeopleWithManySuggestionsFullViewModels));
            RaisePropertyChanged(nameof(PeopleWithManySuggestionsViewModels));
            RaisePropertyChanged(nameof(PeopleWithManySuggestionItems));
            RaisePropertyChanged(nameof(PeopleWithSingleSuggestionFullViewModels));
            RaisePropertyChanged(nameof(PeopleWithSingleSuggestionViewModels));
            RaisePropertyChanged(nameof(PeopleWithSingleSuggestionItems));
            RaisePropertyChanged(nameof(TaggedPeopleFullViewModels));
            RaisePropertyChanged(nameof(TaggedPeopleViewModels));
            RaisePropertyChanged(nameof(TagItems));
            RaisePropertyChanged(nameof(Cluster));
            RaisePropertyChanged(nameof(CurrentRow));
            RaisePropertyChanged(nameof(NumberOfRows));
            RaisePropertyChanged(nameof(PageNumber));
            RaisePropertyChanged(nameof(NumberOfPages));
            RaisePropertyChanged(nameof(CurrentNameFilter));
        }

        /// <summary>
        /// True for named people with exactly one suggestion. With a filter, the name must also
        /// contain the filter text, ignoring case: filter "ma" matches "Grandma".
        /// </summary>
        private bool MatchesSingleSuggestionPerson(TrackedPerson person)
        {
            var isMatch = person.SuggestionsCount == 1 && !string.IsNullOrEmpty(person.Name);
            if (string.IsNullOrWhiteSpace(activeFilterText))
                return isMatch;
            return isMatch && person.Name.IndexOf(activeFilterText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Same rule for more than one suggestion, so a named person falls in at most one of the
        /// two lists. People with no name or zero suggestions match neither.
        /// </summary>
        private bool MatchesMultiSuggestionPerson(TrackedPerson person)
        {
            var isMatch = person.SuggestionsCount > 1 && !string.IsNullOrEmpty(person.Name);
            if (string.IsNullOrWhiteSpace(activeFilterText))
                return isMatch;
            return isMatch && person.Name.IndexOf(activeFilterText, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        #endregion

        /// <summary>
        /// Tests each show-state flag in this fixed order and calls every matching show method, so
        /// several views open if several flags are true.
        /// </summary>
        public void DisplaySelectedInPhotoViewer()
        {
            if (ShowStateSingleViewSender == true)
                ShowSingleViewSender();

            if (ShowStateSingleViewTarget == true)
                ShowSingleViewTarget();

            if (ShowStateTreeViewSender == true)
                ShowTreeViewSender();

            if (ShowStateTreeViewTarget == true)
                ShowTreeViewTarget();

            if (ShowStateGridAndSelOn == true)
                ShowGridAndSelectOn();

            if (ShowStateGridAndSelOff == true)
                ShowGridAndSelectOff();

            if (ShowStateWtGridAndSelOn == true)
                ShowWtGridAndSelectOn();

            if (ShowStateWtGridAndSelOff == true)
                ShowWtGridAndSelectOff();
        }

        /// <summary>
        /// Selection is cleared first so the refresh selects only unanswered items before
        /// MarkAllForAcceptance is called with null.
        /// </summary>
        private void ReloadSuggestions()
        {
            ClearSelectedSuggestions();
            RefreshUnansweredSuggestions();
            MarkAllForAcceptance(null);
        }

        /// <summary>
        /// Selects each suggestion with no response yet; answered items keep their current
        /// selection state.
        /// </summary>
        private void RefreshUnansweredSuggestions()
        {
            foreach (var vm in SuggestionViewModels)
            {
                if (!vm.IsResponseProvided)
                    SelectSuggestion(vm);
            }
        }

        /// <summary>
        /// Does nothing until the person chooser pane exists; the row count is refreshed only in
        /// that case.
        /// </summary>
        private void UpdateSelectionCount()
        {
            if (PersonChooserPaneViewModel != null)
            {
                PersonChooserPaneViewModel.SelectionCount = _selectedSuggestions.Count;
                UpdateRowCount();
            }
        }

        /// <summary>
        /// Ceiling division of suggestions by faces per row. For example, 10 faces at 4 per row
        /// gives 10 / 4 = 2 with remainder 2, so 3 rows; 8 faces gives exactly 2. With no
        /// suggestions or facesByRow at 0 or below, the previous rowCount is kept.
        /// </summary>
        private void UpdateRowCount()
        {
            if (SuggestionViewModels.Count > 0 && facesByRow > 0)
            {
                if (SuggestionViewModels.Count % facesByRow != 0)
                {
                    rowCount = SuggestionViewModels.Count / facesByRow + 1;
                }
                else
                {
                    rowCount = SuggestionViewModels.Count / facesByRow;
                }
            }
        }

        /// <summary>
        /// Same sequence as ReloadSuggestions, but ends by marking for deletion instead of
        /// acceptance.
        /// </summary>
        private void ResetSuggestionsAndSelect()
        {
            ClearSelectedSuggestions();
            RefreshUnansweredSuggestions();
            MarkAllForDeletion(null);
        }

        /// <summary>
        /// Moves a single selection through the grid with the FaceSelection helpers. With more than
        /// one item selected nothing happens; with none selected, it selects one end of the grid.
        /// </summary>
        private void MoveSelection(FaceSelectionDirection direction)
        {
            if (direction == FaceSelectionDirection.Up || direction == FaceSelectionDirection.Down)// move Up and Down
            {
                // Vertical moves need one selected item and at least two rows; on a one-row grid,
                // an existing selection stays where it is.
                if (SuggestionViewModels.Count > 1 && _selectedSuggestions.Count == 1 && rowCount > 1)
                {
                    var currentSelectedIndex = GetSelectedIndex();
                    var index = FaceSelection.VerticalFaceSelection(direction, SuggestionViewModels.Count, facesByRow, rowCount, currentSelectedIndex);

                    // The old item is deselected before the new one is toggled, so exactly one
                    // item stays selected, even when the helper returns the current index.
                    DeselectSuggestion(SuggestionViewModels[currentSelectedIndex]);
                    ToggleSuggestionSelection(SuggestionViewModels[index]);

                }
                else if (SuggestionViewModels.Count > 0 && _selectedSuggestions.Count == 0)
                {
                    //nothing is selected, initial state
                    //select up - select the last item in the grid, adhere to excel behavior
                    //select down - select the first item in the grid, adhere to excel behavior.
                    if (direction == FaceSelectionDirection.Up)
                        ToggleSuggestionSelection(SuggestionViewModels[SuggestionViewModels.Count - 1]);
                    else
                        ToggleSuggestionSelection(SuggestionViewModels[0]);
                }
            }
            else // Move Left or right.
            {
                // Horizontal moves need only one selected item and at least two items; rowCount
                // plays no part.
                if (SuggestionViewModels.Count > 1 && _selectedSuggestions.Count == 1)
                {
                    var currentSelectedIndex = GetSelectedIndex();
                    var index = FaceSelection.HorizontalFaceSelection(direction, SuggestionViewModels.Count, currentSelectedIndex);

                    DeselectSuggestion(SuggestionViewModels[currentSelectedIndex]);
                    ToggleSuggestionSelection(SuggestionViewModels[index]);


                }
                else if (SuggestionViewModels.Count > 0 && _selectedSuggestions.Count == 0)
                {
                    //nothing is selected, initial state
                    //select left - select the last item in the grid, adhere to excel behavior
                    //select right - select the first item in the grid, adhere to excel behavior.
                    if (direction == FaceSelectionDirection.Left)
                        ToggleSuggestionSelection(SuggestionViewModels[SuggestionViewModels.Count - 1]);
                    else
                        ToggleSuggestionSelection(SuggestionViewModels[0]);
                }
            }
        }
        /// <summary>
        /// Linear scan for the first selected item. It returns 0 when nothing is selected, so
        /// callers depend on the single-selection check in MoveSelection.
        /// </summary>
        private int GetSelectedIndex()
        {
            var i = 0;

            foreach (SuggestionItemViewModel vm in SuggestionViewModels)
            {
                if (vm.Selected)
                {
                    return i;
                }
                i++;
            }
            return 0;
        }
        /// <summary>
        /// Gets the number of items in the currently displayed list.
        /// </summary>
        /// <returns></returns>
        internal long GetTotalCount()
        {
            // Counts _peopleView in single-suggestion mode; otherwise it counts the suggestions
            // collection view, or returns 0 before that view is created.
            return IsDisplayingPeopleWithSingleSuggestion ? _peopleView.Count : (_suggestionsCollectionView == null ? 0 : _suggestionsCollectionView.Count);
        }

        /// <summary>
        /// Flags every pending suggestion as processing and returns an already completed task;
        /// nothing is awaited.
        /// </summary>
        private Task BeginProcessingActions()
        {
            Logger.Debug("ConfirmFaces sent to barcode, {0} items.", _pendingSuggestions.Count);

            foreach (var vm in _pendingSuggestions)
            {
                vm.IsProcessingAction = true;
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Navigation is always allowed.
        /// </summary>
        public override async Task<bool> IsValidStateForNavigation()
        {
            return await Task.FromResult(true);
        }

        public async Task<Thumbnail> GetThumbnailAsync(long thumbnailId)
        {
            return await ThumbnailStore.GetById(thumbnailId);
        }

        /// <summary>
        /// Gets the one-based number of the first item on the current page.
        /// </summary>
        /// <returns></returns>
        internal long GetFirstItemNumber()
        {
            // Pages are zero-based, so page 2 at 50 per page starts at item 101. An empty page
            // reports 0.
            return SuggestionViewModels.Any() ? (currentPage * MaxSuggestionDisplay) + 1 : 0;
        }

        /// <summary>
        /// Get the last record for currently showing suggestions
        /// </summary>
        /// <returns></returns>
        internal long GetLastItemNumber()
        {
            // With 50 items on page 2, this gives 101 + 49 = 150. With nothing shown, it returns
            // 0, the same as the first number.
            return GetFirstItemNumber() + (SuggestionViewModels.Count > 0 ? SuggestionViewModels.Count - 1 : 0);
        }

        private void NotifyEmptyState()
        {
            // The full lists are re-announced only when both people views are empty and no filter
            // is active; an empty filtered result is left as it is.
            if (_peopleView.Count < 1 && peopleView.Count < 1)//no guy found 
            {
                if (!HasActiveFilter)
                {
                    RaisePropertyChanged(nameof(PeopleWithSingleSuggestionFullViewModels));
                    RaisePropertyChanged(nameof(PeopleWithManySuggestionsFullViewModels));
                    RaisePropertyChanged(nameof(TaggedPeopleFullViewModels));
                }
            }
        }

        #region Commands
        private void NavigateToSettings() => NordetiaNavigationService.NavigateToWorkspace(typeof(SettingsViewModel), null);
        private void NavigateToImport() => NavigationService.Navigate<ImportSelectParametersViewModel>();

        /// <summary>
        /// Applying the filter only clears pending actions; the views are rebuilt in the
        /// CurrentNameFilter setter.
        /// </summary>
        private void ApplyFilter() => ClearPendingActions();

        private void RequestReload() => ReloadSuggestions();

        private void RequestResetAndMarkRejection() => ResetAndMarkRejection();

        private void RequestResetSuggestionsAndSelect() => ResetSuggestionsAndSelect();

        private void RequestRefreshUnanswered() => RefreshUnansweredSuggestions();

        private void RequestSelectionAndChooserReset() => ResetSelectionAndChooser();

        private void RequestSelectionReset() => MarkAllForDeletion(null);

        /// <summary>
        /// Back passes null to SelectOnly.
        /// </summary>
        private void NavigateBack() => SelectOnly(null);

        private void MoveSelectionRight() => MoveSelection(FaceSelectionDirection.Right);

        private void MoveSelectionLeft() => MoveSelection(FaceSelectionDirection.Left);

        private void MoveSelectionUp() => MoveSelection(FaceSelectionDirection.Up);

        private void MoveSelectionDown() => MoveSelection(FaceSelectionDirection.Down);

        /// <summary>
        /// Opens the fixed help page through the platform services.
        /// </summary>
        private void OpenHelpUrl() => _platformServices.LaunchExternalUrl("https://help.example/suggestions");

        private void RequestClearFilter() => ClearFilter();

        private void RequestClearFilterAndReload() => ClearFilterandReload();

        /// <summary>
        /// The primary action prompts for a name filter.
        /// </summary>
        private void RequestPrimaryAction() => PromptForNameFilter();
        #endregion Commands
    }
}
