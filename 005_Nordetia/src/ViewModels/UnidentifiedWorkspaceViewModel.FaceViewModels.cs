/*
 * Guards navigation away from faces that still have pending assignments, and rebuilds the face
 * view models from whichever face window is displayed. Before leaving,
 * RerouteExistingIntendedActionToCaller asks the user to apply, discard or cancel when
 * excludedFaces is non-empty, holding loadLock so this cannot interleave with other holders of
 * that lock. LoadFaceViewModelsAsync repopulates UnidentifiedFaceViewModels, SelectedFaces,
 * excludedFaces and faceViewModelsById from one window, then refreshes the people count and raises
 * change notifications for the dependent properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using NLog;
using Nordetia.Core.Collections;
using Nordetia.Core.Daos;
using Nordetia.Core.Daos.Observers;
using Nordetia.Core.Models;
using Nordetia.Core.Observers;
using Nordetia.Core.Services.Configuration;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Resources;
using Nordetia.ViewModels.Unidentified.Interfaces;
using Nordetia.ViewModels.Unidentified.Messages;

namespace Nordetia.ViewModels
{
	public partial class UnidentifiedWorkspaceViewModel :
		WorkspaceViewModel,
		IUnidentifiedFaceParent,
		IPhotoDetailsPaneParent
	{
		/// <summary>
		/// Returns false only when the user picks Cancel, which tells the caller to stay put. With
		/// no excluded faces it returns true at once without prompting.
		/// </summary>
		public override async Task<bool> RerouteExistingIntendedActionToCaller()
		{
			if (this.excludedFaces.Count > 0)
			{
				// Navigation arrows stay disabled while the dialog is open. The finally block
				// re-enables them on every exit path, including the Cancel return.
				IsPersonNavArrowsEnabled = false;
				await this.RaisePropertyChanged(() => IsPersonNavArrowsEnabled);

				// The awaited wait holds off until no other holder of loadLock is active, so apply
				// or discard cannot interleave with it, without blocking the calling thread.
				await this.loadLock.WaitAsync();
				try
				{
					DialogResult userAnswer = this.dialogService.ConfirmDialogYesNoCancel(Strings.Suggested_Navigate_ExistingIntendedAction_Body, Strings.Suggested_Navigate_ExistingIntendedAction_Title);
					// Yes applies the pending faces through ProcessFacesAsync. No drops the
					// selection, the pending faces and the transient people, so nothing is
					// applied.
					switch (userAnswer)
					{
						case DialogResult.Cancel:
						{
							return false;
						}
						case DialogResult.Yes:
						{
							await this.ProcessFacesAsync();
							break;
						}
						case DialogResult.No:
						{
							this.ClearSelection();
							this.excludedFaces.Clear();
							this.recentlyUsedPeopleService.ClearTransientPeople();
							break;
						}
					}
				}
				finally
				{
					// The lock is released before the notification is awaited, so other waiters
					// are not held up by the UI update.
					this.loadLock.Release();

					IsPersonNavArrowsEnabled = true;
					await this.RaisePropertyChanged(() => IsPersonNavArrowsEnabled);
				}
			}

			return true;
		}

		private async Task LoadFaceViewModelsAsync()
		{
			logger.Debug("Loading unidentified face view models.");
			if (logger.IsTraceEnabled)
			{
				logger.Trace("IsDisplayingLoneFaces = {0}", this.IsDisplayingLoneFaces);
				logger.Trace("IsDisplayingSavedForLaterFaces = {0}", this.IsDisplayingSavedForLaterFaces);
				logger.Trace("Has lone faces window = {0}", this.loneFacesWindow != null);
				logger.Trace("Has saved for later faces window = {0}", this.savedForLaterFacesWindow != null);
				logger.Trace("Has current cluster face window = {0}", this.currentClusterFaceWindow != null);
			}

			IDictionary<Int64, UnidentifiedFaceViewModel> faceById = new Dictionary<Int64, UnidentifiedFaceViewModel>();

			// Lone faces take precedence over saved-for-later faces. If neither flag is set, the
			// current cluster's window is used.
			EntityCollectionViewWindow<TrackedFace> displayedFaces = this.IsDisplayingLoneFaces ?
				this.loneFacesWindow :
				this.IsDisplayingSavedForLaterFaces ?
					this.savedForLaterFacesWindow :
					this.currentClusterFaceWindow;

			// With no window, the method returns before clearing anything, so the existing view
			// models and selection stay as they were.
			if (displayedFaces == null)
			{
				logger.Warn("Displayed faces are null.");
				logger.Warn("IsDisplayingLoneFaces = {0}, IsDisplayingSavedForLaterFaces = {1}", this.IsDisplayingLoneFaces, this.IsDisplayingSavedForLaterFaces);
				return;
			}

			if (this.UnidentifiedFaceViewModels == null)
			{
				logger.Warn("Unidentified faces are null.");
			}

			this.UnidentifiedFaceViewModels?.Clear();

			// The read-only scope stays open across every CreateViewModelAsync call in the loop.
			using (IDbContextReadOnlyScope scope = this.DbContextScopeFactory.CreateReadOnly())
			{
				foreach (TrackedFace face in displayedFaces)
				{
					UnidentifiedFaceViewModel vm = await this.CreateViewModelAsync(face);
					vm.IsSavedForLaterItem = this.IsDisplayingSavedForLaterFaces;

					this.UnidentifiedFaceViewModels.Add(vm);
					// If a face Id appears twice in the window, Dictionary.Add throws and the
					// rebuild stops partway through.
					faceById.Add(vm.Face.Id, vm);
				}
			}

			if (this.SelectedFaces == null)
			{
				logger.Warn("Selected faces are null.");
			}

			this.SelectedFaces?.Clear();

			if (this.excludedFaces == null)
			{
				logger.Warn("The-intended-faces-collection-in-need-of-a-conflict-resolution is null.");
			}

			this.excludedFaces?.Clear();

			// Also update selected faces list
			foreach (UnidentifiedFaceViewModel faceViewModel in this.UnidentifiedFaceViewModels.Where(f => f.IsSelected))
			{
				this.SelectedFaces.Add(faceViewModel);
			}

			// Pending faces are those that have both a photo and a person. For example, if 2 of 5
			// faces have both, excludedFaces ends with 2 entries. These are what
			// RerouteExistingIntendedActionToCaller prompts about.
			foreach (UnidentifiedFaceViewModel conflictedFaceViewModel in this.UnidentifiedFaceViewModels.Where(c => c.CurrentPhoto != null && c.CurrentPerson != null))
			{
				this.excludedFaces.Add(conflictedFaceViewModel);
			}

			this.UpdatePhotoDetails();

			logger.Trace("Count changed...");
			// Clearing the previous map before replacing it leaves any other holder of the old
			// reference with an empty dictionary.
			this.faceViewModelsById?.Clear();
			this.faceViewModelsById = faceById;

			logger.Trace("Selection changed...");
			logger.Trace("Selection snapshot changed...");

			if (this.peopleCountPane == null)
			{
				logger.Warn("Manual detection repository overrides are null.");
			}

			// When the pane is null, the code awaits a completed task, so the count update is
			// simply skipped.
			await (this.peopleCountPane?.UpdateCount() ?? Task.CompletedTask);

			logger.Trace("Current face...");
			// Notifications are raised only after every collection is rebuilt, so bindings read
			// the final state.
			await this.RaisePropertyChanged(() => this.InfoPaneCurrentFace);
			await this.RaisePropertyChanged(() => this.CurrentPerson);
			await this.RaisePropertyChanged(() => this.CurrentPhoto);
			await this.RaisePropertyChanged(() => this.IsDisplayingConfirmedFace);
			await this.RaisePropertyChanged(() => this.ConfirmedFaceOrDefault);
			await this.RaisePropertyChanged(() => this.HasSelectedFaces);
			await this.RaisePropertyChanged(() => this.IsApplyEnabled);
			await this.RaisePropertyChanged(() => this.SelectedCount);
			await this.RaisePropertyChanged(() => this.SelectionSummary);

			await this.RaisePropertyChanged(() => this.IsPersonNavArrowsEnabled);
			await this.RaisePropertyChanged(() => this.CurrentPerson);
		}
	}
}
