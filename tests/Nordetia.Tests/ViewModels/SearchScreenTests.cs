using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Tests.Core;
using Nordetia.ViewModels;
using Nordetia.ViewModels.Search;
using Xunit;

namespace Nordetia.Tests.ViewModels;

[Collection(CoreContainer.Collection)]
public class SearchScreenTests
{
    [Fact]
    public async Task Search_lists_its_result_items_with_the_people_in_them()
    {
        using var l = await FaceLibrary.Create();
        Assert.True(await l.App.Resolve<ICommandManagerService>().Execute(new AssociateFacesToPersonCommand(new[] { l.Ann1.Id }, "Ann")));

        // The top bar's search icon, then Search with no filter.
        await l.App.Resolve<INordetiaNavigationService>().NavigateToWorkspace(typeof(SearchViewModel), new SearchViewModelParameters());
        var search = l.App.Views.Showing<SearchViewModel>();
        search.SearchCommand.Execute();
        Assert.True(await CoreContainer.WaitUntil(() => !search.ProcessingSearchRequest));

        var results = l.App.Views.Showing<SearchResultsBaseViewModel>().SearchResults;
        Assert.Equal(new[] { "ann1.jpg: Ann", "ann2.jpg: ", "bob.jpg: " }, results.Select(r => r.FileName + ": " + r.People));

        // Hidden and shown again: the new results view and count pane show the same items.
        search.ViewDisappearing();
        search.ViewDisappeared();
        search.ViewAppearing();
        search.ViewAppeared();
        results = l.App.Views.Showing<SearchResultsBaseViewModel>().SearchResults;
        Assert.Equal(new[] { "ann1.jpg: Ann", "ann2.jpg: ", "bob.jpg: " }, results.Select(r => r.FileName + ": " + r.People));
        Assert.Equal(3, l.App.Views.Showing<SearchCountPaneViewModel>().DisplayCount);
    }

    [Fact]
    public async Task Unchecked_HEIC_and_RAW_stay_unchecked_when_the_search_screen_is_opened_again()
    {
        using var l = await FaceLibrary.Create();
        await l.App.Resolve<INordetiaNavigationService>().NavigateToWorkspace(typeof(SearchViewModel), new SearchViewModelParameters());
        var search = l.App.Views.Showing<SearchViewModel>();
        search.KeepHeic = false;
        search.KeepRaw = false;
        search.SearchCommand.Execute();
        Assert.True(await CoreContainer.WaitUntil(() => !search.ProcessingSearchRequest));

        var reopened = l.App.ViewModel<SearchViewModel, SearchViewModelParameters>(new SearchViewModelParameters());
        Assert.False(reopened.KeepHeic);
        Assert.False(reopened.KeepRaw);
    }
}
