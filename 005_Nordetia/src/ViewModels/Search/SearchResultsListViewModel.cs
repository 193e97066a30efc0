/*
 * Shows results as a flat list: the active results are the whole sorted result set, with no folder
 * filtering.
 */
using System.Collections.Generic;
using Nordetia.Core.Services.UI;
using Nordetia.ViewModels.Main;

namespace Nordetia.ViewModels.Search
{
    public class SearchResultsListViewModel : SearchResultsBaseViewModel
    {
        #region Override the search results

        public override ICollection<SearchResultItem> ActiveSearchResults => SearchResults;

        #endregion
    }
}
