/*
 * Search result layouts; None is the first and default value.
 */
namespace Nordetia.ViewModels.Search
{
    public enum SearchResultStyle
    {
        None,
        ListView,
        TileView,
        FolderView
    }
}
