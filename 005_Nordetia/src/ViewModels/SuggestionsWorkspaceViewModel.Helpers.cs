/*
 * Orders tracked people by suggestion count and looks up a person's count, preferring a name-keyed
 * dictionary entry over the person's own SuggestionsCount; it also maps four state-taking
 * callbacks onto two async initialization routines.
 */
using System;
using System.Collections.Generic;
using Nordetia.Core.Models;

namespace Nordetia.ViewModels {
    public partial class SuggestionsWorkspaceViewModel : WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>,
                                                 IPhotoDetailsPaneParent, ICommonFaceItemParentViewModel {
        /// <summary>
        /// Sorts people by suggestion count, highest first, breaking ties by ordinal name
        /// comparison so the order is stable.
        /// </summary>
        class SuggestionCountsHelper : IComparer<TrackedPerson> {
            readonly Dictionary<string, int> suggestionCounts;

            public SuggestionCountsHelper(Dictionary<string, int> pairs) {
                suggestionCounts = pairs;
            }

            public int Compare(TrackedPerson a, TrackedPerson b) {
                int suga = suggestionCounts.ContainsKey(a.Name) ? suggestionCounts[a.Name] : a.SuggestionsCount;
                int sugb = suggestionCounts.ContainsKey(b.Name) ? suggestionCounts[b.Name] : b.SuggestionsCount;
                // Arguments are swapped for descending order: with suga 5 and sugb 3,
                // 3.CompareTo(5) is negative, so a sorts first.
                var compare = sugb.CompareTo(suga);
                return compare != 0 ? compare : String.Compare(a.Name, b.Name, StringComparison.Ordinal);
            }
        }
        /// <summary>
        /// Same lookup rule as the comparer, but read from the _personSuggestionCounts field.
        /// </summary>
        int GetSuggestionCount(TrackedPerson x) {
            return _personSuggestionCounts.ContainsKey(x.Name) ? _personSuggestionCounts[x.Name] : x.SuggestionsCount;
        }
        /// <summary>
        /// Load and refresh both run InitializeAsync; the state argument is ignored.
        /// </summary>
        async void RunLoadAsync(object state) {

            await InitializeAsync();
        }
        async void RunRefreshAsync(object state) {

            await InitializeAsync();
        }
        /// <summary>
        /// Sync and persist both run RunLoadWorkflow; the state argument is ignored.
        /// </summary>
        async void RunSyncAsync(object state) {

            await RunLoadWorkflow();
        }
        async void RunPersistAsync(object state) {

            await RunLoadWorkflow();
        }

        /// <summary>
        /// True when the person's Id equals the TrackedItemId of selectedClusterInfo.
        /// </summary>
        bool MatchesSelectedItem(TrackedPerson a) {
            return a.Id == selectedClusterInfo.TrackedItemId;
        }
    }

}
