/*
 * Rebuilds the displayed faces after the selected cluster or the display mode changes. It clears
 * cached item view models and panes, then initializes the view for lone faces, saved-for-later
 * faces or the current cluster. When the current cluster has become empty or had a remove or
 * reset, it moves the selection to another valid cluster. Finally it populates faces, recomputes
 * the next and previous cluster ids and raises notifications for the dependent UI properties.
 * selectedClusterInfo is both read and rewritten here, so its fields carry state between calls.
 */
using Microsoft.EntityFrameworkCore;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Services;
using Nordetia.Repository;
using Nordetia.ViewModels.PhotoDetails;
using Nordetia.ViewModels.Unidentified;
using Nordetia.ViewModels.Unidentified.Interfaces;

namespace Nordetia.ViewModels;

public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
{
	private async Task UpdateDisplayedPerson()
	{
		// Reset to true on every call; only the saved-for-later branch turns it off again.
		CanSaveForLater = true;
		cachedUnidentifiedItemViewModels.Clear();
		ClearUnidentifiedFacesInCurrentClusterView();

		PhotoDetailsPane?.Clear();
		PersonChooserPane?.ResetState();

		// DisplayedCluster is replaced only when the tracked id exists in People; otherwise the
		// previous value stays.
		if (selectedClusterInfo.TrackedItemId.HasValue && NordetiaDataProvider.People.ContainsKey(selectedClusterInfo.TrackedItemId.Value))
		{
			DisplayedCluster = NordetiaDataProvider.People[selectedClusterInfo.TrackedItemId.Value];
		}

		try
		{
			logger.Debug("LoneFaces: {0} - SFL: {1} | FacesInCurrentClusterView.Count: {2} | ClustersView.Count: {3}", IsDisplayingLoneFaces, IsDisplayingSavedForLaterFaces, unidentifiedFacesInCurrentClusterView?.Count, unidentifiedClustersView?.Count);
			if (IsDisplayingLoneFaces)
			{
				InitializeUnidentifiedFacesWithoutClusterView();
				InitializeUnidentifiedFacesWithoutClusterViewWindow();
				// A pending reset or remove also re-initializes the cluster view; the flags are
				// not cleared in this branch.
				if (selectedClusterInfo.IsItemOperationReset || selectedClusterInfo.IsItemOperationRemove)
					InitializeUnidentifiedFacesInClusterView();
			}
			else if (IsDisplayingSavedForLaterFaces)
			{
				InitializeUnidentifiedSavedForLaterFacesView();
				InitializeUnidentifiedSavedForLaterFacesViewWindow();
				if (selectedClusterInfo.IsItemOperationReset || selectedClusterInfo.IsItemOperationRemove)
					InitializeUnidentifiedFacesInClusterView();
				CanSaveForLater = false;
			}
			else
			{
				InitializeUnidentifiedFacesInCurrentClusterView();

				var currentIndex = selectedClusterInfo.Index.GetValueOrDefault();
				// Computed before the cluster view is re-initialized, so it compares against the
				// old count: with 5 clusters and index 4 it is true.
				var wasLastCluster = unidentifiedClustersView is not null && currentIndex == unidentifiedClustersView.Count - 1;

				// When the view is null the count is null, null == 0 is false, and this branch is
				// skipped.
				if (unidentifiedFacesInCurrentClusterView?.Count == 0)
				{
					InitializeUnidentifiedFacesInClusterView();
					// Example: the old list had 5 clusters and index 4 emptied; if the rebuilt
					// list has 4, Index becomes 3. Otherwise the same index is tried first. A null
					// view gives a null Index, which GetValueOrDefault turns into 0.
					selectedClusterInfo.Index = wasLastCluster
						? unidentifiedClustersView?.Count - 1
						: currentIndex;

					// With no valid cluster left, the method switches mode or clears the selection
					// and returns early, skipping PopulateFaces and the notifications below.
					if (!TrySelectNextValidCluster(selectedClusterInfo.Index.GetValueOrDefault()))
					{
						await SwitchToLoneFacesOrClearSelection();
						return;
					}
					else 
						InitializeUnidentifiedFacesInCurrentClusterView();
				}
				else if (selectedClusterInfo.IsItemOperationRemove || selectedClusterInfo.IsItemOperationReset)
				{
					InitializeUnidentifiedFacesInClusterView();
					selectedClusterInfo.Index = currentIndex;

					if (!TrySelectNextValidCluster(currentIndex))
					{
						// The flags are cleared on both outcomes, so a later call does not repeat
						// the re-initialization.
						selectedClusterInfo.IsItemOperationRemove = false;
						selectedClusterInfo.IsItemOperationReset = false;
						await SwitchToLoneFacesOrClearSelection();
						return;
					}
					else
					{
						selectedClusterInfo.IsItemOperationRemove = false;
						selectedClusterInfo.IsItemOperationReset = false;
					}
				}
                
				InitializeUnidentifiedFacesInCurrentClusterViewWindow();
			}
		}
		catch (Exception ex)
		{
			// Errors are only logged and processing continues; if any clusters exist, the
			// selection falls back to the first one.
			logger.Debug("UpdateDisplayedPerson() error: {0}", ex.Message);
			if (unidentifiedClustersView?.Count > 0)
			{
				selectedClusterInfo.Index = 0;
				selectedClusterInfo.TrackedItemId = unidentifiedClustersView[0].Id;
			}
		}

		ClearPageSelectionState();
		await PopulateFaces();
		UpdateFilledRows();


		// Neighbours are found from the tracked id's position in the list rather than from Index,
		// which may be stale.
		if (!IsDisplayingLoneFaces
			&& !IsDisplayingSavedForLaterFaces
			&& unidentifiedClustersView is not null
			&& unidentifiedClustersView.Count > 0
			&& selectedClusterInfo.TrackedItemId.HasValue)
		{
			int currentIndex = -1;
			for (int i = 0; i < unidentifiedClustersView.Count; i++)
			{
				if (unidentifiedClustersView[i].Id == selectedClusterInfo.TrackedItemId.Value)
				{
					currentIndex = i;
					break;
				}
			}
			if (currentIndex != -1)
			{
				selectedClusterInfo.Index = currentIndex;
				// Navigation wraps around: for ids A, B, C with C selected, Next is A and Prev is
				// B. With a single cluster both become null.
				selectedClusterInfo.NextCluster = currentIndex >= unidentifiedClustersView.Count - 1
					? unidentifiedClustersView.Count > 1 ? (long?)unidentifiedClustersView[0].Id : null
					: unidentifiedClustersView[currentIndex + 1].Id;
				selectedClusterInfo.PrevCluster = currentIndex <= 0
					? unidentifiedClustersView.Count > 1 ? (long?)unidentifiedClustersView[unidentifiedClustersView.Count - 1].Id : null
					: unidentifiedClustersView[currentIndex - 1].Id;
			}
			else
			{
				// A tracked id not found in the list leaves Index unchanged and clears both
				// neighbours.
				selectedClusterInfo.NextCluster = null;
				selectedClusterInfo.PrevCluster = null;
			}
		}
		else
		{
			selectedClusterInfo.NextCluster = null;
			selectedClusterInfo.PrevCluster = null;
		}

		await RaisePropertyChanged(() => IsAtLeastOneIntendedFaceActionQueued);
		await RaisePropertyChanged(() => IsDisplayingCarouselNavigationArrows);
		await RaisePropertyChanged(() => IsSavedForLaterEmptyMessageDisplayed);
		await RaisePropertyChanged(() => CurrentClusterDisplayIndex);
		await RaisePropertyChanged(() => TotalClustersCount);
		await RaisePropertyChanged(() => JumpToClusterInputText);
		await RaisePropertyChanged(() => NameButtonText);
		await RaisePropertyChanged(() => IsNameButtonEnabled);
		await RaisePropertyChanged(() => RemoveButtonText);
		await RaisePropertyChanged(() => IsRemoveButtonEnabled);
		await RaisePropertyChanged(() => NameButtonToolTip);
		await RaisePropertyChanged(() => SaveForLaterButtonToolTip);
		await RaisePropertyChanged(() => RemoveButtonToolTip);
		await RaisePropertyChanged(() => IsResetButtonVisible);
		await RaisePropertyChanged(() => ResetButtonText);
	}
}
