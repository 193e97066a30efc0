/*
 * Holds Suggestions workspace filter text, which starts out null.
 */
using Nordetia.Core;

namespace Nordetia.ViewModels
{
    public class SuggestionsWorkspaceViewModelState
    {
        public string FilterText { get; set; } = null;
    }
}
