using System.Collections.Generic;

namespace Nordetia.ViewModels.Search {
    /// <summary>
    /// Parent of search results, tracking selection and the display style.
    /// </summary>
    public interface ISearchParentViewModel {

        ICollection<SearchResultItem> SelectedItems { get; }

        void UpdateSearchResultStyle(SearchResultStyle newStyle);

        void ActiveSearchResultsChanged();

        /// <summary>
        /// Called whenever the item selection changes in the view. Allow us to update classes to the selected bounds on the image
        /// </summary>
        void SelectedItemsChanged();
    }

    /// <summary>
    /// None means no layout style has been chosen.
    /// </summary>
    public enum SearchResultStyle {
        None,
        ListView,
        TileView,
        FolderView
    }
}
