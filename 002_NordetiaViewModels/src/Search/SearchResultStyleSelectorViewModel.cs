/*
 * Holds the chosen result style and forwards each real change to the parent search view model so
 * it can switch result views.
 */
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels.Search;

public class SearchResultStyleSelectorViewModel(ISearchParentViewModel parent, SearchResultStyle searchResultStyle) : NordetiaViewModel
{
    private ISearchParentViewModel parent = parent;

    private SearchResultStyle searchResultStyle = searchResultStyle;
    public SearchResultStyle SearchResultStyle
    {
        get
        {
            return searchResultStyle;
        }
        set
        {
            // Assigning the current value does nothing: no notification and no parent call.
            if (value != searchResultStyle)
            {
                SetProperty(ref searchResultStyle, value);

                parent.UpdateSearchResultStyle(value);
            }
        }
    }
}
