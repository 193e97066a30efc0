using System.Collections.Generic;

namespace Nordetia.ViewModels.Search
{
    /// <summary>
    /// Parent of search results that manages result style and selection.
    /// </summary>
    public interface ISearchParentViewModel
    {
        // This is delightful - SelectedItems is exposed from multiple points in the inheritance chain
        // so you can't define it once in the IOI interface, you need to disambiguate along the parent graph
        // and the concrete type.
        // Note that this need not be bidirectional - it works fine to request the parent's SelectedItems
        // but not to write them.
        ICollection<SearchResultItem> SelectedItems { get; }


        void UpdateSearchResultStyle(SearchResultStyle newStyle);
        void ActiveSearchResultsChanged();
        void SelectedItemsChanged();
    }
}
