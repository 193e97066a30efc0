/*
 * Event arguments that carry the suggestion item whose selection changed. The item can be set only
 * from inside this class.
 */
namespace Nordetia.ViewModels.Events
{
    public class SelectedSuggestionChangeEventArgs : EventArgs
    {
        public SuggestionItemViewModel SuggestionItem { get; private set; }

        public SelectedSuggestionChangeEventArgs(SuggestionItemViewModel item)
        {
            SuggestionItem = item;
        }
    }
}
