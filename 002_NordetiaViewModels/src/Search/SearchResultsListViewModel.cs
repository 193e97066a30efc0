/*
 * Flat result view: the active results are simply the base class's full sorted list, with no
 * folder filtering.
 */
using System.Collections.Generic;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.Search
{
    public class SearchResultsListViewModel : SearchResultsBaseViewModel
    {
        public SearchResultsListViewModel() : base()
        {
        }

        #region SearchResultsViewModel

        public override ICollection<SearchResultItem> ActiveSearchResults => SearchResults;

        #endregion
    }
}
