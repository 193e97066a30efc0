using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.Tests.Core;
using Nordetia.ViewModels;
using Nordetia.ViewModels.Dialogs;
using Xunit;

namespace Nordetia.Tests.ViewModels;

[Collection(CoreContainer.Collection)]
public class SettingsScreenTests
{
    [Fact]
    public async Task Adding_a_library_lists_its_sub_folders_in_the_rules_dialog_and_OK_queues_its_first_scan()
    {
        using var app = new CoreContainer();
        app.Jpeg("lib/2020/Trip/a.jpg");
        app.Jpeg("lib/2021/b.jpg");
        await app.Resolve<ILibraryService>().Initialize();
        var settings = app.ViewModel<SettingsViewModel>();
        app.Dialogs.PickedPath = Path.Combine(app.Photos, "lib");
        app.Dialogs.Answer = DialogResult.OK;

        settings.AddLibraryCommand.Execute();
        Assert.True(await CoreContainer.WaitUntil(() => app.Views.Showing<LibraryScanRulesViewModel>() is { ShowBusySpinner: false }));
        var rules = app.Views.Showing<LibraryScanRulesViewModel>();
        await app.RunJobs();
        var root = Assert.Single(rules.Folders);
        Assert.Equal(new[] { "2020", "2021" }, root.Children.Select(f => f.Text).OrderBy(n => n));
        Assert.Equal("Trip", Assert.Single(root.Children.Single(f => f.Text == "2020").Children).Text);

        var queued = new List<IJob>();
        app.Resolve<IJobQueue>().JobEnqueued += (_, e) => { lock (queued) queued.Add(e.Job); };
        rules.CloseCommand.Execute();
        Assert.True(await CoreContainer.WaitUntil(() => { lock (queued) return queued.OfType<FolderScanJob>().Any(j => j.LibraryId == rules.Library.Id); }), string.Join("; ", app.Dialogs.Shown));
    }

    [Fact]
    public async Task Force_rescan_rescans_the_selected_library()
    {
        using var app = new CoreContainer();
        app.Jpeg("lib/a.jpg");
        await app.StartApp();
        var library = await app.AddAndScanLibrary("lib");
        int version = app.Read(db => db.NordetiaImages.Single().Version);
        var settings = app.ViewModel<SettingsViewModel>();
        settings.Libraries.Single().Selected = true;
        app.Dialogs.PickedPath = library.Path;
        app.Dialogs.Answer = DialogResult.OK;

        settings.ForceRescanCommand.Execute();
        await app.RunJobs();

        Assert.True(app.Read(db => db.NordetiaImages.Single().Version) > version, string.Join("; ", app.Dialogs.Shown));
    }
}
