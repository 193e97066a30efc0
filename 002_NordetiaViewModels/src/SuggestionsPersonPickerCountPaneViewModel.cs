using System.Threading.Tasks;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Count pane of the suggestions person picker: the cards shown on the current page, the range
    /// they cover, and the totals of cards and suggestions, all read from the picker.
    /// </summary>
    public class SuggestionsPersonPickerCountPaneViewModel : PagedCountPaneBaseViewModel
    {
        private readonly SuggestionsPersonPickerViewModel parent;

        private long totalSuggestionsCount;
        public long TotalSuggestionsCount
        {
            get { return totalSuggestionsCount; }
            private set { SetProperty(ref totalSuggestionsCount, value); }
        }

        public SuggestionsPersonPickerCountPaneViewModel(SuggestionsPersonPickerViewModel parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Page numbers are zero-based and the range one-based: page 1 with 20 cards per page and 5
        /// shown gives StartIndex 21 and EndIndex 25.
        /// </summary>
        public override Task UpdateCount()
        {
            TotalCount = parent.TotalClustersCount;
            DisplayCount = parent.DisplayedClustersCount;
            TotalSuggestionsCount = parent.TotalSuggestionsCount;
            StartIndex = DisplayCount > 0 ? (long)parent.CurrentPageNumber * parent.MaxCardsDisplay + 1 : 0;
            EndIndex = DisplayCount > 0 ? StartIndex + DisplayCount - 1 : 0;
            IsVisible = TotalCount > 0;
            RaisePropertyChanged(nameof(TotalCountGreaterThanZero));
            return Task.CompletedTask;
        }
    }
}
