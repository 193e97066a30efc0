using System.Windows;
using System.Windows.Controls;
using MvvmCross;
using NLog;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Pane to display the total number of search results found and the number of results displayed in the UI.
    /// </summary>
    public class SearchCountPaneViewModel : CountPaneBaseViewModel
    {
        static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Display the 'of' text
        /// </summary>
        private bool _displayOfText;
        public bool DisplayOfText
        {
            get => _displayOfText;

            set
            {
                SetProperty(ref _displayOfText, value, nameof(DisplayOfText));
            }
        }

        /// <summary>
        /// Total and displayed counts are stored as given, with no check that displayed does not
        /// exceed total.
        /// </summary>
        public void UpdateCount(long totalResults, long displayedResults)
        {
            TotalCount = totalResults;
            DisplayCount = displayedResults;
            // The 'of' text shows only when the counts differ, e.g. 50 displayed of 200 total;
            // equal counts such as 0 and 0 hide it.
            DisplayOfText = (totalResults == displayedResults) ? false : true;
        }
    }
}
