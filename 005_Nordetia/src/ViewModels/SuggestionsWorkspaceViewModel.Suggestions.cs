/*
 * Pages the workspace's suggestion display forward or backward one page at a time, wrapping
 * between the last page and the first. IsDisplayingPeopleWithSingleSuggestion picks the list to
 * page: _peopleView, rebuilt through RenderPeopleList, or SuggestionItems, rebuilt through
 * CreateSuggestionsWindow. Both methods share currentPage and keep the same order: set
 * IsReplacingDisplayedPeopleWithSingleSuggestions, ask ConfirmCommitAsync, move the page, rebuild,
 * await RunLoadWorkflow, clear the flag, then call UpdateRowCount.
 */
using FontAwesome5;
using EntityFrameworkCore.DbContextScope;
using System;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Algorithm.Core.Clustering.Models;
using Nordetia.Core.Algorithm.Infrastructure;
using Nordetia.Core.Algorithm.Models;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Database;
using Nordetia.ViewModels.FileActions;

namespace Nordetia.ViewModels
{
    public partial class SuggestionsWorkspaceViewModel
    {
        /// <summary>
        /// Nothing happens when the active list fits on one page, that is, when it holds at most
        /// MaxSuggestionDisplay items.
        /// </summary>
        public async Task ShowNextSuggestions()
        {
            if (IsDisplayingPeopleWithSingleSuggestion)
            {
                if (MaxSuggestionDisplay < _peopleView.Count)
                {
                    IsReplacingDisplayedPeopleWithSingleSuggestions = true;
                    // The page moves only after confirmation. If ConfirmCommitAsync answers false,
                    // the flag is cleared and currentPage keeps its value.
                    var shouldProceed = await ConfirmCommitAsync();
                    if (shouldProceed == false)
                    {
                        IsReplacingDisplayedPeopleWithSingleSuggestions = false;
                        return;
                    }
                    // This is an integer ceiling of Count / MaxSuggestionDisplay: 25 items at 10
                    // per page give (24 / 10) + 1 = 3 pages, and 20 items give (19 / 10) + 1 = 2.
                    var pageCount = (_peopleView.Count - 1) / MaxSuggestionDisplay + 1;
                    // Stepping past the last page wraps to page 0, so with 3 pages, next on page 2
                    // shows page 0.
                    if (currentPage + 1 >= pageCount)
                    {
                        currentPage = 0;
                    } else
                    {
                        currentPage = currentPage + 1;
                    }
                    // The flag stays set through the rebuild and the awaited load, and is cleared
                    // only before the row count is refreshed.
                    RenderPeopleList();
                    await RunLoadWorkflow();
                    IsReplacingDisplayedPeopleWithSingleSuggestions = false;
                    UpdateRowCount();
                }
            } else
            {
                // The same paging is applied to SuggestionItems when people with a single
                // suggestion are not displayed.
                if (MaxSuggestionDisplay < SuggestionItems.Count)
                {
                    IsReplacingDisplayedPeopleWithSingleSuggestions = true;
                    var shouldProceed = await ConfirmCommitAsync();
                    if (shouldProceed == false)
                    {
                        IsReplacingDisplayedPeopleWithSingleSuggestions = false;
                        return;
                    }
                    // The same ceiling applies here: 11 items at 10 per page give (10 / 10) + 1 =
                    // 2 pages.
                    var pageCount = (SuggestionItems.Count - 1) / MaxSuggestionDisplay + 1;
                    if (currentPage + 1 >= pageCount)
                    {
                        currentPage = 0;
                    }
                    else
                    {
                        currentPage = currentPage + 1;
                    }
                    CreateSuggestionsWindow();
                    await RunLoadWorkflow();
                    IsReplacingDisplayedPeopleWithSingleSuggestions = false;
                    UpdateRowCount();
                }
            }
        }
        /// <summary>
        /// This steps back one page and otherwise follows ShowNextSuggestions, including the skip
        /// when the active list fits on one page.
        /// </summary>
        public async Task ShowPreviousSuggestions()
        {
            if (IsDisplayingPeopleWithSingleSuggestion)
            {
                if (MaxSuggestionDisplay < _peopleView.Count)
                {
                    IsReplacingDisplayedPeopleWithSingleSuggestions = true;
                    var shouldProceed = await ConfirmCommitAsync();
                    if (shouldProceed == false)
                    {
                        IsReplacingDisplayedPeopleWithSingleSuggestions = false;
                        return;
                    }
                    var pageCount = (_peopleView.Count - 1) / MaxSuggestionDisplay + 1;
                    // Stepping back from page 0 wraps to the last page, pageCount - 1. With 25
                    // items at 10 per page, that is page 2.
                    if (currentPage - 1 < 0)
                    {
                        currentPage = pageCount - 1;
                    }
                    else
                    {
                        currentPage = currentPage - 1;
                    }
                    RenderPeopleList();
                    await RunLoadWorkflow();
                    IsReplacingDisplayedPeopleWithSingleSuggestions = false;
                    UpdateRowCount();
                }
            } else
            {
                if (MaxSuggestionDisplay < SuggestionItems.Count)
                {
                    IsReplacingDisplayedPeopleWithSingleSuggestions = true;
                    var shouldProceed = await ConfirmCommitAsync();
                    if (shouldProceed == false)
                    {
                        IsReplacingDisplayedPeopleWithSingleSuggestions = false;
                        return;
                    }
                    var pageCount = (SuggestionItems.Count - 1) / MaxSuggestionDisplay + 1;
                    if (currentPage - 1 < 0)
                    {
                        currentPage = pageCount - 1;
                    }
                    else
                    {
                        currentPage = currentPage - 1;
                    }
                    CreateSuggestionsWindow();
                    await RunLoadWorkflow();
                    IsReplacingDisplayedPeopleWithSingleSuggestions = false;
                    UpdateRowCount();
                }
            }

        }
    }
}
