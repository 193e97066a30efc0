/*
 * Rebuilds the workspace's list of suggestion items and guards navigation while suggestion changes
 * are pending. PopulateSuggestions builds item view models either from the window of tracked
 * people or from the window of tracked suggestions. It then swaps the new id-keyed map into
 * suggestionsById and raises change notifications for the bound properties. ConfirmCommitAsync
 * shows a Yes/No/Cancel prompt while holding updateLock, then flushes or discards the pending
 * suggestions. RemapSuggestion runs the mapping command for the selected suggestions off the
 * calling thread and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Telerik.Windows.Controls;
using Nordetia.Core.Exceptions;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Models.Thumbnails;
using Nordetia.Core.Services.Facial;
using Nordetia.Core.Services.MainService;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Settings;
using Nordetia.Core.Services.Thumbnails;
using Nordetia.Repository;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public partial class SuggestionsWorkspaceViewModel : WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>, IPhotoDetailsPaneParent, ICommonFaceItemParentViewModel
    {
        public async Task<Nordetia.Repository.Models.Thumbnail> GetThumbnailAsync(long thumbnailId)
        {
            // The read-only scope joins an ambient scope if one is already open, so the lookup can
            // run inside a caller's scope.
            using (this.DbContextScopeFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
            {
                return await this.thumbnailService.FindAsync(thumbnailId);
            }
        }

        /// <summary>
        /// True means the caller may go on; false comes only from the user choosing Cancel.
        /// </summary>
        protected async Task<bool> EnsureNoIntendedActions()
        {
            return await this.ConfirmCommitAsync();
        }

        private async Task<bool> ConfirmCommitAsync()
        {
            // With nothing pending it returns true at once, with no prompt, no lock and no change
            // to the arrows.
            if (this._pendingSuggestions.Count <= 0)
                return true;

            // The person navigation arrows stay disabled for the whole prompt and are turned back
            // on in the finally block.
            this.IsPersonNavArrowsEnabled = false;
            await this.RaisePropertyChanged(() => this.IsPersonNavArrowsEnabled);
            // Awaited wait on updateLock, taken after the await above, so the calling thread is not
            // blocked; the finally block always releases it, including on the Cancel return.
            await this.updateLock.WaitAsync();

            try
            {
                DialogResult dialogResult = this._dialogService.ConfirmDialogYesNoCancel(Strings.Suggested_Navigate_ExistingIntendedAction_Body, Strings.Suggested_Navigate_ExistingIntendedAction_Title);

                // Yes commits the pending suggestions and No discards them; both then fall through
                // to return true.
                switch(dialogResult)
                {
                    case DialogResult.Cancel:
                        return false;
                    case DialogResult.Yes:
                        await this.FlushPendingAsync();
                        break;
                    case DialogResult.No:
                        // A No answer drops the selection, the pending list and the transient
                        // people held by the recently-used service.
                        this.ClearSelectedSuggestions();
                        this._pendingSuggestions.Clear();
                        this._recentlyUsedPeopleService.ClearTransientPeople();
                        break;
                }
            }
            finally
            {
                this.updateLock.Release();
                this.IsPersonNavArrowsEnabled = true;
                await this.RaisePropertyChanged(() => this.IsPersonNavArrowsEnabled);
            }

            return true;
        }

        public async System.Threading.Tasks.Task RemapSuggestion(SuggestionItemViewModel? sourceSuggestionVM)
        {
            // A null argument keeps the current selection; otherwise the given item is passed to
            // SelectSuggestion first.
            if (sourceSuggestionVM != null)
                this.SelectSuggestion(sourceSuggestionVM);

            // The ids are copied into an array before the background run, so the command gets a
            // fixed set even if the selection changes meanwhile.
            var peopleIDs = this._selectedSuggestions.Select(svm => svm.ID).ToArray();
            // The reload starts only after the command finishes on the thread pool.
            await Task.Run(() => this.SuggestionMappingCommand!.Execute(peopleIDs));
            await this.ReloadAsync();
        }

        public async Task PopulateSuggestions()
        {
            Logger.Debug("Populating suggestions");
            // The bound collection is emptied first and refilled in window order.
            this.SuggestionViewModels.Clear();
            var peopleViewModelsBySuggestionId = new Dictionary<long, SuggestionItemViewModel>();

            if (this.IsDisplayingPeopleWithSingleSuggestion)
            {
                if (this._peopleViewWindow != null)
                {
                    foreach (TrackedPerson person in this._peopleViewWindow)
                    {
                        // The first suggestion that contains this person is used; a person with
                        // none is logged and left out.
                        var matchingPersonSuggestion = this.NordetiaDataProvider
                            .Suggestions.Values
                            .Where(suggestion => suggestion.TrackedPeople.Any(suggestPerson => suggestPerson.Id == person.Id))
                            .FirstOrDefault();

                        if (matchingPersonSuggestion != null)
                        {
                            if (peopleViewModelsBySuggestionId.ContainsKey(matchingPersonSuggestion.Id))
                                continue;
                            var personWithSingleSuggestionVM = this.GetOrCreateSuggestionItem(matchingPersonSuggestion);
                            personWithSingleSuggestionVM.SuggestedPersonName = person.Name;
                            this.SuggestionViewModels.Add(personWithSingleSuggestionVM);
                            // Dictionary.Add throws on a duplicate key, so a suggestion already
                            // shown for an earlier person is skipped above.
                            peopleViewModelsBySuggestionId.Add(matchingPersonSuggestion.Id, personWithSingleSuggestionVM);
                        }
                        else
                        {
                            Logger.Warn("No matching suggestion found as expected for the person with ID {0}.  Falling back to showing the person's suggestion group.", person.Id);
                        }
                    }
                }
            }
            else
            {
                if (this._suggestionsViewWindow != null)
                {
                    foreach (TrackedSuggestion suggestion in this._suggestionsViewWindow)
                    {
                        var suggestionVM = this.GetOrCreateSuggestionItem(suggestion);
                        this.SuggestionViewModels.Add(suggestionVM);
                        // In this branch each suggestion in the window becomes one item, keyed by
                        // its own id.
                        peopleViewModelsBySuggestionId.Add(suggestion.Id, suggestionVM);
                    }
                }
            }

            // Every item of the previous map is deselected and taken out of pending, including any
            // the loops above added back, before the map is replaced.
            foreach (var suggestionGroup in suggestionsById.Values)
            {
                DeselectSuggestion(suggestionGroup);
                RemoveFromPending(suggestionGroup);
            }
            suggestionsById.Clear();

            // The new map is swapped in before the refresh calls and the notifications that
            // follow.
            this.suggestionsById = peopleViewModelsBySuggestionId;
            this.RefreshPersonName();
            this.RefreshPhotoDetails();

            // The people count pane may be absent, and then it is skipped.
            if (this.peopleCountPane != null)
                await this.peopleCountPane.UpdateCount();

            // These notifications run one by one, each awaited, once the list and the map have
            // been rebuilt.
            await this.RaisePropertyChanged(() => this.NordetiaDataProvider!.Suggestions);
            await this.RaisePropertyChanged(() => this.RemainingReviewSuggestions);
            await this.RaisePropertyChanged(() => this.PeopleWithSingleSuggestion);
            await this.RaisePropertyChanged(() => this.IsDisplayingPeopleWithSingleSuggestion);
            await this.RaisePropertyChanged(() => this.IsDisplayingGreaterThanPeopleLimitMessage);
            await this.RaisePropertyChanged(() => this.MaxPeopleConstraintValue);
            await this.RaisePropertyChanged(() => this.PeopleCount);
            await this.RaisePropertyChanged(() => this.IsDisplayingPersonWorkspace);
            await this.RaisePropertyChanged(() => this.SelectedItems);
        }

        private async void PeopleCountConstraintUpdateMessageHandler(PeopleCountConstraintUpdateMessage message)
        {
            await this.RaisePropertyChanged(() => this.MaxPeopleConstraintValue);

            if (this.IsDisplayingGreaterThanPeopleLimitMessage)
            {
                // suggestionTotal is recounted only while the over-limit message is showing, and
                // then the limit value is raised a second time.
                this.suggestionTotal = this.NordetiaDataProvider!.Suggestions.Count;
                await this.RaisePropertyChanged(() => this.MaxPeopleConstraintValue);
            }
        }
    }
}
