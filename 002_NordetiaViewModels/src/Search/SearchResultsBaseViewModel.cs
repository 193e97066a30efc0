/*
 * Defines the navigation parameter and the shared base for result views. The base keeps the full
 * result set sorted by lowercase file name. It also holds a selection collection, and every change
 * to it is reported to the parent. AnySearchResults and EmptySearchResult are derived flags,
 * re-announced whenever the results or the executing flag change. Subclasses decide which results
 * are active.
 */
using System.Collections.Specialized;


using MvvmCross.ViewModels;
using MvvmCross.Commands;
using NLog;
using System;
using System.Linq;
using System.Collections.Generic;
using Nordetia.Repository.Models;
using Nordetia.Repository;
using System.Threading.Tasks;

namespace Nordetia.ViewModels.Search;

public class SearchResultsViewModelParams
{
    public ISearchParentViewModel Parent { get; private set; }
    public SearchResultStyle SearchResultStyle { get; private set; }

    public SearchResultsViewModelParams(ISearchParentViewModel parent, SearchResultStyle searchResultStyle)
    {
        Parent = parent;
        SearchResultStyle = searchResultStyle;
    }
}

public abstract class SearchResultsBaseViewModel : NordetiaViewModel<SearchResultsViewModelParams>
{
    public ISearchParentViewModel Parent => Parameter.Parent;

    public ICollection<SearchResultItem> SelectedItems { get; } = new MvxObservableCollection<SearchResultItem>();

    public ICollection<SearchResultItem> SearchResults { get; protected set; } = new List<SearchResultItem>();

    public abstract ICollection<SearchResultItem> ActiveSearchResults { get; } 

    public bool AnySearchResults => SearchResults.Any();

    private bool isExecutingSearch = false;
    public bool IsExecutingSearch { 
        get { return isExecutingSearch; } 
        set {
            SetProperty(ref isExecutingSearch, value);
            // EmptySearchResult depends on both flags, so the view can hide the empty message
            // while a search runs.
            RaisePropertyChanged(() => AnySearchResults);
            RaisePropertyChanged(() => EmptySearchResult);
        } 
    }

    public SearchResultsBaseViewModel() : base()
    {
        ((MvxObservableCollection<SearchResultItem>)SelectedItems).CollectionChanged += SelectedItems_CollectionChanged;
        MaxResultRows = 50;
    }

    public override void ViewAppeared()
    {
    }

    public virtual Task UpdateSearchResults(ICollection<SearchResultItem> searchResults)
    {
        // Sorting is case-insensitive via lowercase, so "b.jpg" and "A.jpg" end up as A.jpg,
        // b.jpg; the result is a new list.
        SearchResults = searchResults.OrderBy(fn => fn.FileName.ToLower()).ToList();
        RaisePropertyChanged(() => SearchResults);
        RaisePropertyChanged(() => AnySearchResults);
        RaisePropertyChanged(() => EmptySearchResult);

        return Task.CompletedTask;
    }

    private int maxResultRows;
    public int MaxResultRows
    {
        get { return maxResultRows; }
        set
        {
            SetProperty(ref maxResultRows, value);
        }
    }

    /// <summary>
    /// Example: zero results while not executing gives true; zero results while executing gives
    /// false.
    /// </summary>
    public bool EmptySearchResult => !AnySearchResults && !IsExecutingSearch;

    private void SelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        Parent.SelectedItemsChanged();
    }
}
