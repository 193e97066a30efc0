using MvvmCross.Navigation;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Tests.Core;
using Nordetia.ViewModels;
using Xunit;

namespace Nordetia.Tests.ViewModels;

[Collection(CoreContainer.Collection)]
public class PhotoViewerScreenTests
{
    [Fact]
    public async Task The_viewer_hidden_and_shown_again_keeps_one_Faces_and_one_Info_tab()
    {
        using var l = await FaceLibrary.Create();
        var files = l.App.Read(db => db.ImageFiles.OrderBy(f => f.Id).ToList());
        await l.App.Resolve<IMvxNavigationService>().Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(new PhotoViewerViewModelParams { ImageFiles = files });
        var viewer = l.App.Views.Showing<PhotoViewerViewModel>();
        Assert.Equal(2, viewer.MainTopNavCommands.Count);

        // Hidden (another window over it) and shown again.
        viewer.ViewDisappearing();
        viewer.ViewDisappeared();
        viewer.ViewAppearing();
        viewer.ViewAppeared();

        Assert.Equal(2, viewer.MainTopNavCommands.Count);
        Assert.Empty(l.App.Dialogs.Shown);
    }

    [Fact]
    public async Task A_keyword_added_elsewhere_while_the_Info_tab_is_open_is_offered_once_by_its_keyword_box()
    {
        // With one keyword in the catalogue the keyword view is rebuilt for the new one; with three it is inserted.
        foreach (var before in new[] { new[] { "holiday" }, new[] { "family", "holiday", "work" } })
        {
            using var l = await FaceLibrary.Create();
            var commands = l.App.Resolve<ICommandManagerService>();
            foreach (var keyword in before)
                Assert.True(await commands.Execute(new AssociateKeywordToImageCommand(keyword, new List<long> { l.Bob.NordetiaImageId.Value })));
            var files = l.App.Read(db => db.ImageFiles.OrderBy(f => f.Id).ToList());
            await l.App.Resolve<IMvxNavigationService>().Navigate<PhotoViewerViewModel, PhotoViewerViewModelParams>(new PhotoViewerViewModelParams { ImageFiles = files });
            var viewer = l.App.Views.Showing<PhotoViewerViewModel>();

            // The Info tab clicked: its grid of all keywords is not shown, so that list stays empty.
            viewer.MainTopNavCommands[1].ClickCommand.Execute();
            var info = viewer.PhotoViewerInfoTab;
            Assert.True(await CoreContainer.WaitUntil(() => info.AllKeywordStrings.Count == before.Length));
            Assert.Equal(before, info.AllKeywordStrings);
            Assert.Empty(info.AllKeywords);

            // Another screen (batch tagging, search) tags a photo with a new keyword.
            Assert.True(await commands.Execute(new AssociateKeywordToImageCommand("beach", new List<long> { l.Ann1.NordetiaImageId.Value })));

            var expected = before.Prepend("beach").ToArray();
            await CoreContainer.WaitUntil(() => info.AllKeywordStrings.Count == expected.Length, 5);
            Assert.Equal(expected, info.AllKeywordStrings);
            Assert.Empty(l.App.Dialogs.Shown);
        }
    }
}
