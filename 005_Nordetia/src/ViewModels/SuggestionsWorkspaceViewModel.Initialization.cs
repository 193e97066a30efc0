/*
 * Sets up and refreshes a workspace that walks through people with pending suggestions one person
 * at a time. InitializeSuggestions runs a setup block guarded by isActive: it subscribes to
 * constraint messages, loads the photo details pane, builds the suggestion and people views, seeds
 * the selected person and neighbours, reloads, and hooks library additions.
 * DisplayFirstSuggestionAsync clears collections and panes, picks the person to show, loads that
 * person's thumbnail and suggestions, then runs the load workflow and recounts rows.
 * RefreshSuggestions returns early until isActive is set, then rebuilds the paging window and
 * reruns the same workflow.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross.Base;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Nordetia.Core.Enums;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Nordetia.Repository.Query;

namespace Nordetia.ViewModels
{
    using System;
    using System.Collections.Concurrent;
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;

    public partial class SuggestionsWorkspaceViewModel : WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>, IPhotoDetailsPaneParent, ICommonFaceItemParentViewModel
    {
        /// <summary>
        /// Clears suggestions, collections, panes and the start index first, so nothing from a
        /// previous display remains when the new person's suggestions load.
        /// </summary>
        private async Task DisplayFirstSuggestionAsync()
        {
            suggestionsById.Clear();
            ResetCollections();
            PhotoDetailsPaneViewModel?.Clear();
            PersonChooserPaneViewModel?.ResetState();
            StartDisplayIndex = 0;

            // In single-suggestion mode no person is displayed; otherwise the person is either the
            // tracked item in selectedClusterInfo or the first entry of peopleView.
            if (IsDisplayingPeopleWithSingleSuggestion && _peopleView.Count > 0)
            {
                ResetDisplayedPerson();
                DisplayedPersonThumbnail = null;
            }
            else if (!IsDisplayingPeopleWithSingleSuggestion && peopleView.Count > 0)
            {
                if (selectedClusterInfo.TrackedItemId.HasValue)
                {
                    DisplayedPerson = NordetiaDataProvider.People[selectedClusterInfo.TrackedItemId.Value];

                    // Records a person's count only the first time they are seen, so revisiting
                    // them keeps the stored value instead of overwriting it.
                    if (!_personSuggestionCounts.ContainsKey(DisplayedPerson.Name))
                    {
                        _personSuggestionCounts[DisplayedPerson.Name] = DisplayedPerson.SuggestionsCount;
                    }

                    // Orders people by suggestion count descending, then by name, to find
                    // neighbours. Example: counts A=5, B=5, C=2 give A, B, C; with B selected,
                    // previous is A and next is C.
                    var sortedPeople = peopleView.Cast<TrackedPerson>()
                        .OrderByDescending(GetPersonSuggestionCount)
                        .ThenBy(p => p.Name)
                        .ToList();

                    // At the first index there is no previous person and at the last index there
                    // is no next one, so those neighbours become null.
                    var currentIndex = sortedPeople.FindIndex(MatchesSelectedItem);
                    selectedClusterInfo.NextCluster = currentIndex < sortedPeople.Count - 1 ? sortedPeople[currentIndex + 1].Id : (long?)null;
                    selectedClusterInfo.PrevCluster = currentIndex > 0 ? sortedPeople[currentIndex - 1].Id : (long?)null;
                }
                else
                {
                    // Without a tracked id the first entry is shown, so there is no previous
                    // person and next is the second entry when the view holds two or more.
                    DisplayedPerson = peopleView[0];

                    if (!_personSuggestionCounts.ContainsKey(DisplayedPerson.Name))
                    {
                        _personSuggestionCounts[DisplayedPerson.Name] = DisplayedPerson.SuggestionsCount;
                    }

                    selectedClusterInfo.NextCluster = peopleView.Count > 1 ? peopleView[1].Id : (long?)null;
                    selectedClusterInfo.PrevCluster = null;
                }

                // The thumbnail is awaited before the person's suggestions are loaded from
                // StartDisplayIndex, which was reset to 0 above.
                var thumbnail = await GetThumbnailAsync(DisplayedPerson.ThumbnailId.Value);
                DisplayedPersonThumbnail = thumbnail;

                LoadSuggestionsForPerson(DisplayedPerson.Id, StartDisplayIndex);
            }

            _selectedSuggestions.Clear();
            _pendingSuggestions.Clear();

            // The row count is updated only after the load workflow finishes, so it reflects the
            // newly loaded data.
            await RunLoadWorkflow();
            UpdateRowCount();
        }

        /// <summary>
        /// Setup runs only while isActive is false; the library check at the end runs on every
        /// call.
        /// </summary>
        public async void InitializeSuggestions()
        {
            Logger.Trace(Strings2.StringTable.GetResourceString(204918));

            if (!isActive)
            {
                // The weak subscription delivers constraint updates on the main thread.
                subscriptionToken = messenger.SubscribeOnMainThread<PeopleCountConstraintUpdateMessage>(HandlePeopleCountConstraintUpdate, MvxReference.Weak, null);

                PhotoDetailsPaneViewModel = viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(PhotoDetailsPaneBaseViewModel)), null, null) as PhotoDetailsPaneBaseViewModel;

                photoDetailsPane.parent = this;

                // Both views must exist before peopleView.Count is read below.
                CreateSuggestionsView();
                CreatePeopleView();

                // An empty people view switches to single-suggestion mode; otherwise the cluster
                // info starts at index 0 with the first person, the second as next when present,
                // and no previous.
                IsDisplayingPeopleWithSingleSuggestion = peopleView.Count == 0;
                if (!IsDisplayingPeopleWithSingleSuggestion)
                {
                    selectedClusterInfo.Update(0, peopleView[0].Id, peopleView.Count > 1 ? peopleView[1].Id : (long?)null, null);
                }
                else
                {
                    IsDisplayingPeopleWithSingleSuggestion = true;
                }

                await ReloadAsync();

                libraryService.LibraryAdded += OnLibraryAdded;

                suggestionTotal = NordetiaDataProvider.Suggestions.Count;
                // isActive is set only after setup, so RefreshSuggestions does nothing until then
                // and later calls skip setup.
                isActive = true;

                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(217186));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(216304));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(216370));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(207768));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(217712));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(216596));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(216236));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(216666));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(216516));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(216714));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(216472));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(219364));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(219416));
                await RaisePropertyChanged(Strings2.StringTable.GetResourceString(219452));
            }

            // A read-only scope is enough for counting libraries; the settings prompt is turned on
            // when none exist and is not turned off here.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                var hasNoLibraries = libraryService.GetQueryable().Count() < 1;

                if (hasNoLibraries)
                {
                    IsNavigateToSettingsPromptDisplayed = true;
                }
            }
        }

        private async Task RefreshSuggestions()
        {
            if (!isActive)
            {
                return;
            }

            // The old window is disposed and paging restarts at page 0; a new window is created
            // only when an owner is set.
            DisposeSuggestionsWindow();
            currentPage = 0;

            if (suggestionsWindowOwner != null)
            {
                CreateSuggestionsWindow();
            }

            ResetDisplayedPerson();

            await RunLoadWorkflow();
            UpdateRowCount();
        }
    }

    /// <summary>
    /// Holds the workspace's saved state, which here is only the filter text.
    /// </summary>
    public class SuggestionsWorkspaceViewModelState
    {
        public String FilterText { get; set; }
    }
}
