/*
 * Holds the chosen search result style and forwards each change of it to the parent search view
 * model, after storing it through SetProperty.
 */
namespace Nordetia.ViewModels.Search;

public class SearchResultStyleSelectorViewModel : NordetiaViewModel
{
    private readonly ISearchParentViewModel _parent;
    private SearchResultStyle _searchResultStyle;

    public SearchResultStyle SearchResultStyle
    {
        get => _searchResultStyle;
        set
        {
            // An equal value returns early, so the parent is not told again about an unchanged
            // style.
            if (value == _searchResultStyle) return;
            SetProperty(ref _searchResultStyle, value);
            _parent.UpdateSearchResultStyle(value);
        }
    }

    public SearchResultStyleSelectorViewModel(ISearchParentViewModel parent, SearchResultStyle searchResultStyle)
    {
        _parent = parent;
        _searchResultStyle = searchResultStyle;
    }
}
