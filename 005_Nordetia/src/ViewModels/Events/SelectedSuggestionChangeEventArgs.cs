/*
 * Carries the suggestion item whose selection changed; the constructor sets it and it cannot be
 * changed afterwards.
 */
using System;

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
