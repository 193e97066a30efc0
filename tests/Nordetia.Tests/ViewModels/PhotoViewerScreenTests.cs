using MvvmCross.Navigation;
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
}
