using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Services.DataStore;
using Nordetia.Tests.Core;
using Nordetia.ViewModels;
using Xunit;

namespace Nordetia.Tests.ViewModels;

[Collection(CoreContainer.Collection)]
public class UnidentifiedWorkspaceTests
{
    [Fact]
    public async Task Naming_saving_for_later_and_deleting_faces_commit_and_the_data_provider_keeps_the_catalogues_people_and_suggestions()
    {
        // The app on its UI thread, where the data provider is made and the workspace's handlers run.
        using var ui = new TestUiThread();
        using var app = new CoreContainer(ui: ui);
        for (int i = 0; i < 6; i++)
            app.Jpeg($"faces/ann{i}.jpg", 800, 600, faces: (100 + 50 * i, 100, 160, 200, 0));
        await app.StartApp();
        await app.AddAndScanLibrary("faces");
        var provider = app.Resolve<INordetiaDataProviderService>();
        // The recognition server's clusters reach the data provider after the scan. A face whose cluster the server reports
        // before the scan has stored the face's recognition id stays out of it (FaceRecognitionService skips unknown ids).
        Assert.True(await CoreContainer.WaitUntil(() => provider.People.Values.Any(p => p.FacesCount >= 4)));
        await ui.Run(() => app.Resolve<INordetiaNavigationService>().NavigateToWorkspace(typeof(UnidentifiedWorkspaceViewModel)));
        var workspace = app.Views.Showing<UnidentifiedWorkspaceViewModel>();
        Assert.True(await CoreContainer.WaitUntil(() => ui.Invoke(() => workspace.UnidentifiedFaceViewModels.Count) >= 4));
        var faces = ui.Invoke(() => workspace.UnidentifiedFaceViewModels.ToList());

        // Click, Ctrl+click and Ctrl+N, a new name; then "Save for later" and delete on two others, and Commit.
        ui.Invoke(() =>
        {
            faces[0].ReplaceSelectionsCommand.Execute();
            faces[1].ToggleSelectionCommand.Execute();
            workspace.DisplayPersonChooser();
            workspace.PersonChooserPane.PersonName = "Ann";
            workspace.PersonChooserPane.AssignCommand.Execute();
        });
        Assert.True(await CoreContainer.WaitUntil(() => ui.Invoke(() => faces[1].IsMarkedForAssignment)));
        ui.Invoke(() =>
        {
            faces[2].SaveForLaterCommand.Execute();
            faces[3].DeleteFacesCommand.Execute();
            workspace.BeginCommitIntendedActionsCommand.Execute();
        });
        // What each face's view runs when its commit animation ends.
        await ui.Run(workspace.CommitIntendedActions);

        Assert.Empty(app.Dialogs.Shown);
        Assert.Empty(ui.Errors);
        var stored = app.Read(db => db.Faces.Select(f => new { f.Id, Person = f.Person.Name, f.SavedForLater, f.Deleted }).ToList());
        var marked = faces.Take(4).Select(f => stored.Single(s => s.Id == f.Face.Id)).ToList();
        Assert.Equal(new[] { "Ann", "Ann", null, null }, marked.Select(f => f.Person));
        Assert.True(marked[2].SavedForLater && marked[3].Deleted);
        var left = stored.Except(marked).ToList();

        // The recognition server then suggests Ann for the two faces left; the data provider follows the catalogue.
        Assert.True(await CoreContainer.WaitUntil(() => left.All(l => app.Read(db => db.Suggestions.Any(s => s.FaceId == l.Id)))));
        string Catalogue() => string.Join("; ", app.Read(db => db.People.OrderBy(p => p.Id)
            .Select(p => $"{p.Id} {p.Name}: {p.Suggestions.Count} suggested").ToList()));
        string Provider() => string.Join("; ", provider.People.Values.OrderBy(p => p.Id)
            .Select(p => $"{p.Id} {p.Name}: {p.SuggestionsCount} suggested"));
        await CoreContainer.WaitUntil(() => Provider() == Catalogue() && provider.Suggestions.Count == app.Read(db => db.Suggestions.Count()));
        Assert.Equal(Catalogue(), Provider());
        Assert.Equal(app.Read(db => db.Suggestions.Count()), provider.Suggestions.Count);
        // Each face's person too: a face the suggestion takes out of its cluster leaves the cluster in the data provider.
        string CatalogueFaces() => string.Join("; ", app.Read(db => db.Faces.OrderBy(f => f.Id).Select(f => $"{f.Id}: {f.PersonId}").ToList()));
        string ProviderFaces() => string.Join("; ", provider.Faces.Values.OrderBy(f => f.Id).Select(f => $"{f.Id}: {f.PersonId}"));
        await CoreContainer.WaitUntil(() => ProviderFaces() == CatalogueFaces());
        Assert.Equal(CatalogueFaces(), ProviderFaces());
    }

    [Fact]
    public async Task Shift_clicking_the_face_just_clicked_selects_only_that_face()
    {
        using var ui = new TestUiThread();
        using var app = new CoreContainer(ui: ui);
        for (int i = 0; i < 4; i++)
            app.Jpeg($"faces/ann{i}.jpg", 800, 600, faces: (100 + 50 * i, 100, 160, 200, 0));
        await app.StartApp();
        await app.AddAndScanLibrary("faces");
        await ui.Run(() => app.Resolve<INordetiaNavigationService>().NavigateToWorkspace(typeof(UnidentifiedWorkspaceViewModel)));
        var workspace = app.Views.Showing<UnidentifiedWorkspaceViewModel>();
        Assert.True(await CoreContainer.WaitUntil(() => ui.Invoke(() => workspace.UnidentifiedFaceViewModels.Count) >= 3));
        var faces = ui.Invoke(() => workspace.UnidentifiedFaceViewModels.ToList());

        // Click the second face, then Shift+click the same face.
        ui.Invoke(() =>
        {
            faces[1].ReplaceSelectionsCommand.Execute();
            faces[1].RangeSelectCommand.Execute();
        });

        Assert.Equal(1, ui.Invoke(() => workspace.SelectedFacesCount));
        Assert.Empty(ui.Errors);
    }

    [Fact]
    public async Task A_cluster_before_the_shown_one_leaving_the_list_leaves_the_shown_cluster_and_its_marks_in_place()
    {
        using var ui = new TestUiThread();
        using var app = new CoreContainer(ui: ui);
        for (int i = 0; i < 3; i++)
            app.Jpeg($"faces/ann{i}.jpg", 800, 600, faces: (100 + 50 * i, 100, 160, 200, 0));
        for (int i = 0; i < 2; i++)
            app.Jpeg($"faces/bob{i}.jpg", 800, 600, faces: (100 + 50 * i, 100, 160, 200, 1));
        await app.StartApp();
        await app.AddAndScanLibrary("faces");
        var provider = app.Resolve<INordetiaDataProviderService>();
        // Ann's cluster (three faces) is listed first, Bob's (two) second.
        Assert.True(await CoreContainer.WaitUntil(() => provider.People.Values.Any(p => p.FacesCount == 3) && provider.People.Values.Any(p => p.FacesCount == 2)));
        await ui.Run(() => app.Resolve<INordetiaNavigationService>().NavigateToWorkspace(typeof(UnidentifiedWorkspaceViewModel)));
        var workspace = app.Views.Showing<UnidentifiedWorkspaceViewModel>();
        Assert.True(await CoreContainer.WaitUntil(() => ui.Invoke(() => workspace.UnidentifiedFaceViewModels.Count) == 3));

        // Next person: Bob's cluster, where one face is marked "Save for later" and not yet committed.
        ui.Invoke(() => workspace.DisplayNextPersonCommand.Execute());
        Assert.True(await CoreContainer.WaitUntil(() => ui.Invoke(() => workspace.UnidentifiedFaceViewModels.Count) == 2));
        var bob = ui.Invoke(() => workspace.UnidentifiedFaceViewModels.ToList());
        ui.Invoke(() => bob[0].SaveForLaterCommand.Execute());

        // Two of Ann's faces are named elsewhere (the person chooser's command), so her cluster leaves the list.
        var annCluster = provider.People.Values.Single(p => p.FacesCount == 3).Id;
        var named = provider.Faces.Values.Where(f => f.PersonId == annCluster).Select(f => f.Id).Take(2).ToArray();
        await ui.Run(() => app.Resolve<ICommandManagerService>().Execute(new AssociateFacesToPersonCommand(named, "Ann")));
        Assert.True(await CoreContainer.WaitUntil(() => ui.Invoke(() => workspace.TotalClustersCount) == 1));
        await ui.Run(() => Task.CompletedTask);

        // Bob's cluster stays on screen with its mark: nothing moves on or asks to commit.
        Assert.Empty(app.Dialogs.Shown);
        Assert.Equal(bob, ui.Invoke(() => workspace.UnidentifiedFaceViewModels.ToList()));
        Assert.True(ui.Invoke(() => bob[0].IsMarkedForSavingForLater));
        Assert.Empty(ui.Errors);
    }
}
