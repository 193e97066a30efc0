using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using MvvmCross.Commands;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;
using Nordetia.ViewModels.Resources;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels
{
    public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
    {
        private static new ILogger logger = LogManager.GetCurrentClassLogger();

        #region data members

        /// <summary>
        /// These static fields outlive any single instance of this view model.
        /// </summary>
        public static int? cachedIndex;
        public static long? cachedTrackedItemId;
        public static bool? cachedIsDisplayingLoneFaces;
        public static bool? cachedIsDisplayingSavedForLaterFaces;

        #endregion
        #region methods

        #region Item Selection
        private UnidentifiedFaceViewModel GetOrCreateUnidentifiedFaceViewModel(TrackedFace face)
        {
            // An existing view model for the same face id is reused, so one face is never shown by
            // two view models.
            var existingViewModel = UnidentifiedFaceViewModels.FirstOrDefault(vm => vm.Face.Id == face.Id);
            if (existingViewModel != null)
            {
                return existingViewModel;
            }

            var faceViewModelItem = GetCachedUnidentifiedItemSync(face);
            // The flag is set from the current view each time an item is created.
            faceViewModelItem.IsSavedForLaterItem = IsDisplayingSavedForLaterFaces;

            // The new view model is stored in the cache under the face id, replacing any entry
            // already there.
            cachedUnidentifiedItemViewModels[face.Id] = faceViewModelItem;

            return faceViewModelItem;
        }

        private void MoveSelectionToAnotherFace(FaceSelectionDirection key)
        {
            //Switch view instead of moving outside of bounds
            if (key == FaceSelectionDirection.Up || key == FaceSelectionDirection.Down)
            {

                // Moving up or down within the grid only happens with exactly one face selected
                // and more than one filled row; with no selection the first branch below picks a
                // starting face instead.
                if (UnidentifiedFaceViewModels.Count > 1 && SelectedFaces.Count == 1 && filledRows > 1)
                {                   
                    ///gets selected index and calls for the new index based upon the key
                    var currentIndex = FindSelectedFaceIndex();
                    var newIndex = FaceSelection.VerticalFaceSelection(key, UnidentifiedFaceViewModels.Count, facesByRow, filledRows, currentIndex);                  

                    ///Activation of the new face
                    RemoveFromSelections(UnidentifiedFaceViewModels[currentIndex]);
                    ToggleSelection(UnidentifiedFaceViewModels[newIndex]);
                }
                ///first selection logic
                else if (UnidentifiedFaceViewModels.Count > 0 && SelectedFaces.Count == 0)
                {
                    // With nothing selected, Up starts at the last face and Down starts at the
                    // first.
                    if (key == FaceSelectionDirection.Up) ToggleSelection(UnidentifiedFaceViewModels[UnidentifiedFaceViewModels.Count - 1]);
                    else ToggleSelection(UnidentifiedFaceViewModels[0]);
                }
            }
            //Switch always occurs once on the left/right sides of display
            else
            {
                ///Checking for input before selecting items in collection
                if (UnidentifiedFaceViewModels.Count > 1 && SelectedFaces.Count == 1)
                {
                    ///gets selected index and calls for the new index based upon the key
                    var currentIndex = FindSelectedFaceIndex();
                    var newIndex = FaceSelection.HorizontalFaceSelection(key, UnidentifiedFaceViewModels.Count, currentIndex);

                    ///Activation of the new face
                    RemoveFromSelections(UnidentifiedFaceViewModels[currentIndex]);
                    ToggleSelection(UnidentifiedFaceViewModels[newIndex]);
                }
                ///first selection logic
                else if (UnidentifiedFaceViewModels.Count > 0 && SelectedFaces.Count == 0)
                {
                    // With nothing selected, Left starts at the last face and any other horizontal
                    // key starts at the first.
                    if (key == FaceSelectionDirection.Left) ToggleSelection(UnidentifiedFaceViewModels[UnidentifiedFaceViewModels.Count - 1]);
                    else ToggleSelection(UnidentifiedFaceViewModels[0]);
                }
            }            
        }

        /// <summary>
        /// Returns the index of the selected element, used for cursor placement
        /// </summary>
        /// <returns></returns>
        private int FindSelectedFaceIndex()
        {
            var faceIndex = 0;
            foreach (UnidentifiedFaceViewModel viewModel in UnidentifiedFaceViewModels)
            {
                if (viewModel.Selected)
                {
                    return faceIndex;
                }
                faceIndex++;
            }
            // Falls back to 0 when no face is selected, so callers move from the first face.
            return 0;
        }
        #endregion

        #region Intended Action Methods

        private void OverrideRemainingUnidentified()
        {
            // Only when nothing is selected does this select every unmarked face; an existing
            // selection is used as it is.
            if (SelectedFaces.Count == 0)
            {
                SelectFacesWithNoIntendedAction();
            }

            DisplayPersonChooser();
        }

        private void SelectFacesWithNoIntendedAction()
        {            
            foreach (var viewModel in UnidentifiedFaceViewModels)
            {
                if (!viewModel.IsMarkedWithIntendedAction)
                {
                    AddToSelections(viewModel);
                }
            }

            UpdateFaceSelectionCount();
        }

        /// <summary>
        /// Removes all intended actions from the queued face ViewModels and clears the current selection.
        /// Does not clear the underlying data store nor clear state drawn from the underlying data store.
        /// </summary>
        private void ResetIntendedActions()
        {
            // Each pass removes the first entry through RemoveFromFacesWithFutureIntent, so the
            // loop ends once the queue is empty.
            while (facesWithIntendedActions.Count > 0)
            {
                var currentFaceViewModel = facesWithIntendedActions.FirstOrDefault();
                currentFaceViewModel.ClearIntendedAction();
                RemoveFromFacesWithFutureIntent(currentFaceViewModel);
            }

            ClearSelectedFaces();
        }

        /// <summary>
        /// Removes the FaceViewModel from the collection of items that have been queued with an intended future action,
        /// and alerts Views of the change to IsAtLeastOneIntendedFaceActionQueued.
        /// </summary>
        /// <param name="faceVM">FaceViewModel that has declared an intended action</param>
        private void RemoveFromFacesWithFutureIntent(UnidentifiedFaceViewModel faceVM)
        {
            facesWithIntendedActions.Remove(faceVM);
            faceVM.ClearIntendedAction();
            RaisePropertyChanged(nameof(IsAtLeastOneIntendedFaceActionQueued));
            // Any pending assign count in the person chooser is reset whenever a face leaves the
            // queue.
            if (personChooserPane != null)
                personChooserPane.countPCCForAssign = 0;

        }

        /// <summary>
        /// Marks all faces with intended actions as processing an action
        /// </summary>
        /// <returns></returns>
        private Task BeginCommitIntendedActions() 
        {
            // This only flags the faces as busy; nothing is committed here, and the task is
            // already complete when it is returned.
            logger.Debug("Begin Commit changes on {0} items", facesWithIntendedActions.Count);
            foreach (var face in facesWithIntendedActions)
            {
                face.IsProcessingAction = true;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Applies all queued intended actions, unless a commit is already in progress.
        /// </summary>
        public async Task CommitIntendedActions()
        {
            // Only one commit runs at a time; a second call made while the first is still awaiting
            // logs and returns without committing, but it still clears the assigned cluster item
            // below.
            if (commitActionsEntrancyCount == 0)
            {
                try
                {
                    commitActionsEntrancyCount++;
                    await ExecuteCommitIntendedActions();
                }
                finally
                {
                    // The finally block runs even when the commit throws, so the count always
                    // drops back and later commits are not skipped for good; Math.Max keeps it
                    // from going below zero.
                    commitActionsEntrancyCount = Math.Max(--commitActionsEntrancyCount, 0);
                }
            }
            else
            {
                logger.Debug($"Skipping processing because lock was taken");
            }
            selectedClusterInfo.ClearItemAssigned();
        }

        private async Task ExecuteCommitIntendedActions()
        {
            // there is nothing to do
            if (facesWithIntendedActions.Count < 1) return;

            // Faces marked for assignment are grouped by the display name of the destination
            // person, so two faces given the same name end up in one list of face ids.
            IDictionary<string, IList<long>> personAssignedSuggestionsDictionary = new Dictionary<string, IList<long>>();

            var assignedSuggestions = facesWithIntendedActions.Where(vm => vm.IsMarkedForAssignment).ToList();

            foreach (var faceVM in assignedSuggestions)
            {
                string destinationPersonName = faceVM.Name;

                if (!personAssignedSuggestionsDictionary.TryGetValue(destinationPersonName, out IList<long> facesAssociatedWithPerson))
                {
                    facesAssociatedWithPerson = new List<long>();
                    personAssignedSuggestionsDictionary.Add(destinationPersonName, facesAssociatedWithPerson);
                }

                facesAssociatedWithPerson.Add(faceVM.Face.Id);
            }


            var respondToUnidentifiedFacesCommand = new RespondToUnidentifiedFacesCommand(
                facesWithIntendedActions.Where(vm => vm.IsMarkedForDeletion).Select(vm => vm.Face.Id).ToArray(),
                facesWithIntendedActions.Where(vm => vm.IsMarkedForSavingForLater).Select(vm => vm.Face.Id).ToArray(),
                personAssignedSuggestionsDictionary);
            
            // The queue is cleared before the command runs, so marks made meanwhile stay queued.
            // Execute reports a failure by returning false; the cleared marks then go back into
            // the queue.
            var queuedFaces = facesWithIntendedActions.ToList();
            facesWithIntendedActions.Clear();

            if (!await CommandManager.Execute(respondToUnidentifiedFacesCommand))
            {
                facesWithIntendedActions.UnionWith(queuedFaces);
                return;
            }
            // if we get here, we know that the change has been applied successfully.

            ClearSelectedFaces();
            PhotoDetailsPane.Clear();
            recentlyUsedPeopleService.ClearTransientPeople();

            await RaisePropertyChanged(nameof(IsAtLeastOneIntendedFaceActionQueued));

            if (IsDisplayingSavedForLaterFaces)
            {
                // After a commit while saved-for-later faces are shown, saving for later is turned
                // off, since those faces are already saved for later.
                CanSaveForLater = false;
                await RaisePropertyChanged(nameof(CanSaveForLater));
            }
        }

        /// <summary>
        /// Opens a popup dialog that allows the User to discard or save intended actions OR cancel the navigation event.
        /// This dialog should display when the User performs any action that would require navigating away from this page,
        /// including Next Photo/Single Back, resizing the window, and navigating to a different workspace.
        /// </summary>
        /// <returns>Indicator of whether navigation can continue. Returns FALSE only if the user cancelled.</returns>
        private async Task<bool> PromptToApplyIntendedActions()
        {
            if (facesWithIntendedActions.Count > 0)
            {
                IsPersonNavArrowsEnabled = false;
                await RaisePropertyChanged(() => IsPersonNavArrowsEnabled);

                // The prompt and any commit it starts run one at a time. The wait is awaited, so
                // the calling thread is not blocked.
                await semaphoreSlim.WaitAsync();
                try
                {
                    var navigateAndCommitDialogResult = dialogService.ConfirmDialogYesNoCancel(Strings.Suggested_Navigate_ExistingIntendedAction_Body, Strings.Suggested_Navigate_ExistingIntendedAction_Title);

                    switch (navigateAndCommitDialogResult)
                    {
                        case DialogResult.Cancel:
                            // Returning from inside try still runs the finally block, so the
                            // semaphore is released and the arrows are enabled again when the user
                            // cancels.
                            return false;
                        case DialogResult.Yes:
                            // This calls ExecuteCommitIntendedActions directly, not
                            // CommitIntendedActions, so it does not go through the entrancy count
                            // and it leaves the assigned cluster item as it is.
                            await ExecuteCommitIntendedActions();
                            break;
                        case DialogResult.No:
                            // Discarding clears the queue and the selection but does not call
                            // ClearIntendedAction on each face view model, unlike
                            // ResetIntendedActions.
                            ClearSelectedFaces();
                            facesWithIntendedActions.Clear();
                            recentlyUsedPeopleService.ClearTransientPeople();
                            break;
                    }
                }
                finally
                {
                    semaphoreSlim.Release();
                    IsPersonNavArrowsEnabled = true;
                    await RaisePropertyChanged(() => IsPersonNavArrowsEnabled);
                }
            }

            return true;
        }

        public override async Task<bool> IsValidStateForNavigation()
        {
            return await PromptToApplyIntendedActions();
        }

        #endregion

        #region UNIDENTIFIED WORKSPACE DISPLAY CYCLE
 
        /// <summary>
        /// STEP ONE, Responsible for displaying the next page of faces after the page arrow is clicked.
        /// Advances displayedPageNumber (wrapping to the first page), then initializes the window of the
        /// currently displayed collection (lone, saved for later, or current cluster faces) and populates the faces.
        /// </summary>
        /// <returns></returns>
        private async Task DisplayMoreNextFacesForContext()
        {
            if (IsDisplayingLoneFaces)
            {
                // The flag stays set while the user is prompted and the page is reloaded, and it
                // is cleared on both the cancel path and the normal path.
                IsReplacingDisplayedLoneFaces = true;


                // If the user cancels the prompt, the page number stays as it is and the pending
                // marks are kept.
                if (!await PromptToApplyIntendedActions())
                {
                    IsReplacingDisplayedLoneFaces = false;
                    return;
                }


                // Page count rounded up without floating point: with 25 faces and 10 per page, (24
                // / 10) + 1 = 3 pages. An empty view gives (-1 / 10) + 1 = 1, because integer
                // division truncates toward zero, so page 0 is still shown.
                int maxDisplayablePages = ((unidentifiedFacesWithoutClusterView.Count - 1) / MaxFaceDisplayed) + 1;
                // Past the last page the number wraps to 0: with 3 pages, page 2 goes to page 0.
                if (displayedPageNumber + 1 < maxDisplayablePages) displayedPageNumber++; else displayedPageNumber = 0;


                InitializeUnidentifiedFacesWithoutClusterViewWindow();
                await PopulateFaces();


                IsReplacingDisplayedLoneFaces = false;	
                UpdateFilledRows();
            }
            else if (IsDisplayingSavedForLaterFaces)
            {
                IsReplacingDisplayedLoneFaces = true;


                if (!await PromptToApplyIntendedActions())
                {
                    IsReplacingDisplayedLoneFaces = false;
                    return;
                }


                int maxDisplayablePages = ((unidentifiedSavedForLaterFacesView.Count - 1) / MaxFaceDisplayed) + 1;
                if (displayedPageNumber + 1 < maxDisplayablePages) displayedPageNumber++; else displayedPageNumber = 0;


                InitializeUnidentifiedSavedForLaterFacesViewWindow();
                await PopulateFaces();


                IsReplacingDisplayedLoneFaces = false;	
                UpdateFilledRows();
            }
            else
            {
                IsReplacingDisplayedLoneFaces = true;


                if (!await PromptToApplyIntendedActions())
                {
                    IsReplacingDisplayedLoneFaces = false;
                    return;
                }


                int maxDisplayablePages = ((unidentifiedFacesInCurrentClusterView.Count - 1) / MaxFaceDisplayed) + 1;
                if (displayedPageNumber + 1 < maxDisplayablePages) displayedPageNumber++; else displayedPageNumber = 0;


                InitializeUnidentifiedFacesInCurrentClusterViewWindow();
                await PopulateFaces();


                IsReplacingDisplayedLoneFaces = false;	
                UpdateFilledRows();
            }
        }

        /// <summary>
        /// see DisplayMoreNextFacesForContext. Moves to the previous page, wrapping to the last page.
        /// </summary>
        /// <returns></returns>
        private async Task DisplayMorePreviousFacesForContext()
        {
            if (IsDisplayingLoneFaces)
            {
                IsReplacingDisplayedLoneFaces = true;

                if (!await PromptToApplyIntendedActions())
                {
                    IsReplacingDisplayedLoneFaces = false;
                    return;
                }


                int maxDisplayablePages = ((unidentifiedFacesWithoutClusterView.Count - 1) / MaxFaceDisplayed) + 1;
                // Before the first page the number wraps to the last one: with 3 pages, page 0
                // goes to page 2.
                if ((displayedPageNumber - 1) >= 0) displayedPageNumber--; else displayedPageNumber = maxDisplayablePages - 1;
                

                InitializeUnidentifiedFacesWithoutClusterViewWindow();
                await PopulateFaces();


                IsReplacingDisplayedLoneFaces = false;
                UpdateFilledRows();
            }
            else if (IsDisplayingSavedForLaterFaces)
            {
                IsReplacingDisplayedLoneFaces = true;

                if (!await PromptToApplyIntendedActions())
                {
                    IsReplacingDisplayedLoneFaces = false;
                    return;
                }


                int maxDisplayablePages = ((unidentifiedSavedForLaterFacesView.Count - 1) / MaxFaceDisplayed) + 1;
                if ((displayedPageNumber - 1) >= 0) displayedPageNumber--; else displayedPageNumber = maxDisplayablePages - 1;


                InitializeUnidentifiedSavedForLaterFacesViewWindow();
                await PopulateFaces();


                IsReplacingDisplayedLoneFaces = false;
                UpdateFilledRows();
            }
            else
            {
                IsReplacingDisplayedLoneFaces = true;

                if (!await PromptToApplyIntendedActions())
                {
                    IsReplacingDisplayedLoneFaces = false;
                    return;
                }


                int maxDisplayablePages = ((unidentifiedFacesInCurrentClusterView.Count - 1) / MaxFaceDisplayed) + 1;
                if ((displayedPageNumber - 1) >= 0) displayedPageNumber--; else displayedPageNumber = maxDisplayablePages - 1;
                

                InitializeUnidentifiedFacesInCurrentClusterViewWindow();
                await PopulateFaces();

                
                IsReplacingDisplayedLoneFaces = false;
                UpdateFilledRows();
            }
        }


        /// <summary>
        /// Start and end index of the displayed faces.
        /// It is only used to inform the user of their current position within the pages
        /// </summary>
        /// <returns>Index number</returns>
        internal long GetContextualDisplayStartIndex() => UnidentifiedFaceViewModels.Any() ? (displayedPageNumber * maxFaceDisplayed) + 1 : 0;
        /// <summary>
        /// The end is inclusive: starting at 21 with 7 faces shown gives 27.
        /// </summary>
        internal long GetContextualDisplayEndIndex() => GetContextualDisplayStartIndex() + (UnidentifiedFaceViewModels.Count > 0 ? (UnidentifiedFaceViewModels.Count - 1) : 0);

        #endregion

        /// <summary>
        /// Happens on Unidentified load, when there are no unidentified clusters nor lone faces.
        /// This refreshes the messages explaining that there are no unidentified faces.
        /// </summary>
        private void DisplayEmptyWorkspaceMessageWhenEmpty()
        {
            // The null-conditional Count gives null when a view is null, and null < 1 is false, so
            // the messages are refreshed only when both views exist and are empty.
            if (unidentifiedClustersView?.Count < 1 && unidentifiedFacesWithoutClusterView?.Count < 1)
            {
                RaisePropertyChanged(nameof(IsDisplayingDefaultEmptyMessage));
                RaisePropertyChanged(nameof(IsEmptyFacesMessageDisplayed));
                RaisePropertyChanged(nameof(IsDisplayingAnyFaces));
                RaisePropertyChanged(nameof(IsDisplayingCarouselNavigationArrows));
            }
        }

        public async Task RegenerateFaceThumbnails(UnidentifiedFaceViewModel sourceFaceViewModel=null)
        {
            // The face that was clicked is added to any selection already made, and all selected
            // faces are regenerated together.
            if (sourceFaceViewModel != null)
                AddToSelections(sourceFaceViewModel);

            var faceIds = SelectedFaces.Select((f) => f.Face.Id).ToArray();
            var queuedFaceIds = facesWithIntendedActions.Select((f) => f.Face.Id).ToArray();
            // Regeneration is refused if any selected face still has a queued action, so its
            // thumbnail does not change while a mark on it is pending.
            if (faceIds.Intersect(queuedFaceIds).Any())
            {
                dialogService.AlertDialog(Strings.Execute_ExistingIntendedAction_Body, Strings.Suggested_Navigate_ExistingIntendedAction_Title);
                return;
            }

            // The command runs on a thread-pool thread. Failures are logged and not rethrown, so
            // the code after this runs even when regeneration failed.
            await Task.Run(async () =>
            {
                try
                {
                    await CommandManager.Execute(new RegenerateFaceThumbnailCommand(faceIds));   
                }
                catch(Exception ex)
                {
                    logger.Error(ex, "Error regenerating face thumbnails!");
                }
            });

            // When nothing is queued and the current cluster window has emptied, the next person
            // is displayed.
            if (!facesWithIntendedActions.Any() && unidentifiedFacesInCurrentClusterViewWindow?.Count == 0)
            {
                await UpdateDisplayedPerson();
            }
        }

        #region Callbacks

        /// <summary>
        /// These async void callbacks cannot be awaited by the caller; an exception from the
        /// awaited task is raised on the synchronization context instead of being returned.
        /// </summary>
        private async void DisplayNextPersonCallback(object state)
        {
            await DisplayNextPerson();
        }

        private async void DisplayMoreNextFacesCallback(object state)
        {
            await DisplayMoreNextFacesForContext();
        }

        private async void PopulateFacesCallback(object state)
        {
            await PopulateFaces();
        }

        private async void DisplayNextPersonDeferredCallback(object state)
        {
            await DisplayNextPerson();
        }

        private async void PopulateFacesDeferredCallback(object state)
        {
            await PopulateFaces();
        }

        private async void PopulateFacesRefreshCallback(object state)
        {
            await PopulateFaces();
        }

        private async void NavigateToSavedForLaterFacesCallback(object state)
        {
            await NavigateToSavedForLaterFaces();
        }

        #endregion

        #endregion
    }
}
