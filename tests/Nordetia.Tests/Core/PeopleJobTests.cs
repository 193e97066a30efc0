using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Commands.Entity;
using Nordetia.Core.Commands.People;
using Nordetia.Core.Commands.Suggestions;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.ViewModels;
using Xunit;

namespace Nordetia.Tests.Core;

/// <summary>The people and unidentified-face commands as the view models run them, each through CommandManager with Ctrl+Z/Y.</summary>
[Collection(CoreContainer.Collection)]
public class PeopleJobTests
{
    /// <summary>Executes, undoes and redoes a command; <paramref name="check"/> runs after each with done = true/false/true.</summary>
    static async Task ExecuteUndoRedo(ICommandManagerService commands, IUndoableCommand command, Action<bool> check)
    {
        // As the view models do, a command is only offered while the manager is not busy.
        Assert.True(await CoreContainer.WaitUntil(() => !commands.IsBusy));
        Assert.True(await Step(() => commands.Execute(command)));
        await Settled(() => check(true));
        Assert.True(await Step(commands.Undo));
        await Settled(() => check(false));
        Assert.True(await Step(commands.Redo));
        await Settled(() => check(true));
    }

    /// <summary>
    /// Runs a step (execute, undo, redo), then waits as the app's own face jobs do (RegenerateClustersAndSuggestionsProcess,
    /// UpgradeFaceTemplatesJob) until the recognition service's change monitor, woken by the step, is Idle or Error again:
    /// the monitor applies the server's answer unsynchronised with the command manager, so a next step taken meanwhile
    /// races it. A step that hands the monitor nothing leaves it asleep; one still Working after 3 s is waiting on a server
    /// with no change to report.
    /// </summary>
    static async Task<bool> Step(Func<Task<bool>> step)
    {
        var recognition = MvvmCross.Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
        var woken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var answered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Changed(object sender, FaceRecognitionChangeProcessorStateArgs e)
        {
            if (e.State == FaceRecognitionChangeProcessorState.Working) woken.TrySetResult();
            else if (woken.Task.IsCompleted) answered.TrySetResult();
        }
        recognition.ChangeProcessorStateChanged += Changed;
        try
        {
            var done = await step();
            if (await Task.WhenAny(woken.Task, Task.Delay(500)) == woken.Task)
                await Task.WhenAny(answered.Task, Task.Delay(3000));
            return done;
        }
        finally { recognition.ChangeProcessorStateChanged -= Changed; }
    }

    /// <summary>
    /// The check as it stands once the recognition service has processed the server's answer to the command (its change
    /// monitor runs in the background and may still apply the previous step's changes): retried for up to 10 s.
    /// </summary>
    static async Task Settled(Action check)
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(200))
        {
            try { check(); return; }
            catch (Xunit.Sdk.XunitException) when (DateTime.UtcNow < until) { }
        }
    }

    /// <summary>
    /// For commands whose CanUndo is false (they commit to the recognition server at once): Ctrl+Z leaves the change,
    /// clears the history and tells the user.
    /// </summary>
    static async Task ExecuteFinal(CoreContainer app, ICommandManagerService commands, IUndoableCommand command, Action check)
    {
        Assert.True(await Step(() => commands.Execute(command)));
        check();
        int alerts = app.Dialogs.Shown.Count;
        await commands.Undo();
        check();
        Assert.False(commands.CanUndo);
        Assert.Equal(alerts + 1, app.Dialogs.Shown.Count);
    }

    [Fact]
    public async Task Name_rename_merge_and_accept_a_suggestion_each_undone_and_redone()
    {
        using var l = await FaceLibrary.Create();
        var commands = l.App.Resolve<ICommandManagerService>();

        // The suggestion comes first: the recognition service's change monitor answers each step in the background,
        // and a suggestion made while Ann is being undone and redone may name a person that is gone by then.
        Assert.True(await Step(() => commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Ann1.Id }, "Ann"))));
        var ann = l.Face(l.Ann1.Id).Person;
        Assert.True(await CoreContainer.WaitUntil(() => l.Face(l.Ann2.Id).Suggestion?.PersonId == ann.Id));
        var suggestion = l.Face(l.Ann2.Id).Suggestion;
        await ExecuteFinal(l.App, commands, new RespondToSuggestionsCommand(new[] { suggestion.Id }, new long[0], new long[0], new long[0], new Dictionary<string, IList<long>>()),
            () => Assert.Equal((long?)ann.Id, l.Face(l.Ann2.Id).PersonId));

        await ExecuteUndoRedo(commands, new ChangePersonNameCommand(ann.Id, "Ann Lee"),
            done => Assert.Equal(done ? "Ann Lee" : "Ann", l.Face(l.Ann1.Id).Person.Name));

        await ExecuteUndoRedo(commands, new AssociateFacesToPersonCommand(new[] { l.Bob.Id }, "Bob"),
            done => Assert.Equal(done ? "Bob" : null, l.Face(l.Bob.Id).Person?.Name));
        var bob = l.Face(l.Bob.Id).Person;
        await ExecuteUndoRedo(commands, new MergePeopleCommand(new[] { bob.Id }, ann.Id),
            done => Assert.Equal(done ? ann.Id : bob.Id, l.Face(l.Bob.Id).PersonId));
        Assert.DoesNotContain(l.App.Read(db => db.People.Select(p => p.Name).ToList()), n => n == "Bob");
    }

    [Fact]
    public async Task Deleting_a_group_is_undone_and_redone()
    {
        using var l = await FaceLibrary.Create();
        var commands = l.App.Resolve<ICommandManagerService>();
        Assert.True(await commands.Execute(new CreatePersonGroupCommand("Family")));
        var family = l.App.Read(db => db.PersonGroups.Single(g => g.Name == "Family")).Id;

        // Undo brings the group back under a new id; Redo deletes that one.
        await ExecuteUndoRedo(commands, new DeletePersonGroupCommand(family),
            done => Assert.Equal(!done, l.App.Read(db => db.PersonGroups.Any(g => g.Name == "Family"))));
    }

    [Fact]
    public async Task Adding_and_removing_group_members_undone_leaves_earlier_members_in_and_non_members_out()
    {
        using var l = await FaceLibrary.Create();
        var commands = l.App.Resolve<ICommandManagerService>();
        Assert.True(await Step(() => commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Ann1.Id }, "Ann"))));
        Assert.True(await Step(() => commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Bob.Id }, "Bob"))));
        var (ann, bob) = (l.Face(l.Ann1.Id).PersonId.Value, l.Face(l.Bob.Id).PersonId.Value);
        Assert.True(await commands.Execute(new CreatePersonGroupCommand("Family")));
        var family = l.App.Read(db => db.PersonGroups.Single(g => g.Name == "Family")).Id;
        long[] Members() => l.App.Read(db => db.PersonGroupMembers.Where(m => m.PersonGroupId == family).Select(m => m.PersonId).OrderBy(id => id).ToArray());
        Assert.True(await commands.Execute(new AddPeopleToGroupCommand(family, new[] { ann })));

        // Ann, already a member, is added with Bob; then (that add undone) Bob, not a member, is removed with Ann.
        await ExecuteUndoRedo(commands, new AddPeopleToGroupCommand(family, new[] { ann, bob }),
            done => Assert.Equal(done ? new[] { ann, bob } : new[] { ann }, Members()));
        Assert.True(await Step(commands.Undo));
        await ExecuteUndoRedo(commands, new RemovePeopleFromGroupCommand(family, new[] { ann, bob }),
            done => Assert.Equal(done ? new long[0] : new[] { ann }, Members()));
    }

    [Fact]
    public async Task People_without_a_thumbnail_come_back_on_undo_a_suggested_face_is_named_and_an_undone_restore_of_a_main_face_picks_another()
    {
        using var l = await FaceLibrary.Create();
        var commands = l.App.Resolve<ICommandManagerService>();
        void Change(long faceId, Action<Nordetia.Repository.Models.Face> change)
        {
            using var scope = l.App.Scopes.Create();
            change(scope.DbContexts.Get<NordetiaDataContext>().Faces.Find(faceId));
            scope.SaveChanges();
        }

        // A face without a thumbnail, as the catalogue allows (the people service passes over such faces).
        Change(l.Bob.Id, f => f.ThumbnailId = null);
        l.App.Resolve<INordetiaDataProviderService>().Faces[l.Bob.Id].ThumbnailId = null;
        Assert.True(await Step(() => commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Bob.Id }, "Bob"))));
        Assert.Equal("Bob", l.Face(l.Bob.Id).Person?.Name);
        // Merging Bob into Ann, undone, brings him back still without a thumbnail; Ann2, suggested as Ann, is then named Ann.
        Assert.True(await Step(() => commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Ann1.Id }, "Ann"))));
        var ann = l.Face(l.Ann1.Id).PersonId.Value;
        Assert.True(await Step(() => commands.Execute(new MergePeopleCommand(new[] { l.Face(l.Bob.Id).PersonId.Value }, ann))));
        Assert.True(await Step(commands.Undo));
        Assert.Equal("Bob", l.Face(l.Bob.Id).Person?.Name);
        Assert.True(await CoreContainer.WaitUntil(() => l.Face(l.Ann2.Id).Suggestion?.PersonId == ann));
        Assert.True(await Step(() => commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Ann2.Id }, "Ann"))));
        // Deleting Bob's only face removes him; the undo brings him back, still without a thumbnail.
        Assert.True(await Step(() => commands.Execute(new DeleteFacesCommand(new[] { l.Bob.Id }))));
        Assert.True(await Step(commands.Undo));
        Assert.False(l.Face(l.Bob.Id).Deleted);

        // Ann's main face deleted with its person kept (as the statistics' duplicate repair leaves one), restored, and the
        // restore undone: Ann takes her other face.
        Assert.Equal(l.Ann1.ThumbnailId, l.Face(l.Ann1.Id).Person.ThumbnailId);
        Change(l.Ann1.Id, f => f.Deleted = true);
        await ExecuteUndoRedo(commands, new RestoreFacesCommand(new[] { l.Ann1.Id }),
            done => Assert.Equal(!done, l.Face(l.Ann1.Id).Deleted));
        Assert.Equal(l.Ann2.ThumbnailId, l.Face(l.Ann2.Id).Person.ThumbnailId);
    }

    [Fact]
    public async Task Delete_faces_is_undone_and_redone_and_save_for_later_marks_unidentified_faces()
    {
        using var l = await FaceLibrary.Create();
        var commands = l.App.Resolve<ICommandManagerService>();

        await ExecuteUndoRedo(commands, new DeleteFacesCommand(new[] { l.Bob.Id }),
            done => Assert.Equal(done, l.Face(l.Bob.Id)?.Deleted ?? true));

        // Save for later through the unidentified workspace's respond command.
        await ExecuteFinal(l.App, commands, new RespondToUnidentifiedFacesCommand(new long[0], new[] { l.Ann1.Id, l.Ann2.Id }, new Dictionary<string, IList<long>>()),
            () => Assert.True(l.Face(l.Ann1.Id).SavedForLater && l.Face(l.Ann2.Id).SavedForLater));
    }

    [Fact]
    public async Task Delete_cancelled_on_an_unselected_person_leaves_them_out_of_the_next_delete_on_the_people_screen()
    {
        using var l = await FaceLibrary.Create();
        var commands = l.App.Resolve<ICommandManagerService>();
        Assert.True(await Step(() => commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Ann1.Id }, "Ann"))));
        Assert.True(await Step(() => commands.Execute(new AssociateFacesToPersonCommand(new[] { l.Bob.Id }, "Bob"))));
        await l.App.Resolve<INordetiaNavigationService>().NavigateToWorkspace(typeof(PeopleViewModel));
        var screen = l.App.Views.Showing<PeopleViewModel>();
        Assert.True(await CoreContainer.WaitUntil(() => screen.FaceGalleryItemViewModels.Count == 2));
        var tiles = screen.FaceGalleryItemViewModels.Cast<PeopleFaceGalleryItemViewModel>().ToList();
        var (ann, bob) = (tiles.Single(t => t.Person.Name == "Ann"), tiles.Single(t => t.Person.Name == "Bob"));

        // Delete from Bob's menu while nothing is selected, cancelled; then Ann is Ctrl+clicked and deleted.
        l.App.Dialogs.Answer = DialogResult.Cancel;
        bob.DeleteFacesCommand.Execute();
        ann.ToggleSelectionCommand.Execute();
        l.App.Dialogs.Answer = DialogResult.No;
        ann.DeleteFacesCommand.Execute();

        Assert.True(await CoreContainer.WaitUntil(() => !commands.IsBusy && l.Face(l.Ann1.Id).PersonId == null));
        Assert.Equal("Bob", l.Face(l.Bob.Id).Person?.Name);
    }
}
