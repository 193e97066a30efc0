using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using FontAwesome5;
using Nordetia.Core.Extensions.TaskExtensions;
using Nordetia.Core.Services.Database;

namespace Nordetia.ViewModels
{
    public partial class SuggestionsWorkspaceViewModel
    {
        private async Task LoadMoreSuggestions()
        {
            // A nonzero focusedIndex means a commit is already running, so a second load is
            // ignored instead of flushing twice.
            if (focusedIndex != 0)
            {
                Logger.Debug("Tried to load more suggestions while committing");
                return;
            }
            try
            {
                // Raising focusedIndex before the first await marks the commit as in progress for
                // the guard above until the finally block lowers it.
                focusedIndex = focusedIndex + 1;
                IsCommittingIntendedActions = true;
                await RaisePropertyChanged(nameof(IsCommittingIntendedActions));
                await FlushPendingAsync();
            }
            finally
            {
                // Math.Max keeps focusedIndex from going below zero, so the guard reopens even if
                // it was changed during the flush.
                focusedIndex = Math.Max(focusedIndex - 1, 0);
                IsCommittingIntendedActions = false;
                await RaisePropertyChanged(nameof(IsCommittingIntendedActions));
            }
        }
    }
}
