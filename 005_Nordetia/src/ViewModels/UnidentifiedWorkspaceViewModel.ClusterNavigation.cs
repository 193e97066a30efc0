/*
 * Moves the selection forward or backward through the face clusters, with the lone-face and
 * saved-for-later views as extra stops beyond the ends of the cluster list. Each method first asks
 * ValidateFacesAsync whether it may go on. It then updates the shared selectedClusterInfo (index,
 * tracked id and neighbour indices) for whichever view is showing, and switches the IsDisplaying
 * flags. Finally it resets currentPage to 0 and calls LoadPeopleAsync unless scrolling was
 * stopped. The assigned, remove and reset flags set elsewhere on selectedClusterInfo change where
 * a step lands; the forward method clears all three at its end.
 */
using System;
using System.Threading.Tasks;
using Nordetia.ViewModels.Common;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels
{
	public partial class UnidentifiedWorkspaceViewModel
		: WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
	{
		/// <summary>
		/// Forward step. Example: with 5 clusters at index 2 and no pending operation, the index
		/// becomes 3, the tracked id becomes clusterViews[3].Id, and the final block sets Next 4
		/// and Previous 2.
		/// </summary>
		public async Task SelectTrackedFaceAsync()
		{
			logger.Debug("UnidentifiedWorkspaceViewModel.GotoPreviousFaceAsync");

			// A false result leaves the selection untouched and skips the reload.
			var isPreparationForScrolling = await ValidateFacesAsync();
			if (!isPreparationForScrolling)
				return;

			var isScrollingAcrossClusters = false;
			var isContinueScolling = true;

			// From lone faces the selection wraps to the first cluster. With no clusters but some
			// saved faces, only the index is advanced. With neither, no reload happens.
			if (IsDisplayingLoneFaces)
			{
				if (clusterViews.Count > 0)
				{
					selectedClusterInfo.Update(0, clusterViews[0].Id, null, null);
				}
				else
					if (savedForLaterFaces.Count > 0)
				{
					selectedClusterInfo.Index++;
				}
				else
					isContinueScolling = false;
			}
			else
				if (IsDisplayingClusteredFaceTitle)
			{
				if (selectedClusterInfo.Index < clusterViews.Count - 1)
				{
					// After an assignment that is not a remove and has a known NextIndex, the
					// selection jumps to that index. After a remove, the index is kept and the
					// tracked id comes from the cluster now stored at that index.
					if (selectedClusterInfo.IsItemAssigned)
					{
						if (!selectedClusterInfo.IsItemOperationRemove &&
							selectedClusterInfo.NextIndex != null
							)
						{
							selectedClusterInfo.Update(selectedClusterInfo.NextIndex.Value, clusterViews[selectedClusterInfo.NextIndex.Value].Id, null, null);
						}
						else
							if (selectedClusterInfo.IsItemOperationRemove)
						{
							selectedClusterInfo.TrackedItemId = clusterViews[selectedClusterInfo.Index.Value].Id;
						}
						selectedClusterInfo.ClearItemAssigned();
					}
					else
					{
						if (selectedClusterInfo.Index + 1 < clusterViews.Count)
						{
							// On a reset or remove the index stays and the tracked id is taken
							// from the following cluster; any other case moves both the index and
							// the tracked id forward by one.
							if (selectedClusterInfo.IsItemOperationReset || selectedClusterInfo.IsItemOperationRemove)
							{
								selectedClusterInfo.Update(selectedClusterInfo.Index.Value, clusterViews[selectedClusterInfo.Index.Value + 1].Id, null, null);
							}
							else
								if (!selectedClusterInfo.IsItemOperationReset || !selectedClusterInfo.IsItemOperationRemove)
							{
								if (!selectedClusterInfo.IsItemOperationRemove || !selectedClusterInfo.IsItemOperationReset)
								{
									selectedClusterInfo.Update(selectedClusterInfo.Index.Value + 1, clusterViews[selectedClusterInfo.Index.Value + 1].Id, null, null);
								}
							}
						}
						else
						{
							selectedClusterInfo.TrackedItemId = clusterViews[0].Id;
						}
					}

					// Marks that the step stayed inside the cluster list, so the closing block can
					// recompute neighbours rather than switch to the lone or saved views.
					isScrollingAcrossClusters = true;
				}
				else
					if (clusterViews.Count > 0)
				{
					if (selectedClusterInfo.Index.Value != clusterViews.Count - 1)
					{
						selectedClusterInfo.TrackedItemId = clusterViews[clusterViews.Count - 1].Id;
					}
					else
					{
						// On the last cluster with no lone and no saved faces, the selection wraps
						// to index 0. When NextIndex is 0, the step counts as leaving the
						// clusters, so the lone or saved view may take over below.
						if (loneFaces?.Count == 0 && savedForLaterFaces?.Count == 0)
						{
							selectedClusterInfo.Index = 0;
							isScrollingAcrossClusters = true;
						}
						else if (selectedClusterInfo.Index == clusterViews.Count - 1
							     && selectedClusterInfo.NextIndex == 0)
						{
							isScrollingAcrossClusters = false;
						}
						if (selectedClusterInfo.IsItemAssigned && selectedClusterInfo.Index.Value < clusterViews.Count - 1)
						{
							isScrollingAcrossClusters = true;
						}
						selectedClusterInfo.TrackedItemId = clusterViews[selectedClusterInfo.Index.Value].Id;
					}
				}
			}
			else
				if (clusterViews.Count > 0)
			{
				selectedClusterInfo.Index = 0;
				selectedClusterInfo.TrackedItemId = clusterViews[selectedClusterInfo.Index.Value].Id;
			}

			// Leaving saved-for-later goes to clusters if any exist, otherwise to lone faces if
			// any exist. Only when both are empty does the saved view stay, and the reload still
			// runs.
			if (IsDisplayingSavedForLaterFaces)
			{
				if (clusterViews.Count > 0)
				{
					IsDisplayingLoneFaces = false;
				}
				else
				{
					if (loneFaces?.Count > 0)
						IsDisplayingLoneFaces = true;
					else
						IsDisplayingLoneFaces = false;
				}

				if (loneFaces?.Count > 0 || clusterViews?.Count > 0)
					IsDisplayingSavedForLaterFaces = false;

				if (!IsDisplayingLoneFaces && clusterViews.Count > 0)
				{
					// Example with 4 clusters: Next becomes 1 and Previous becomes 3, so going
					// back wraps to the last cluster.
					selectedClusterInfo.NextIndex = 1;
					selectedClusterInfo.PreviousIndex = clusterViews.Count - 1;
				}

				if (IsDisplayingSavedForLaterFaces)
				{
					isContinueScolling = true;
				}
			}
			else
				if (IsDisplayingLoneFaces)
			{
				// With no faces at all but some saved faces, the saved view is shown. The lone
				// view is left whenever clusters or saved faces exist.
				if (allFaces == null || allFaces?.Count == 0)
				{
					if (savedForLaterFaces?.Count > 0)
						IsDisplayingSavedForLaterFaces = true;
				}
				if (clusterViews?.Count > 0 || savedForLaterFaces?.Count > 0)
					IsDisplayingLoneFaces = false;

				if (!isDisplayingSavedForLaterFaces && clusterViews.Count > 0)
				{
					selectedClusterInfo.NextIndex = 1;
					selectedClusterInfo.PreviousIndex = clusterViews.Count - 1;
				}
				if (IsDisplayingLoneFaces)
				{
					isContinueScolling = true;
				}
			}
			else
				if (!isScrollingAcrossClusters)
			{
				// The end of the cluster list was reached without wrapping. Saved faces are shown
				// when there are no lone faces. Otherwise lone faces are shown, but only if there
				// are no clusters or the selection is on the last cluster.
				if (savedForLaterFaces?.Count > 0 && !(loneFaces?.Count > 0))
				{
					IsDisplayingSavedForLaterFaces = true;
				}
				else
					if (loneFaces?.Count > 0)
				{
					if (clusterViews.Count == 0 || selectedClusterInfo.Index == clusterViews.Count - 1)
						IsDisplayingLoneFaces = true;
				}
			}
			else
			{
				// Neighbours wrap around the list. Example with 5 clusters: index 0 gives Previous
				// 4 and Next 1; index 4 gives Next 0 and Previous 3; index 2 gives Next 3 and
				// Previous 1. A single cluster gives 0 for both.
				var countItems = clusterViews.Count;
				if (selectedClusterInfo.Index == 0)//we've in the start of cluster
				{
					selectedClusterInfo.PreviousIndex = countItems - 1;
					selectedClusterInfo.NextIndex = (countItems > 1) ? 1 : 0;
				}
				else
					if (selectedClusterInfo.Index == countItems - 1)
				{
					selectedClusterInfo.NextIndex = 0;
					selectedClusterInfo.PreviousIndex = (countItems > 1) ? selectedClusterInfo.Index - 1 : 0;
				}
				else
				{
					selectedClusterInfo.NextIndex = selectedClusterInfo.Index + 1;
					selectedClusterInfo.PreviousIndex = selectedClusterInfo.Index - 1;
				}
			}

			if (isContinueScolling)
			{
				// Paging restarts from the first page before people are reloaded.
				currentPage = 0;
				await LoadPeopleAsync();
			}

			// These operation flags apply to one step only, so the next call moves without them.
			selectedClusterInfo.IsItemOperationReset = false;
			selectedClusterInfo.IsItemOperationRemove = false;
			selectedClusterInfo.IsItemAssigned = false;
		}

		/// <summary>
		/// Backward step, mirroring the forward one. It does not clear the reset or remove flags at
		/// its end.
		/// </summary>
		public async Task SelectPreviousTrackedFaceAsync()
		{
			var isPreparationForScrolling = await ValidateFacesAsync();
			if (!isPreparationForScrolling)
				return;

			var isScrollingAcrossClusters = false;
			var isContinueScolling = true;

			if (IsDisplayingLoneFaces)
			{
				// Taken only when groups are present. The index then moves to the last group.
				if (clusterViews.Count > 0)
				{
					selectedClusterInfo.Index = clusterViews.Count - 1;
					selectedClusterInfo.TrackedItemId = clusterViews[selectedClusterInfo.Index.Value].Id;
				}
				else
					if (savedForLaterFaces.Count > 0)
				{
					// With no clusters, this sets the index to 0.
					selectedClusterInfo.Index = clusterViews.Count;
				}
				else
					isContinueScolling = false;
			}
			else
				if (IsDisplayingClusteredFaceTitle)
			{
				// After an assignment the selection jumps to PreviousIndex; a PreviousIndex of -1
				// is clamped to 0, and the step then does not count as moving across clusters.
				// Otherwise the index moves back by one, for example from 3 to 2, tracking
				// clusterViews[2].Id.
				if (clusterViews.Count > 0 && selectedClusterInfo.Index.Value > 0)
				{
					isScrollingAcrossClusters = true;

					if (selectedClusterInfo.IsItemAssigned)
					{
						if (selectedClusterInfo.Index > 0 && selectedClusterInfo.PreviousIndex == -1)
						{
							selectedClusterInfo.PreviousIndex = 0;
							isScrollingAcrossClusters = false;
						}
						if (selectedClusterInfo.PreviousIndex < clusterViews.Count)
						{
							selectedClusterInfo.Update(selectedClusterInfo.PreviousIndex.Value, clusterViews[selectedClusterInfo.PreviousIndex.Value].Id, null, null);
							selectedClusterInfo.ClearItemAssigned();
						}
					}
					else
					{
						selectedClusterInfo.Update(selectedClusterInfo.Index.Value - 1, clusterViews[selectedClusterInfo.Index.Value - 1].Id, null, null);
					}
				}
				else
					if (selectedClusterInfo.Index.Value > 0 && selectedClusterInfo.Index.Value < clusterViews.Count)
				{
					selectedClusterInfo.TrackedItemId = clusterViews[selectedClusterInfo.Index.Value].Id;
				}
				else
				{
					// if there are no lone and SFL faces try to move from the 'zero' position
					if (loneFaces.Count == 0 && savedForLaterFaces.Count == 0)
					{
						selectedClusterInfo.Index = clusterViews.Count - 1;
						isScrollingAcrossClusters = true;
						isContinueScolling = true;
					}
					if (selectedClusterInfo.Index.Value >= 0 && selectedClusterInfo.Index.Value < clusterViews.Count)
						selectedClusterInfo.TrackedItemId = clusterViews[selectedClusterInfo.Index.Value].Id;
					else
						selectedClusterInfo.TrackedItemId = clusterViews[0].Id;
				}
			}
			else
				if (clusterViews.Count > 0)
			{
				// With no view flag set, the selection starts at the last cluster.
				selectedClusterInfo.Index = clusterViews.Count - 1;
				selectedClusterInfo.TrackedItemId = clusterViews[selectedClusterInfo.Index.Value].Id;
			}

			// Leaving saved-for-later goes to lone faces when there are any, or when there are
			// also no clusters; otherwise it goes to clusters. Example with 4 clusters at index 3:
			// Next becomes 0 and Previous becomes 2.
			if (IsDisplayingSavedForLaterFaces)
			{
				if (loneFaces?.Count > 0)
				{
					IsDisplayingLoneFaces = true;
				}
				else
				{
					if (clusterViews?.Count > 0)
					{
						IsDisplayingLoneFaces = false;
					}
					else
					{
						IsDisplayingLoneFaces = true;
					}
				}
				IsDisplayingSavedForLaterFaces = false;

				if (!IsDisplayingLoneFaces && clusterViews.Count > 0)
				{
					selectedClusterInfo.NextIndex = 0;
					selectedClusterInfo.PreviousIndex = selectedClusterInfo.Index - 1;
				}
			}
			else
				if (IsDisplayingLoneFaces)
			{
				if (allFaces == null || allFaces?.Count == 0)
				{
					if (savedForLaterFaces?.Count > 0)
						IsDisplayingSavedForLaterFaces = false;
				}
				// With no clusters, going back from lone faces lands on the saved view.
				if (clusterViews?.Count == 0 && savedForLaterFaces?.Count > 0)
				{
					IsDisplayingSavedForLaterFaces = true;
				}
				if (clusterViews?.Count > 0 || savedForLaterFaces?.Count > 0)
					IsDisplayingLoneFaces = false;

				if (!isDisplayingSavedForLaterFaces && clusterViews.Count > 0)
				{
					selectedClusterInfo.NextIndex = 0;
					selectedClusterInfo.PreviousIndex = selectedClusterInfo.Index - 1;
				}
			}
			else
			if (!isScrollingAcrossClusters)
			{
				// The start of the cluster list was reached without wrapping. Unlike the forward
				// step, saved faces are preferred over lone faces here.
				if (savedForLaterFaces?.Count > 0)
				{
					IsDisplayingSavedForLaterFaces = true;
				}
				else
				{
					if (loneFaces?.Count > 0)
					{
						IsDisplayingLoneFaces = true;
					}
				}
			}
			else
			{
				// These neighbours do not wrap: index 2 gives Next 3 and Previous 1.
				selectedClusterInfo.NextIndex = selectedClusterInfo.Index + 1;
				selectedClusterInfo.PreviousIndex = selectedClusterInfo.Index - 1;
			}

			if (isContinueScolling)
			{
				currentPage = 0;
				await LoadPeopleAsync();
			}
		}
	}
}
