/*
 * Holds state shared by the search result views. It keeps a file-name-sorted copy of the latest
 * results, a selected-items collection whose changes are forwarded to the parent, and a flag for a
 * running search. AnySearchResults and EmptySearchResult are derived from these. Subclasses choose
 * which results are active through ActiveSearchResults. Parent is read from the navigation
 * parameter, so the selection-changed handler needs Parameter to be set before SelectedItems
 * changes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.Main;
using System.Linq;
using Nordetia.Core;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels.Search
{
    public abstract class SearchResultsBaseViewModel : NordetiaViewModel<SearchResultsViewModelParams>
    {
        public ISearchParentViewModel Parent => Parameter.Parent;

        #region Selected Items

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        readonly ICollection<SearchResultItem> selectedItems;

        public ICollection<SearchResultItem> SelectedItems => selectedItems;

        #endregion

        #region Search Results

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        ICollection<SearchResultItem> searchResults;

        public ICollection<SearchResultItem> SearchResults
        {
            get => searchResults;
            protected set => searchResults = value;
        }

        /// <summary>
        /// searchResults starts as an empty list, so this is false rather than throwing before the
        /// first update.
        /// </summary>
        public bool AnySearchResults => SearchResults.Any();

        #endregion

        #region Is Executing Search

        bool isExecutingSearch;

        public bool IsExecutingSearch
        {
            get => isExecutingSearch;
            set
            {
                SetProperty(ref isExecutingSearch, value, nameof(IsExecutingSearch));
                // Both values are computed from the flag, so they need manual notification every
                // time it flips.
                RaisePropertyChanged(nameof(AnySearchResults));
                RaisePropertyChanged(nameof(EmptySearchResult));
            }
        }

        #endregion

        #region Max result rows

        int maxResultRows;

        public int MaxResultRows
        {
            get => maxResultRows;
            set => SetProperty(ref maxResultRows, value);
        }

        #endregion

        #region Empty search result

        /// <summary>
        /// Example: no results while a search runs gives false, so the empty state is not shown
        /// mid-search; once the flag clears it becomes true.
        /// </summary>
        public bool EmptySearchResult => !AnySearchResults && !IsExecutingSearch;

        #endregion

        #region Constructor

        public SearchResultsBaseViewModel()
        {
            selectedItems = new MvxObservableCollection<SearchResultItem>();
            searchResults = new List<SearchResultItem>();

            // SelectedItems are actually a flat copy of Folders or Results (depending on SearchResultsTabs)
            // No need to check which change occured
            ((MvxObservableCollection<SearchResultItem>)SelectedItems).CollectionChanged += (a, b) => Parent.SelectedItemsChanged();
            MaxResultRows = 50;
        }

        #endregion

        public override void ViewAppeared()
        {
            // no search is executed, when the app just started
        }

        /// <summary>
        /// Sorts by lowercased file name, so "b.jpg" and "A.jpg" become "A.jpg", "b.jpg". Stores a
        /// new list, so later changes to the argument are not seen. The work is synchronous and a
        /// completed task is returned.
        /// </summary>
        public virtual Task UpdateSearchResults(ICollection<SearchResultItem> searchResults)
        {
            SearchResults = searchResults.OrderBy(a => a.FileName.ToLower()).ToList();
            RaisePropertyChanged(nameof(SearchResults));
            RaisePropertyChanged(nameof(AnySearchResults));
            RaisePropertyChanged(nameof(EmptySearchResult));

            return Task.CompletedTask;
        }

        #region Abstract
        public abstract ICollection<SearchResultItem> ActiveSearchResults { get; }
        #endregion
    }
}
