/*
 * Drives navigation through the unidentified-faces workspace, which shows one of three modes at a
 * time: a person cluster, the lone faces that belong to no cluster, or the faces saved for later.
 * Previous/next navigation first asks the user to apply queued face actions, then updates the
 * shared selectedClusterInfo (index, tracked cluster id, neighbour indexes, shortcut ids and
 * operation flags) together with the two mode flags. Every navigation that goes ahead resets
 * displayedPageNumber to 0 and calls UpdateDisplayedPerson. The file also opens the photo viewer
 * for the selected faces, rebuilds the face windows when the view is resized, and selects the
 * remaining faces before bulk delete, save-for-later or naming.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Nordetia.Core.Collections;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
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
        /// Sends the selected faces to the photo viewer, one face per image, ordered by face id.
        /// Faces with no image id fall into one group under key 0 and are then skipped by the loop
        /// below. The first image file of each image is collected, together with a map from that
        /// file's image id to the face id the viewer should highlight. If no image file is found,
        /// nothing is opened.
        /// </summary>
        public async void DisplaySelectedInPhotoViewer()
        {
            // pre-sequence the selected elements to maintain order
            var selectedFacesSorted = SelectedFaces
                .GroupBy(vm => vm.Face.NordetiaImageId!.GetValueOrDefault()) // group to display only one face per image
                .Select(g => g.FirstOrDefault()!.Face)
                .OrderBy(f => f.Id)
                .ToList();

            IList<ImageFile> imageFiles = new List<ImageFile>();
            Dictionary<long, long> selectedFaceIds = new Dictionary<long, long>();

            // All image lookups run inside one read-only database context scope, which is disposed
            // before navigation starts.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                foreach (var trackedFace in selectedFacesSorted)
                {
                    if (!trackedFace.NordetiaImageId.HasValue) continue;

                    var nordetiaImage = await nordetiaImageService.GetNordetiaImageFiles(trackedFace.NordetiaImageId.Value);
                    var imageFile = nordetiaImage.ImageFiles.FirstOrDefault();
                    if (imageFile == null) continue;
                    // An image with no files is skipped, so imageFiles and selectedFaceIds only
                    // gain entries together.
                    selectedFaceIds.Add(imageFile.NordetiaImageId, trackedFace.Id);
                    imageFiles.Add(nordetiaImage.ImageFiles.FirstOrDefault());
                }

            }
            if (!imageFiles.Any())
                return;
            var photoViewerParameters = new PhotoViewerViewModelParams
            {
                ImageFiles = imageFiles,
                SelectedFaceIds = selectedFaceIds
            };

            await NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(photoViewerParameters);
        }

        #region Previous Person

        /// <summary>
        /// Moves back one step: cluster to previous cluster, lone faces to the last cluster,
        /// saved-for-later to the last cluster or else to lone faces. At the first cluster it wraps
        /// to the last one only when there are no lone faces. Otherwise it switches to the lone
        /// faces.
        /// </summary>
        private async Task DisplayPreviousPerson()
        {
            // A false result from the prompt cancels navigation, leaving all selection state as it
            // was.
            if (!await PromptToApplyIntendedActions()) return;

            // Re-syncs the stored index with the tracked cluster. A result of -1 leaves the old
            // index in place.
            var currentIdx = FindCurrentClusterIndex();
            if (currentIdx != -1) selectedClusterInfo.Index = currentIdx;

            var isUpdateRequired = true;
            var previousOrFirstCluster = false;
            var wasDisplayingLoneFaces = IsDisplayingLoneFaces;
            var wasDisplayingSavedForLaterFaces = IsDisplayingSavedForLaterFaces;
            bool usedPrevCluster = false;

            // Use PrevCluster if available (prioritize using the same logic as NextCluster)
            if (!wasDisplayingLoneFaces && !wasDisplayingSavedForLaterFaces &&
                selectedClusterInfo.Index > 0 &&
                selectedClusterInfo.PrevCluster.HasValue &&
                unidentifiedClustersView != null)
            {
                // Search for the cluster by id, in case the index has changed
                int prevIdx = -1;
                for (int i = 0; i < unidentifiedClustersView.Count; i++)
                {
                    if (unidentifiedClustersView[i].Id == selectedClusterInfo.PrevCluster.Value)
                    {
                        prevIdx = i;
                        break;
                    }
                }
                if (prevIdx != -1)
                {
                    selectedClusterInfo.TrackedItemId = selectedClusterInfo.PrevCluster.Value;
                    selectedClusterInfo.Index = prevIdx;
                    previousOrFirstCluster = true;
                    usedPrevCluster = true;
                }
            }

            // If can't use prevCluster, fall through to existing logic
            if (wasDisplayingLoneFaces)
            {
                if (unidentifiedClustersView.Count > 0)
                {
                    selectedClusterInfo.Index = unidentifiedClustersView.Count - 1;
                    selectedClusterInfo.TrackedItemId = unidentifiedClustersView[selectedClusterInfo.Index.Value].Id;

                    IsDisplayingLoneFaces = false;
                    IsDisplayingSavedForLaterFaces = false;
                }
                else
                {
                    isUpdateRequired = false;
                }
            }
            else if (wasDisplayingSavedForLaterFaces)
            {
                // Handled below together with the display state switch
            }
            else
            {
                // Implicitly exclude saved for later, because it's UI state doesn't has cluster navigation controls

                if (!usedPrevCluster)
                {
                    if (unidentifiedClustersView.Count > 0 && selectedClusterInfo.Index.Value > 0)
                    {
                        // Assume a step back within the cluster list. The assigned case below can
                        // clear this flag.
                        previousOrFirstCluster = true;

                        // After an assignment, PreviousIndex is used instead of Index - 1.
                        // PreviousIndex can be -1 because the second phase sets it to Index - 1 at
                        // index 0. That value is turned into 0 here, and the wrap flag is cleared.
                        if (selectedClusterInfo.IsItemAssigned)
                        {
                            if (selectedClusterInfo.Index > 0 && selectedClusterInfo.PreviousIndex.Value == -1)
                            {
                                selectedClusterInfo.PreviousIndex = 0;
                                previousOrFirstCluster = false;
                            }

                            if (selectedClusterInfo.PreviousIndex.Value < unidentifiedClustersView.Count)
                            {
                                selectedClusterInfo.Update(selectedClusterInfo.PreviousIndex.Value,
                                    unidentifiedClustersView[selectedClusterInfo.PreviousIndex.Value].Id);
                                selectedClusterInfo.ClearItemAssigned();
                            }
                        }
                        else
                        {
                            // Plain step back. Example: Index 2 in ids [10, 20, 30] gives
                            // Update(1, 20).
                            selectedClusterInfo.Update(selectedClusterInfo.Index.Value - 1,
                                unidentifiedClustersView[selectedClusterInfo.Index.Value - 1].Id);
                        }
                    }
                    else
                    {
                        // Reached at index 0, or when Index is past the list. Within range, the
                        // method stays on the current cluster.
                        if (selectedClusterInfo.Index.Value > 0 && selectedClusterInfo.Index.Value < unidentifiedClustersView.Count)
                            selectedClusterInfo.TrackedItemId = unidentifiedClustersView[selectedClusterInfo.Index.Value].Id;
                        else
                        {
                            // With no lone faces to fall back to, the method wraps to the last
                            // cluster. Example: 3 clusters at index 0 gives Index 2. If lone faces
                            // exist, Index stays and previousOrFirstCluster stays false, so the
                            // second phase switches to lone faces.
                            if (unidentifiedFacesWithoutClusterView.Count == 0) // Decouple |U| = 0 to |V| = Ø Trigger
                            {
                                selectedClusterInfo.Index = unidentifiedClustersView.Count - 1;
                                previousOrFirstCluster = true;
                            }

                            if (selectedClusterInfo.Index.Value >= 0 && selectedClusterInfo.Index.Value < unidentifiedClustersView.Count)
                            {
                                selectedClusterInfo.TrackedItemId = unidentifiedClustersView[selectedClusterInfo.Index.Value].Id;
                            }
                            else
                            {
                                selectedClusterInfo.TrackedItemId = unidentifiedClustersView[0].Id;
                            }
                        }
                    }
                }
            }

            // Second phase: resolve the display mode. Saved-for-later goes to the last cluster if
            // any exist, otherwise to lone faces, and with neither the current view stays.
            if (wasDisplayingSavedForLaterFaces)
            {
                if (unidentifiedClustersView.Count > 0)
                {
                    IsDisplayingLoneFaces = false;
                    IsDisplayingSavedForLaterFaces = false;

                    selectedClusterInfo.Index = unidentifiedClustersView.Count - 1;
                    selectedClusterInfo.TrackedItemId = unidentifiedClustersView[selectedClusterInfo.Index.Value].Id;
                }
                else if (unidentifiedFacesWithoutClusterView?.Count > 0)
                {
                    IsDisplayingLoneFaces = true;
                    IsDisplayingSavedForLaterFaces = false;
                }
                else
                {
                    isUpdateRequired = false;
                }
            }
            else if (!wasDisplayingLoneFaces)
            {
                // No cluster step happened, so the method falls back to lone faces if there are
                // any. Otherwise the current cluster is kept.
                if (!previousOrFirstCluster) // in terms of cluster navigation
                {
                    if (unidentifiedFacesWithoutClusterView?.Count > 0)
                    {
                        IsDisplayingLoneFaces = true;
                        IsDisplayingSavedForLaterFaces = false;
                    }
                }
                else // Proceed
                {
                    // Neighbour indexes are set without wrapping, so PreviousIndex is -1 at index
                    // 0. The previous-step branch above expects that value.
                    selectedClusterInfo.NextIndex = selectedClusterInfo.Index + 1;
                    selectedClusterInfo.PreviousIndex = selectedClusterInfo.Index - 1;
                }
            }

            // The page resets so the newly chosen person is shown from its first page.
            if (isUpdateRequired)
            {
                displayedPageNumber = 0;
                await UpdateDisplayedPerson();
            }
        }
        #endregion

        #region Next Person

        /// <summary>
        /// Moves forward one step: cluster to next cluster, lone faces or saved-for-later to the
        /// first cluster. Past the last cluster it switches to lone faces if there are any,
        /// otherwise it wraps to the first cluster. Operation flags set by assign, reset or remove
        /// actions steer the step, and all three are cleared at the end.
        /// </summary>
        private async Task DisplayNextPerson()
        {
            logger.Debug("DisplayNextPerson() Begin");

            if (!await PromptToApplyIntendedActions()) return;

            // Re-syncs the stored index with the tracked cluster, as in the previous-step path. A
            // result of -1 keeps the old index.
            var currentIdx = FindCurrentClusterIndex();
            if (currentIdx != -1) selectedClusterInfo.Index = currentIdx;

            var isUpdateRequired = true;
            var nextOrFirstCluster = false;
            var wasDisplayingLoneFaces = IsDisplayingLoneFaces;
            var wasDisplayingSavedForLaterFaces = IsDisplayingSavedForLaterFaces;
            bool usedNextCluster = false;
            // Shortcut path: use the recorded next cluster id, looked up by id in case removals
            // shifted positions. It only applies while a cluster is shown and the current index is
            // not the last.
            if (!wasDisplayingLoneFaces && !wasDisplayingSavedForLaterFaces &&
                selectedClusterInfo.Index < unidentifiedClustersView.Count - 1 &&
                selectedClusterInfo.NextCluster.HasValue &&
                unidentifiedClustersView != null)
            {
                // --- Search for the index matching NextCluster id (in case index has changed)
                int nextIdx = -1;
                for (int i = 0; i < unidentifiedClustersView.Count; i++)
                {
                    if (unidentifiedClustersView[i].Id == selectedClusterInfo.NextCluster.Value)
                    {
                        nextIdx = i;
                        break;
                    }
                }
                if (nextIdx != -1)
                {
                    selectedClusterInfo.TrackedItemId = selectedClusterInfo.NextCluster.Value;
                    selectedClusterInfo.Index = nextIdx;
                    nextOrFirstCluster = true;
                    usedNextCluster = true;
                }
            }

            // Leaving lone faces always restarts at the first cluster. With no clusters, no
            // refresh happens.
            if (wasDisplayingLoneFaces)
            {
                if (unidentifiedClustersView.Count > 0)
                    selectedClusterInfo.Update(0, unidentifiedClustersView[0].Id);
                else
                {
                    isUpdateRequired = false;
                }
            }
            else if (wasDisplayingSavedForLaterFaces)
            {
                // With no clusters, saved-for-later moves on only if lone faces exist. The mode
                // switch itself happens in the second phase.
                if (unidentifiedClustersView.Count > 0)
                    selectedClusterInfo.Update(0, unidentifiedClustersView[0].Id);
                else
                {
                    // Check the availability of lone faces
                    if (unidentifiedFacesWithoutClusterView?.Count > 0) { /* Terminal */ }

                    else isUpdateRequired = false;
                }
            }
            else
            {
                // Implicitly exclude saved for later, because it's UI state doesn't has cluster navigation controls

                if (!usedNextCluster)
                {
                    // The current cluster is not the last one, so a forward step inside the list
                    // is possible.
                    if (selectedClusterInfo.Index < unidentifiedClustersView.Count - 1) // bound: |C|-1
                    {
                        if (selectedClusterInfo.IsItemAssigned)
                        {
                            // Jumping directly to NextIndex would override any:
                            // 1. ClusterOpRemove operation corresponding to the Current Index
                            // 2. Actual deletions of isolated faces corresponding to the Current Index

                            if (!selectedClusterInfo.IsItemOperationRemove && selectedClusterInfo?.NextIndex != null)
                            {
                                // After an assignment, the method jumps straight to the stored
                                // NextIndex. This is skipped when the current cluster was removed.
                                selectedClusterInfo.Update(selectedClusterInfo.NextIndex.Value,
                                    unidentifiedClustersView[selectedClusterInfo.NextIndex.Value].Id);
                            } 
                            // In case of removed clusters, set the ID according to the actual index.

                            else if (selectedClusterInfo.IsItemOperationRemove)
                            {
                                // Set TrackedItemId anyway, such that UpdateDisplayedPerson() obtains a valid context
                                selectedClusterInfo.TrackedItemId = unidentifiedClustersView[selectedClusterInfo.Index.Value].Id;
                            }

                            selectedClusterInfo.ClearItemAssigned();
                        }
                        else
                        {
                            // 1. Remove adjust the bounds, such that after the removal step has been completed,
                            //    NextIndex appears accurately at the end of any operation.
                            //    Example:     NextIdx = 6, |C| = 8
                            //    Reset Op:    NextIdx = 6, |C| = 1
                            //    Remove Op:   NextIdx = 5, |C| = 2

                            if (selectedClusterInfo.Index + 1 < unidentifiedClustersView.Count)
                            {
                                // A reset or removal is still pending for the current index. The
                                // index is kept while the next cluster's id is tracked, so
                                // positions line up once the operation shifts the list.
                                if (selectedClusterInfo.IsItemOperationReset || selectedClusterInfo.IsItemOperationRemove)
                                {
                                    selectedClusterInfo.Update(selectedClusterInfo.Index.Value,
                                        unidentifiedClustersView[selectedClusterInfo.Index.Value + 1].Id);
                                } 
                                else if(!selectedClusterInfo.IsItemOperationReset && !selectedClusterInfo.IsItemOperationRemove && !(selectedClusterInfo.IsItemOperationRemove && selectedClusterInfo.IsItemOperationReset))
                                    selectedClusterInfo.Update(selectedClusterInfo.Index.Value + 1,
                                        unidentifiedClustersView[selectedClusterInfo.Index.Value + 1].Id);
                            }
                            else
                            {
                                selectedClusterInfo.TrackedItemId = unidentifiedClustersView[0].Id;
                            }
                        }

                        nextOrFirstCluster = true; // regardless we show next cluster either directly, or with a jump
                    }
                    else
                    {
                        // At or past the last cluster. If Index is beyond the end, it is pulled
                        // back to the last cluster's id.
                        if (unidentifiedClustersView.Count > 0)
                        {
                            if (selectedClusterInfo.Index.Value != unidentifiedClustersView.Count - 1)
                                selectedClusterInfo.TrackedItemId =
                                    unidentifiedClustersView[unidentifiedClustersView.Count - 1].Id;
                            else
                            {
                                // Once we reach |C|-1, and |V|=Ø,  we see the final cluster. Therefore, we want to ultimately show the first.
                                // Guard: make sure this trigger only occurs *once*
                                if (unidentifiedFacesWithoutClusterView?.Count == 0)
                                {
                                    selectedClusterInfo.Index = 0;
                                    nextOrFirstCluster = true;
                                }
                                else if (selectedClusterInfo.Index == unidentifiedClustersView.Count - 1 &&
                                    selectedClusterInfo.NextIndex == 0)
                                {
                                    // stop, we shouldn't trigger another "jump" to the first cluster.
                                    nextOrFirstCluster = false;
                                }
                                
                                // Check if we come back from a positive context that has been rendered with a "next" index of |C|-1
                                 if (selectedClusterInfo.IsItemAssigned && selectedClusterInfo.Index < unidentifiedClustersView.Count - 1)
                                { 
                                    // Regardless
                                    nextOrFirstCluster = true;
                                }

                                // Tracks whichever index was settled on above, so
                                // UpdateDisplayedPerson gets a valid cluster id.
                                selectedClusterInfo.TrackedItemId = unidentifiedClustersView[selectedClusterInfo.Index.Value].Id;
                            }
                        }
                    } 
                }
            }

            // Second phase: resolve the display mode. Saved-for-later goes to the first cluster if
            // any exist, otherwise to lone faces, and with neither the current view stays.
            if (wasDisplayingSavedForLaterFaces)
            {
                if (unidentifiedClustersView.Count > 0)
                {
                    IsDisplayingLoneFaces = false;
                    IsDisplayingSavedForLaterFaces = false;

                    selectedClusterInfo.Update(0, unidentifiedClustersView[0].Id);
                }
                else if (unidentifiedFacesWithoutClusterView?.Count > 0)
                {
                    IsDisplayingLoneFaces = true;
                    IsDisplayingSavedForLaterFaces = false;
                }
                else
                {
                    isUpdateRequired = false;
                }
            }
            else if (wasDisplayingLoneFaces)
            {
                if(unidentifiedClustersView.Count > 0)
                {
                    IsDisplayingLoneFaces = false;
                    IsDisplayingSavedForLaterFaces = false;

                    selectedClusterInfo.Update(0, unidentifiedClustersView[0].Id);
                }
                else
                {
                    isUpdateRequired = false;
                }
            }
            else
            {
                // Implicitly exclude saved for later, because it's UI state doesn't has cluster navigation controls

                if (!nextOrFirstCluster) // in terms of cluster navigation
                {
                    if (unidentifiedFacesWithoutClusterView?.Count > 0)
                    {
                        IsDisplayingLoneFaces = true;
                        IsDisplayingSavedForLaterFaces = false;
                    }
                }
                else // Proceed
                {
                    // Neighbour indexes wrap around the list. Example with 4 clusters: Index 0
                    // gives Previous 3 and Next 1. Index 3 gives Next 0 and Previous 2. A single
                    // cluster gives 0 for both.
                    var totalClusters = unidentifiedClustersView.Count;

                    // Case 1 (current index is 0)
                    if (selectedClusterInfo.Index == 0)
                    {
                        selectedClusterInfo.PreviousIndex = totalClusters - 1;
                        selectedClusterInfo.NextIndex = totalClusters > 1 ? 1 : 0;
                    }
                    
                    // Case 2 (current index = |C|-1)
                    else if (selectedClusterInfo.Index == totalClusters - 1)
                    {
                        selectedClusterInfo.NextIndex = 0;
                        selectedClusterInfo.PreviousIndex = totalClusters > 1 ? selectedClusterInfo.Index - 1 : 0;
                    }
                    
                    // Default
                    else
                    {
                        selectedClusterInfo.NextIndex = selectedClusterInfo.Index + 1;
                        selectedClusterInfo.PreviousIndex = selectedClusterInfo.Index - 1;
                    }
                }
            }

            if (isUpdateRequired)
            {
                displayedPageNumber = 0;
                await UpdateDisplayedPerson();
            }

            // The operation flags affect only one navigation step, so they are cleared after the
            // refresh has used them.
            selectedClusterInfo.IsItemOperationReset = false;
            selectedClusterInfo.IsItemOperationRemove = false;
            selectedClusterInfo.IsItemAssigned = false;
        }

        #endregion

        #region Navigation Methods to Specific Navigation States

        /// <summary>
        /// Shows the saved-for-later faces from their first page. An empty view returns before
        /// prompting. A null view does not, because the lifted comparison null &lt; 1 is false.
        /// </summary>
        private async Task NavigateToSavedForLaterFaces()
        {
            // Terminal: No results to show
            if (unidentifiedSavedForLaterFacesView?.Count < 1) return;

            // Cease navigation
            if (!await PromptToApplyIntendedActions()) return;

            IsDisplayingSavedForLaterFaces = true;
            IsDisplayingLoneFaces = false;
            displayedPageNumber = 0;
            await UpdateDisplayedPerson();
        }

        private void OnNavigateToSavedForLaterMessageReceived(NavigateToSavedForLaterMessage message)
        {
            // Ignored until the workspace is initialized or when nothing is saved for later. The
            // navigation is posted to the current synchronization context instead of running
            // inside the message handler.
            if (isInitialized && unidentifiedSavedForLaterFacesView?.Count > 0)
            {
                SynchronizationContext.Current.Post(async (state) => { await NavigateToSavedForLaterFaces(); },
                    null);
            }
        }

        /// <summary>
        ///     Jump to the first cluster, or the loner faces, whichever is first.
        /// </summary>
        private async Task DisplayFirstPerson()
        {
            // Clusters come before lone faces in the ordering. When neither exists, the mode flags
            // are left unchanged but the display is still refreshed. Unlike previous/next, queued
            // actions are not prompted for.
            if (unidentifiedClustersView.Count > 0)
            {
                IsDisplayingLoneFaces = false;
                IsDisplayingSavedForLaterFaces = false;
                selectedClusterInfo.Index = 0;
                selectedClusterInfo.TrackedItemId = unidentifiedClustersView[0].Id;
            }
            else if (unidentifiedFacesWithoutClusterView?.Count > 0)
            {
                IsDisplayingLoneFaces = true;
                IsDisplayingSavedForLaterFaces = false;
            }

            displayedPageNumber = 0;
            await UpdateDisplayedPerson();
        }

        /// <summary>
        ///     Jump to the last cluster, or the loner faces, whichever is last.
        /// </summary>
        private async Task DisplayLastPerson()
        {
            // Lone faces come after the clusters, so they are the last entry whenever any exist.
            if (unidentifiedFacesWithoutClusterView?.Count > 0)
            {
                IsDisplayingLoneFaces = true;
                IsDisplayingSavedForLaterFaces = false;
            }
            else if (unidentifiedClustersView.Count > 0)
            {
                IsDisplayingLoneFaces = false;
                IsDisplayingSavedForLaterFaces = false;
                selectedClusterInfo.Index = unidentifiedClustersView.Count - 1;
                selectedClusterInfo.TrackedItemId = unidentifiedClustersView[selectedClusterInfo.Index.Value].Id;
            }

            displayedPageNumber = 0;
            await UpdateDisplayedPerson();
        }

        #endregion

        #region Primary Navigation / State Jump Update Methods

        /// <summary>
        /// Scans clusters from actualIndex to the end and returns the id of the first cluster that
        /// still owns a face that is neither deleted nor saved for later. Cluster ids are matched
        /// against each face's PersonId. It returns -1 when the view is null or empty or when no
        /// cluster qualifies. Each index searches every face, so cost grows with clusters times
        /// faces.
        /// </summary>
        private long FindNextValidCluster(int actualIndex) // Used when preserving deleted faces
        {
            logger.Debug("Actual Index: {0}", actualIndex);

            if (unidentifiedClustersView == null || unidentifiedClustersView.Count == 0) return -1;

            // Iterate through all indexes starting at actualIndex and return the first cluster
            // that still holds at least one face which is neither deleted nor saved for later.

            for (int i = actualIndex; i < unidentifiedClustersView.Count; i++)
            {
                var clusterId = unidentifiedClustersView[i].Id;

                var hasLabelledFace = NordetiaDataProvider.Faces
                    .Values.Any(f => f.PersonId == clusterId && !f.Deleted && !f.SavedForLater);

                if (hasLabelledFace)
                {
                    return clusterId; // valid cluster
                }
            }

            // no available cluster found
            return -1;
        }

        /// <summary>
        /// Tries to set a valid target from actualIndex.
        /// Returns false if no valid cluster exists ahead.
        /// </summary>
        private bool TrySelectNextValidCluster(int actualIndex) // Post remove, try to select next available cluster
        {
            // A negative result means no valid cluster. This relies on real cluster ids being
            // non-negative.
            var next = FindNextValidCluster(actualIndex);
            if (next < 0) return false;
            selectedClusterInfo.TrackedItemId = next;
            return true;
        }

        /// <summary>
        /// Fallback when no cluster is left to show: lone faces if any, else saved-for-later faces,
        /// else an empty state. Each view is rebuilt before its count is read, so the choice
        /// reflects current data.
        /// </summary>
        private async Task SwitchToLoneFacesOrClearSelection()
        {
            DisplayedCluster = null;

            InitializeUnidentifiedFacesWithoutClusterView();
            if (unidentifiedFacesWithoutClusterView?.Count > 0)
            {
                IsDisplayingLoneFaces = true;
                IsDisplayingSavedForLaterFaces = false;
                selectedClusterInfo.Clear();
                InitializeUnidentifiedFacesWithoutClusterViewWindow();
            }
            else
            {
                InitializeUnidentifiedSavedForLaterFacesView();
                if (unidentifiedSavedForLaterFacesView?.Count > 0)
                {
                    IsDisplayingLoneFaces = false;
                    IsDisplayingSavedForLaterFaces = true;
                    selectedClusterInfo.Clear();
                    // Save-for-later is turned off while the saved-for-later faces are shown.
                    CanSaveForLater = false;
                    InitializeUnidentifiedSavedForLaterFacesViewWindow();
                }
                else
                {
                    IsDisplayingLoneFaces = false;
                    IsDisplayingSavedForLaterFaces = false;
                    selectedClusterInfo.Clear();
                }
            }

            // Page selection is cleared before the faces are repopulated for the new mode.
            ClearPageSelectionState();
            await PopulateFaces();
            UpdateFilledRows();

            // The shortcut ids are dropped so the next previous/next step uses index logic instead
            // of a cluster that is no longer shown.
            selectedClusterInfo.NextCluster = null;
            selectedClusterInfo.PrevCluster = null;

            // Bound counters, button texts, tooltips and visibility depend on the mode and
            // cluster, so each one is re-announced.
            await RaisePropertyChanged(nameof(IsAtLeastOneIntendedFaceActionQueued));
            await RaisePropertyChanged(nameof(IsDisplayingCarouselNavigationArrows));
            await RaisePropertyChanged(nameof(IsSavedForLaterEmptyMessageDisplayed));
            await RaisePropertyChanged(nameof(CurrentClusterDisplayIndex));
            await RaisePropertyChanged(nameof(TotalClustersCount));
            await RaisePropertyChanged(nameof(JumpToClusterInputText));
            await RaisePropertyChanged(nameof(NameButtonText));
            await RaisePropertyChanged(nameof(IsNameButtonEnabled));
            await RaisePropertyChanged(nameof(RemoveButtonText));
            await RaisePropertyChanged(nameof(IsRemoveButtonEnabled));
            await RaisePropertyChanged(nameof(NameButtonToolTip));
            await RaisePropertyChanged(nameof(SaveForLaterButtonToolTip));
            await RaisePropertyChanged(nameof(RemoveButtonToolTip));
            await RaisePropertyChanged(nameof(IsResetButtonVisible));
            await RaisePropertyChanged(nameof(ResetButtonText));
        }

        #endregion

        #region Window Resize

        /// <summary>
        /// Rebuilds the paged face windows for all three modes after a size change and restarts at
        /// page 0. Before initialization it does nothing.
        /// </summary>
        private async Task UpdateFaceViewWindowSize()
        {
            logger.Trace($"UpdateFaceViewWindowSize(initialized={isInitialized})");
            if (!isInitialized) return;

            ClearUnidentifiedFacesInCurrentClusterViewWindow();
            ClearUnidentifiedSavedForLaterFacesViewWindow();

            displayedPageNumber = 0;

            // A view is only created when missing, but its window is always rebuilt for the new
            // size.
            if (unidentifiedFacesInCurrentClusterView == null) InitializeUnidentifiedFacesInCurrentClusterView();
            InitializeUnidentifiedFacesInCurrentClusterViewWindow();

            if (unidentifiedSavedForLaterFacesView == null) InitializeUnidentifiedSavedForLaterFacesView();
            InitializeUnidentifiedSavedForLaterFacesViewWindow();

            if (unidentifiedFacesWithoutClusterView == null) InitializeUnidentifiedFacesWithoutClusterView();
            InitializeUnidentifiedFacesWithoutClusterViewWindow();

            await PopulateFaces();
            UpdateFilledRows();
        }

        #endregion

        #region Buttons to Queue Faces (Intended)

        /// <summary>
        /// Counts faces in the view for the current mode, with lone faces checked before
        /// saved-for-later. A missing view counts as 0.
        /// </summary>
        internal long GetContextualTotalFacesCount()
        {
            var total = IsDisplayingLoneFaces
                            ? unidentifiedFacesWithoutClusterView?.Count
                            : IsDisplayingSavedForLaterFaces
                                ? unidentifiedSavedForLaterFacesView?.Count
                                : unidentifiedFacesInCurrentClusterView?.Count;
            return total ?? 0;
        }

        /// <summary>
        /// With no manual selection, every face without a queued action is selected first. The
        /// delete then applies to the selection.
        /// </summary>
        private void MarkRemainingFacesAsDeleted()
        {
            if (SelectedFaces.Count == 0)
            {
                SelectFacesWithNoIntendedAction();
            }
            DeleteFaces(null);
        }

        /// <summary>
        /// Same fallback as the delete path: with nothing selected, the faces without a queued
        /// action become the selection before saving for later.
        /// </summary>
        private void MarkRemainingFacesAsSavedForLater()
        {
            if (SelectedFaces.Count == 0)
            {
                SelectFacesWithNoIntendedAction();
            }
            SaveFacesForLater(null);
        }

        /// <summary>
        /// The person chooser only opens when a selection exists or one could be made. Cancelling
        /// the paging dialog stops here.
        /// </summary>
        private void MarkRemainingFacesToName()
        {
            if (SelectedFaces.Count == 0)
            {
                if (!TrySelectRemainingFacesForName()) return;
            }
            DisplayPersonChooser();
        }

        /// <summary>
        /// Selects faces to name when nothing is selected. If paging hides some unmarked faces, the
        /// user is asked whether to include them. Example: 20 unmarked faces loaded and a view of
        /// 50 faces with 5 already marked gives 45 &gt; 20, so the dialog shows 20 and 45. Yes
        /// selects all 45, No selects the loaded 20, Cancel returns false. The result is true only
        /// if something ended up selected.
        /// </summary>
        private bool TrySelectRemainingFacesForName()
        {
            var unmarkedLoadedFacesCount = UnidentifiedFaceViewModels.Count(vm => !vm.IsMarkedWithIntendedAction);
            var markedFaceIds = new HashSet<long>(facesWithIntendedActions.Select(vm => vm.Face.Id));
            var unidentifiedFacesView = GetCurrentUnidentifiedFacesView();

            var totalFacesInCluster = 0;
            if (unidentifiedFacesView != null)
            {
                foreach (var face in unidentifiedFacesView)
                    if (!markedFaceIds.Contains(face.Id))
                        totalFacesInCluster++;
            }
            else
            {
                // Without a view, only loaded faces can be counted, so the dialog condition below
                // cannot hold.
                totalFacesInCluster = unmarkedLoadedFacesCount;
            }

            if (IsDisplayingMoreButton && totalFacesInCluster > unmarkedLoadedFacesCount)
            {
                var confirmResult = dialogService.ConfirmDialogYesNoCancel(
                    string.Format(Strings.Unidentified_NamePaged_Body, unmarkedLoadedFacesCount, totalFacesInCluster),
                    Strings.Unidentified_NamePaged_Title);
                if (confirmResult == DialogResult.Cancel)
                    return false;
                if (confirmResult == DialogResult.Yes)
                    SelectAllRemainingFacesInCluster();
                else
                    SelectFacesWithNoIntendedAction();
            }
            else
            {
                SelectFacesWithNoIntendedAction();
            }
            return SelectedFaces.Count > 0;
        }

        /// <summary>
        /// Picks the face view matching the current mode, with lone faces taking priority over
        /// saved-for-later and the cluster view as the default.
        /// </summary>
        private EntityCollectionView<TrackedFace> GetCurrentUnidentifiedFacesView()
        {
            if (IsDisplayingLoneFaces) return unidentifiedFacesWithoutClusterView;
            if (IsDisplayingSavedForLaterFaces) return unidentifiedSavedForLaterFacesView;
            return unidentifiedFacesInCurrentClusterView;
        }

        /// <summary>
        /// Selects every face in the current view without a queued action, including faces not yet
        /// loaded into the page. Their view models are created on demand. Without a view, only
        /// loaded faces are selected. The selection count is updated once after the loop.
        /// </summary>
        private void SelectAllRemainingFacesInCluster()
        {
            var unidentifiedFacesView = GetCurrentUnidentifiedFacesView();
            if (unidentifiedFacesView == null)
            {
                SelectFacesWithNoIntendedAction();
                return;
            }

            foreach (var face in unidentifiedFacesView)
            {
                var vm = GetOrCreateUnidentifiedFaceViewModel(face);
                if (vm != null && !vm.IsMarkedWithIntendedAction) AddToSelections(vm);
            }

            UpdateFaceSelectionCount();
        }

        #endregion
    }
}
