/*
 * Carries a search parent view model and a result display style together as one object; the
 * constructor sets both, and the private setters keep them read-only outside this class.
 */
using System.ComponentModel.DataAnnotations;

namespace Nordetia.ViewModels.Search
{
    /// <summary>
    /// Parameters to construct the SearchResults view
    /// </summary>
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
}
