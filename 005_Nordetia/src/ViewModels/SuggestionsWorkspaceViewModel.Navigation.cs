/*
 * Moves the suggestions workspace between people clusters and a mode that shows people with a
 * single suggestion, commits the user's pending responses, and opens the photos behind selected
 * suggestions. Reload and Previous step forward and back through peopleView. They do this by
 * rewriting selectedClusterInfo (index, tracked id and neighbour ids) and the
 * IsDisplayingPeopleWithSingleSuggestion flag. They then reset to page 0, reload, and clear
 * transient people. Next turns _pendingSuggestions into one RespondToSuggestionsCommand and may
 * dispose and rebuild the suggestions window around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Collections;
using Nordetia.Repository.Models;
using MvvmCross.ViewModels;
using Nordetia.Core.Messages;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Suggestions;
using MvvmCross.Plugin.Messenger;
using Nordetia.Core.Services;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Commands.Idle;
using Nordetia.Core.Commands.Faces;
using Nordetia.Core.Commands.Pagination;
using Nordetia.Core.Commands.Navigation;
using Nordetia.Core.Commands.Filters;
using static Nordetia.ViewModels.Flyout.PeopleFlyoutViewModel;
using NLog;
using Nordetia.Core.Commands.PhotoDetails;
using Nordetia.Repository;

namespace Nordetia.ViewModels
{
	public partial class SuggestionsWorkspaceViewModel : 
		WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>,
		IPhotoDetailsPaneParent,
		ICommonFaceItemParentViewModel
	{
		public override async Task Reload()
		{
			// Navigation is abandoned when ConfirmCommitAsync returns false, so the selection
			// stays unchanged.
			var hasPendingChanges = await ConfirmCommitAsync();
			if (!hasPendingChanges)
				return;

            // Leaving single-suggestion mode enters the first cluster, with no previous id and the
            // second person as the next id. With three people, the tracked id is peopleView[0] and
            // the next id is peopleView[1].
            if(IsDisplayingPeopleWithSingleSuggestion)
			{
                if(peopleView.Count > 0) 
				{
                    IsDisplayingPeopleWithSingleSuggestion = false;
                    selectedClusterInfo.Update(0, peopleView[0].Id, peopleView.Count > 1 ? peopleView[1].Id : null as long?, null);
                }
            } 
            else 
            {
                if(selectedClusterInfo.Index < peopleView.Count - 1) 
				{   
                    // While the current cluster still has suggestions, the step is a plain advance
                    // to the next person.
                    if(_suggestionsCollectionView.Count > 0) 
					{
                        selectedClusterInfo.Index ++;

                        selectedClusterInfo.TrackedItemId = peopleView[selectedClusterInfo.Index.Value].Id;

                    } else {
                        // If the person at the current index is no longer the tracked one, the
                        // index is kept. Whoever now sits at that index becomes the tracked
                        // person.
                        if(peopleView[selectedClusterInfo.Index.Value].Id == selectedClusterInfo.TrackedItemId) 
						{
                            selectedClusterInfo.Index ++;

                            if(selectedClusterInfo.Index >= peopleView.Count) 
							{
                                selectedClusterInfo.Clear();
                                IsDisplayingPeopleWithSingleSuggestion = true;
							}
						}

                        if(!IsDisplayingPeopleWithSingleSuggestion) {
                            selectedClusterInfo.TrackedItemId = peopleView[selectedClusterInfo.Index.Value].Id;
						}
                    }
                } else {
                    // At the last cluster, a non-empty _peopleView switches to single-suggestion
                    // mode. Otherwise navigation wraps to the first cluster, or clears when
                    // peopleView is empty.
                    if(_peopleView.Count > 0) {
                        selectedClusterInfo.Clear();
                        IsDisplayingPeopleWithSingleSuggestion = true;
                    } else {
                        if(peopleView.Count > 0) {
                            IsDisplayingPeopleWithSingleSuggestion = false;

                            selectedClusterInfo.Update(
                                0, 
                                peopleView[0].Id, 
                                peopleView.Count > 1 ? peopleView[1].Id : null as long?,
                                null);
                        } else {
                            selectedClusterInfo.Clear();
                            IsDisplayingPeopleWithSingleSuggestion = true;
						}
					}
				}
			}

            // Every branch ends here, so the new selection always starts on its first page.
            currentPage = 0;
			await ReloadAsync();

            _recentlyUsedPeopleService.ClearTransientPeople();
		}

		public override async Task Previous()
		{
			var hasPendingChanges = await ConfirmCommitAsync();
			if (!hasPendingChanges)
				return;

			// From single-suggestion mode, stepping back enters the last cluster. With a count of
			// 3, the last index is 2, the tracked id is peopleView[2], the previous id is
			// peopleView[1], and there is no next id.
			if(IsDisplayingPeopleWithSingleSuggestion)
			{
				if(peopleView.Count > 0)
				{
					var lastIndex = peopleView.Count - 1;
					selectedClusterInfo.Update(
						lastIndex,
						peopleView[lastIndex].Id,
						null,
						lastIndex > 0 ? peopleView[lastIndex - 1].Id : null as long?);
					IsDisplayingPeopleWithSingleSuggestion = false;
				}
			}
			else if(peopleView.Count > 0) 
			{
                // A null Index fails this test and falls through to the wrap-around branch.
                if(selectedClusterInfo.Index > 0) 
				{
                    selectedClusterInfo.Index --;

                    // After a decrement, an index still outside peopleView falls back to tracking
                    // the first person.
                    if(selectedClusterInfo.Index < peopleView.Count) 
					{
                        selectedClusterInfo.TrackedItemId = peopleView[selectedClusterInfo.Index.Value].Id;
					} 
					else 
					{
                        selectedClusterInfo.TrackedItemId = peopleView[0].Id;
					}
				} 
				else 
				{
                    if(_peopleView.Count > 0) 
					{
                        selectedClusterInfo.Clear();
                        IsDisplayingPeopleWithSingleSuggestion = true;

					} else {
                        // With no single-suggestion people to fall back to, stepping back from the
                        // first cluster wraps to the last one.
                        selectedClusterInfo.Index = peopleView.Count - 1;
                        selectedClusterInfo.TrackedItemId = peopleView[selectedClusterInfo.Index.Value].Id;
					}
				}
			} 
			else 
			{
                selectedClusterInfo.Clear();
                IsDisplayingPeopleWithSingleSuggestion = true;
			}

            currentPage = 0;

			await ReloadAsync();

            _recentlyUsedPeopleService.ClearTransientPeople();
		}

        public override async Task Next()
		{
            Logger.Debug(NordetiaMessages.Next);

            // With nothing pending, Next neither commits nor reloads.
            if(_pendingSuggestions.Count < 1) 
			{
                return;
			}

            // Suggestions that share a typed new name are grouped under that name, so each
            // distinct name maps to all of its suggestion ids.
            var namesToSuggestionIds = new Dictionary<string, IList<long>>();

            // Identify unique people for whom the user has entered a name for a face
            var entitiesWithPersonName = _pendingSuggestions
                .Where(x =>
                    x.NewPersonName != null)
                .ToList();

			foreach (var currentSuggestion in entitiesWithPersonName) 
			{
				var personName = currentSuggestion.NewPersonName;
                if (!namesToSuggestionIds.TryGetValue(personName, out var suggestionIds))
				{
					suggestionIds = new List<long>();
					namesToSuggestionIds.Add(personName, suggestionIds);
				}

				suggestionIds.Add(currentSuggestion.Suggestion.Id);
			}

            // The command takes the rejected ids, the accepted known-face ids, the accepted
            // pending ids, and the name map.
            var respondCommand = new RespondToSuggestionsCommand(
                _pendingSuggestions
                    .Where(x =>
                        x.Response == SuggestionResponse.Rejected)
                    .Select(x =>
                        x.Suggestion.Id)
                    .ToArray(),

                _pendingSuggestions
                    .Where(x =>
                        x.Response == SuggestionResponse.Accepted &&
                        x.Suggestion.SuggestionTypeId == SuggestionType.KnownFace)
                    .Select(x =>
                        x.Suggestion.Id)
                    .ToArray(),

                _pendingSuggestions
                    .Where(x =>
                        x.Response == SuggestionResponse.Accepted &&
                        x.Suggestion.SuggestionTypeId == SuggestionType.Pending)
                    .Select(x =>
                        x.Suggestion.Id)
                    .ToArray(),

                namesToSuggestionIds);

            // Both counts are read before _pendingSuggestions is cleared below. The command
            // already holds copied arrays, so clearing does not change what is sent.
            var originalCount = _pendingSuggestions.Count;
            var previousTrackedCount = _suggestionsViewWindow?.Count ?? 0;

            _pendingSuggestions.Clear();

            var wasRemoved = false;
            var isLastRemoved = false;

            // The window is rebuilt only when the responses cover at least half of it, and the
            // remaining total is not exactly one. For example, with a window of 20, 10 responses
            // and 30 in the collection view: 10 >= 10 and 30 - 10 = 20, so the window is disposed.
            // A null collection view passes the second test.
            if (originalCount >= previousTrackedCount / 2 &&
                _suggestionsCollectionView?.Count - originalCount != 1)
            {
                DisposeSuggestionsWindow();

                wasRemoved = true;
                // This is true when the responses cover the whole collection view. In that case no
                // reload follows the command. With 10 responses and 30 items it is false.
                isLastRemoved = originalCount >= _suggestionsCollectionView?.Count;
            }

            await CommandManager.Execute(respondCommand);
            ClearSelectedSuggestions();
            PhotoDetailsPaneViewModel.Clear();
            _recentlyUsedPeopleService.ClearTransientPeople();

            // A reload is needed only when the window was disposed and items remain to fill it.
            if (wasRemoved && !isLastRemoved)
            {
                await ReloadAsync();
            }

            await RaisePropertyChanged(nameof(TrackedSuggestions));

            Logger.Debug(NordetiaMessages.NextComplete);
        }

		public async void ViewPhotos()
		{
			var imageFiles = new List<ImageFile>();
			var selectedFaceIds = new Dictionary<long, long>();

			// All image lookups for the selected suggestions share one read-only database scope.
			using (var dbScope = DbContextScopeFactory.CreateReadOnly())
			{
				foreach (var currentSuggestion in _selectedSuggestions)
				{
					var nordetiaImage = await _nordetiaImageService.GetNordetiaImageFiles(currentSuggestion.Suggestion.NordetiaImageId);
					var imageFile = nordetiaImage.ImageFiles.FirstOrDefault();

					if (imageFile != null && selectedFaceIds.TryAdd(imageFile.NordetiaImageId, currentSuggestion.Suggestion.FaceId))
					{
						// The face id is keyed by image id so the viewer can highlight the
						// suggested face on each photo; a second suggestion on the same photo
						// adds neither.
						imageFiles.Add(nordetiaImage.ImageFiles.FirstOrDefault());
					}
				}
			}

			// Only the first image file of each distinct photo is passed, in selection order,
			// together with the face id recorded for it.
			var viewerParams = new PhotoViewerViewModelParams
			{
				ImageFiles = imageFiles,
				SelectedFaceIds = selectedFaceIds,
			};

			await NavigationService.Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(viewerParams);
		}
    }
}
