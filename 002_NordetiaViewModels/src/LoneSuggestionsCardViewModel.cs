namespace Nordetia.ViewModels
{
    /// <summary>
    /// Single picker card standing for every person with exactly one suggestion; selecting it opens
    /// the suggestions workspace on those lone suggestions.
    /// </summary>
    public class LoneSuggestionsCardViewModel : PersonPickerCardViewModelBase
    {
        /// <summary>
        /// The number of people with one suggestion, which is also their number of suggestions.
        /// </summary>
        public int SuggestionsCount { get; }

        public LoneSuggestionsCardViewModel(int suggestionsCount, SuggestionsPersonPickerViewModel parent)
            : base(parent)
        {
            SuggestionsCount = suggestionsCount;
        }

        protected override void Select()
        {
            parent.SelectLoneSuggestions();
        }
    }
}
