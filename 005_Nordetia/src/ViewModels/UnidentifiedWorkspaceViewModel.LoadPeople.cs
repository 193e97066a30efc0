/*
 * Reloads the unidentified-faces workspace after an action or activation. RunIntendedActionAsync
 * selects the triggering face and refuses with an alert when any selected face is in
 * excludedFaces. Otherwise it runs the action on a worker thread and reloads once no excluded
 * faces or current-cluster faces remain. RefreshPeopleAsync rebuilds all three face views and
 * windows, but only while active. LoadPeopleAsync rebuilds only the view for the current mode
 * (lone, saved-for-later or one person) and repairs the selected cluster after removals or resets.
 * Both methods end by refreshing the face views and updating row counts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.ViewModels.Resources;
using Nordetia.ViewModels.Unidentified.Interfaces;
using EntityFrameworkCore.DbContextScope;

namespace Nordetia.ViewModels
{
	public partial class UnidentifiedWorkspaceViewModel : WorkspaceViewModel, IUnidentifiedFaceParent, IPhotoDetailsPaneParent
	{
		private async Task RunIntendedActionAsync(UnidentifiedFaceViewModel sourceFaceViewModel)
		{
			if (sourceFaceViewModel is not null)
			{
				SelectFace(sourceFaceViewModel);
			}

			var selectedFaceIds = SelectedFaces.Select(v => v.Id).ToArray();
			var cachedFaces = excludedFaces.Select(v => v.Id).ToArray();

			if (selectedFaceIds.Intersect(cachedFaces).Any())
			{
				dialogService.AlertDialog(Strings.Execute_ExistingIntendedAction_Body, Strings.Suggested_Navigate_ExistingIntendedAction_Title);
				return;
			}

			// Task.Run moves the action off the calling thread, and awaiting it keeps the reload
			// check below from running before the action finishes.
			await Task.Run(() => ExecuteIntendedActionAsync(selectedFaceIds));

			if (!excludedFaces.Any()
				&& (currentClusterFaceWindow?.Count == 0))
			{
				await LoadPeopleAsync();
			}
		}

		private async Task RefreshPeopleAsync()
		{
			logger.Trace($"isActive::{isActive}");

			if (isActive)
			{
				ClearCurrentClusterFaceWindow();
				ClearSavedForLaterFaceWindow();
				currentPage = 0;
				// Views are built only when missing, but every window is rebuilt on each refresh.
				if (allFaces == null)
					CreatePersonFacesView();
				CreateCurrentClusterFaceWindow();
				if (savedForLaterFaces == null)
					CreateSavedForLaterFacesView();
				CreateSavedForLaterFacesWindow();
				if (loneFaces == null)
					CreateUnidentifiedFacesView();
				CreateUnidentifiedFacesWindow();
				await RefreshFaceViewsAsync();
				UpdateRowCount();
			}
		}

		private async Task LoadPeopleAsync()
		{
			CanSaveForLater = true;
			faceViewModelsById.Clear();
			ClearClusterFaceView();
			
			PhotoDetailsPane?.Clear();
			PersonChooserPane?.ResetState();


			if (selectedClusterInfo.TrackedItemId is not null && NordetiaDataProvider.People.ContainsKey((long)selectedClusterInfo.TrackedItemId))
			{
				DisplayedCluster = NordetiaDataProvider.People[(long)selectedClusterInfo.TrackedItemId];
			}

			try
			{
				logger.Debug("IsDisplayingLoneFaces::{0}; IsDisplayingSavedForLaterFaces::{1}; uFaces.Count::{2}; sflFaces.Count::{3}", IsDisplayingLoneFaces, IsDisplayingSavedForLaterFaces, allFaces?.Count, clusterViews?.Count);
				if (IsDisplayingLoneFaces)
				{
					CreateUnidentifiedFacesView();
					CreateUnidentifiedFacesWindow();
					if (selectedClusterInfo.IsItemOperationReset
						|| selectedClusterInfo.IsItemOperationRemove)
					{
						RefreshClusterViews();
					}
				}
				else if (IsDisplayingSavedForLaterFaces)
				{
					CreateSavedForLaterFacesView();
					CreateSavedForLaterFacesWindow();
					if (selectedClusterInfo.IsItemOperationReset
						|| selectedClusterInfo.IsItemOperationRemove)
					{
						RefreshClusterViews();
					}
					CanSaveForLater = false;
				}
				else
				{
					CreatePersonFacesView();
					// A null Index throws here, and the catch below then falls back to the first
					// cluster.
					var selectedIndex = (int)selectedClusterInfo.Index!;

					var isLastIndex = (selectedIndex == (clusterViews?.Count - 1));

					// An empty person view means the cluster has no faces left. If the last
					// cluster was selected, the selection moves to the new last one. For example,
					// index 4 of 5 becomes 3 when 4 remain. Otherwise the same index now names the
					// following cluster.
					if (allFaces?.Count == 0)
					{
						RefreshClusterViews();
						if (isLastIndex)
						{
							selectedClusterInfo.Index = clusterViews?.Count - 1;
						}
						else
						{
							selectedClusterInfo.Index = selectedIndex;
						}

						selectedClusterInfo.TrackedItemId = GetPersonIdAt((int)selectedClusterInfo.Index);
						CreatePersonFacesView();
					}
					else if (selectedClusterInfo.IsItemOperationRemove || selectedClusterInfo.IsItemOperationReset)
					{
						RefreshClusterViews();
						selectedClusterInfo.Index = selectedIndex;
						selectedClusterInfo.TrackedItemId = GetPersonIdAt(selectedIndex);
						// The flags are reset so that a later load does not refresh the cluster
						// list again.
						selectedClusterInfo.IsItemOperationRemove = false;
						selectedClusterInfo.IsItemOperationReset = false;
					}

					CreateCurrentClusterFaceWindow();
				}
			}
			catch (Exception ex)
			{
				logger.Debug("SelectedCluster::ex::{0}", ex.Message);

				if (clusterViews?.Count > 0)
				{
					selectedClusterInfo.Index = 0;
					selectedClusterInfo.TrackedItemId = clusterViews[0].Id;
				}
			}
			await RefreshFaceViewsAsync();

			// Selection and exclusions are cleared only after the refresh, so a following action
			// starts with none excluded.
			SelectedFaces.Clear();
			excludedFaces.Clear();

			UpdateRowCount();

			await RaisePropertyChanged(nameof(TotalCount));
			await RaisePropertyChanged(nameof(SelectedClusterCanGoPrevious));
		}
	}
}
