/*
 * Count pane for search results. UpdateCount stores the total and displayed counts and sets a flag
 * when they differ.
 */
using MvvmCross;
using NLog;

namespace Nordetia.ViewModels
{
    public class SearchCountPaneViewModel : CountPaneBaseViewModel
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        private bool displayOfText;
        public bool DisplayOfText
        {
            get => displayOfText;
            set => SetProperty(ref displayOfText, value);
        }

		public SearchCountPaneViewModel() : base()
        {
        }

        public void UpdateCount(long totalResults, long displayedResults)
        {
            TotalCount = totalResults;
            DisplayCount = displayedResults;
            // True only when the counts differ. For example, 100 total and 40 displayed sets it,
            // and 40 and 40 clears it.
            DisplayOfText = (totalResults != displayedResults);
        }

    }
}
