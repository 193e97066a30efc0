using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels.Search;
using Nordetia.Windows.Tray.Infrastructure;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// Search results as a list, shown in the search workspace's SearchResultsRegion.
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxRegion("SearchResultsRegion")]
    [MvxViewFor(typeof(Nordetia.ViewModels.Search.SearchResultsListViewModel))]
    public partial class SearchResultsListView : MvxWpfView
    {
        public SearchResultsListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps the view model's SelectedItems in step with the rows selected in the grid.
        /// </summary>
        private void ResultsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItems = ((SearchResultsBaseViewModel)DataContext).SelectedItems;
            foreach (SearchResultItem item in e.RemovedItems)
            {
                selectedItems.Remove(item);
            }

            foreach (SearchResultItem item in e.AddedItems)
            {
                selectedItems.Add(item);
            }
        }
    }
}
