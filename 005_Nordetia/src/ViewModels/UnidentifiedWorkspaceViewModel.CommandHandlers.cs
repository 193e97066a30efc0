/*
 * Moves a single face selection through a grid of unidentified faces, tracks faces in the
 * excludedFaces set that are marked for a pending action, and numbers the faces on the current
 * page. Up and Down moves use the grid layout held in facesByRow and columnCount, while Left and
 * Right moves step through the flat list of faces. ClearPendingFaces, RemoveFromPending and
 * BeginProcessing all share excludedFaces. The command handlers at the end only forward to
 * workspace methods.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Collections;
using Nordetia.Core.Models;
using Nordetia.Core.Utility;
using Nordetia.ViewModels.Unidentified.Interfaces;
using Nordetia.WPF.Core;

namespace Nordetia.ViewModels
{
	/// <summary>
	/// The View Model for the Unidentified UI.
	/// </summary>
	public partial class UnidentifiedWorkspaceViewModel
		: WorkspaceViewModel
		, IUnidentifiedFaceParent
		, IPhotoDetailsPaneParent
	{
		#region Workspace Overrides

		/// <summary>
		/// A move happens only when there is more than one face and exactly one is selected;
		/// vertical moves also need more than one column. With no selection, Up or Left selects the
		/// last face and Down or Right selects the first. With several faces selected, nothing
		/// changes.
		/// </summary>
		private void UnidentifiedFaceCheckBoxApplicationEventHandler(FaceSelectionDirection direction)
		{
			if (direction == FaceSelectionDirection.Up || direction == FaceSelectionDirection.Down)
			{
				if (UnidentifiedFaceViewModels.Count > 1
					&& SelectedFaces.Count == 1
					&& columnCount > 1)
				{
					int selectedIndex = FindFirstSelectedIndex();

					int newIndex = FaceSelection.VerticalFaceSelection(
							direction,
							UnidentifiedFaceViewModels.Count,
							facesByRow,
							columnCount,
							selectedIndex);

					// The old face is deselected before the new one is toggled, so only one face
					// stays selected. If newIndex equals selectedIndex, the same face ends up
					// reselected.
					DeselectFace(UnidentifiedFaceViewModels[selectedIndex]);
					ToggleSelection(UnidentifiedFaceViewModels[newIndex]);
				}
				else if (UnidentifiedFaceViewModels.Count > 0
					&& SelectedFaces.Count == 0)
				{
					if (direction == FaceSelectionDirection.Up)
					{
						ToggleSelection(UnidentifiedFaceViewModels[UnidentifiedFaceViewModels.Count - 1]);
					}
					else
					{
						ToggleSelection(UnidentifiedFaceViewModels[0]);
					}
				}
			}
			else
			{
				if (UnidentifiedFaceViewModels.Count > 1 && SelectedFaces.Count == 1)
				{
					int selectedIndex = FindFirstSelectedIndex();

					int newIndex = FaceSelection.HorizontalFaceSelection(
							direction,
							UnidentifiedFaceViewModels.Count,
							selectedIndex);

					DeselectFace(UnidentifiedFaceViewModels[selectedIndex]);
					ToggleSelection(UnidentifiedFaceViewModels[newIndex]);
				}
				else if (UnidentifiedFaceViewModels.Count > 0
					&& SelectedFaces.Count == 0)
				{
					if (direction == FaceSelectionDirection.Left)
					{
						ToggleSelection(UnidentifiedFaceViewModels[UnidentifiedFaceViewModels.Count - 1]);
					}
					else
					{
						ToggleSelection(UnidentifiedFaceViewModels[0]);
					}
				}
			}
		}

		/// <summary>
		/// Returns 0 both when the first face is selected and when no face is selected. Callers
		/// only call it after checking that SelectedFaces holds one entry.
		/// </summary>
		private int FindFirstSelectedIndex()
		{
			int i = 0;
			foreach(var face in UnidentifiedFaceViewModels)
			{
				if (face.Selected)
				{
					return i;
				}
				i++;
			}
			return 0;
		}

		#endregion Workspace Overrides

		#region Action Intent Management

		/// <summary>
		/// The selection is cleared first, so afterwards only faces without an intended action are
		/// selected before the person chooser is shown.
		/// </summary>
		private void ReloadWorkspace()
		{
			ClearSelection();
			ProcessUnmarkedFaces();

			DisplayPersonChooser();
		}

		private void ProcessUnmarkedFaces()
		{
			foreach (UnidentifiedFaceViewModel ufvm in UnidentifiedFaceViewModels)
			{
				if (!ufvm.IsMarkedWithIntendedAction)
				{
					SelectFace(ufvm);
				}
			}
		}

		/// <summary>
		/// A foreach loop cannot be used here because RemoveFromPending removes each face from
		/// excludedFaces. Each pass shrinks the set until it is empty.
		/// </summary>
		private void ClearPendingFaces()
		{
			while (excludedFaces.Count > 0)
			{
				UnidentifiedFaceViewModel faceVM = excludedFaces.FirstOrDefault();
				faceVM.ClearIntendedActions();
				RemoveFromPending(faceVM);
			}
		}

		private void RemoveFromPending(UnidentifiedFaceViewModel faceVM)
		{
			excludedFaces.Remove(faceVM);
			faceVM.ClearIntendedActions();
			// Bindings on IsActionsUIVisible are told to re-evaluate after the pending set
			// changes.
			this.RaisePropertyChanged(nameof(IsActionsUIVisible));

			if (personChooser != null)
			{
				personChooser.countPCCForAssign = 0;
			}
		}

		/// <summary>
		/// Sets up for an <see cref="UnidentifiedFaceAction"/>.
		/// 1. Sets the IsProcessingAction of each <see cref="UnidentifiedFaceViewModel"/> to <see langword="true"/> when it has been marked for some action.
		/// </summary>
		private Task BeginProcessing()
		{
			// All work is synchronous, and the method returns an already completed task.
			logger.Debug("Task Unidentified Faces PrepareForAction. Count: {0}", excludedFaces.Count);

			foreach (UnidentifiedFaceViewModel faceVM in excludedFaces)
			{
				faceVM.IsProcessingAction = true;
			}
			return Task.CompletedTask;
		}

		#endregion Action Intent Management

		#region Face Selection

		internal long GetFirstFaceNumber()
		{
			// The page index starts at 0. With currentPage 2 and pageSize 50, the first face is
			// 101, and with 20 faces on the page the last is 120. When the page is empty, both
			// numbers are 0.
			return UnidentifiedFaceViewModels.Any() ? currentPage * pageSize + 1 : 0;
		}

		internal long GetLastFaceNumber()
		{
			return GetFirstFaceNumber() + (UnidentifiedFaceViewModels.Count > 0 ? UnidentifiedFaceViewModels.Count - 1 : 0);
		}


		/// <summary>
		/// Raises the property changed events when all face collections are empty
		/// </summary>
		private void RaiseEmptyStateChanged()
		{
			// If any collection is null, null < 1 is false, so no event is raised.
			if (clusterViews?.Count < 1 &&
				loneFaces?.Count < 1 &&
				savedForLaterFaces?.Count < 1)
			{
				this.RaisePropertyChanged(nameof(TrackedPersonView));
				this.RaisePropertyChanged(nameof(TrackedFaceView));
			}
		}
		#endregion

		#region Command Handlers

		private void NavigateToSettings()
		{
			this.NordetiaNavigationService.NavigateToWorkspace(typeof(SettingsViewModel), null);
		}

		private void NavigateToImportParameters()
		{
			NavigationService.Navigate<ImportSelectParametersViewModel>();
		}

		/// <summary>
		/// Passes null to DeleteFaces.
		/// </summary>
		private void DeleteSelectedFaces2()
		{
			DeleteFaces(null);
		}

		private void PromptForCommit()
		{
			DeleteSelectedFaces();
		}

		private void OnSaveFacesForLater()
		{
			SaveFacesForLater(null);
		}

		private void ResetWorkspace()
		{
			SaveSelectedFacesForLater();
		}

		private void OnRefreshRequested()
		{
			AssignSelectedFaces();
		}

		private void OnProcessUnmarkedFaces()
		{
			ProcessUnmarkedFaces();
		}

		private void OnReloadWorkspace()
		{
			ReloadWorkspace();
		}

		private void OnClearPendingFaces()
		{
			ClearPendingFaces();
		}

		private void OnReplaceSelections()
		{
			ReplaceSelections(null);
		}

		/// <summary>
		/// The four move handlers only pass a fixed direction to the grid navigation handler.
		/// </summary>
		private void MoveSelectionRight()
		{
			UnidentifiedFaceCheckBoxApplicationEventHandler(FaceSelectionDirection.Right);
		}

		private void MoveSelectionLeft()
		{
			UnidentifiedFaceCheckBoxApplicationEventHandler(FaceSelectionDirection.Left);
		}

		private void MoveSelectionUp()
		{
			UnidentifiedFaceCheckBoxApplicationEventHandler(FaceSelectionDirection.Up);
		}

		private void MoveSelectionDown()
		{
			UnidentifiedFaceCheckBoxApplicationEventHandler(FaceSelectionDirection.Down);
		}

		/// <summary>
		/// Because these handlers are async void, the caller cannot observe exceptions from
		/// ReloadViewAsync. Resume and suspend do the same reload, and state is ignored.
		/// </summary>
		private async void HandleResumeAsync(object state)
		{
			await ReloadViewAsync();
		}

		private async void HandleSuspendAsync(object state)
		{
			await ReloadViewAsync();
		}

		#endregion Command Handlers
	}
}
