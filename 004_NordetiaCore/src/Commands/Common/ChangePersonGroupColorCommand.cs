/*
 * Sets a person group's color index and can restore it, publishing the reloaded group with its
 * current members through the change tracker after each save. The first Execute that finds the
 * group captures its original color exactly once, so Redo, which reruns Execute, cannot replace
 * the saved original with the new color.
 */
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;

namespace Nordetia.Core.Commands.Common;

public class ChangePersonGroupColorCommand : UndoableCommand
{
    private readonly long groupId;
    private readonly int newColorIndex;
    private int previousColorIndex;
    /// <summary>
    /// Becomes true on the first Execute that finds the group; until then Undo returns without
    /// doing anything.
    /// </summary>
    private bool capturedPrevious;

    public ChangePersonGroupColorCommand(long groupId, int newColorIndex)
    {
        this.groupId = groupId;
        // Normalized once here, so both the equality check in Execute and the stored value use the
        // normalized index.
        this.newColorIndex = PersonGroupPalette.Normalize(newColorIndex);
    }

    public override Task<bool> CanUndo() => Task.FromResult(true);

    public override async Task Execute()
    {
        var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
        var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

        using (var scope = DbContextScopeFactory.Create())
        {
            var group = await groupService.FindAsync(groupId);
            if (group == null) return;

            if (!capturedPrevious)
            {
                previousColorIndex = group.ColorIndex;
                capturedPrevious = true;
            }

            // Returning here skips the save and the publish when the color is unchanged, although
            // previousColorIndex has still been captured.
            if (group.ColorIndex == newColorIndex) return;

            group.ColorIndex = newColorIndex;
            await groupService.UpdateAsync(group);
            await scope.SaveChangesAsync();

            // The group is reloaded together with its current members for publishing, rather than
            // reusing the edited entity.
            var published = await groupService.LoadGroupWithCurrentMembersAsync(groupId);
            if (published != null) tracker.AddModifiedGroup(published);
        }

        await tracker.PublishChangesToDataProvider();
        // Cleared after publishing so the next command starts from an empty tracker.
        tracker.ResetChanges();
    }

    public override Task Redo() => Execute();

    public override async Task Undo()
    {
        if (!capturedPrevious) return;

        var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
        var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

        using (var scope = DbContextScopeFactory.Create())
        {
            var group = await groupService.FindAsync(groupId);
            if (group == null) return;

            // Unlike Execute, Undo saves and publishes even when the stored color already equals
            // previousColorIndex.
            group.ColorIndex = previousColorIndex;
            await groupService.UpdateAsync(group);
            await scope.SaveChangesAsync();

            var published = await groupService.LoadGroupWithCurrentMembersAsync(groupId);
            if (published != null) tracker.AddModifiedGroup(published);
        }

        await tracker.PublishChangesToDataProvider();
        tracker.ResetChanges();
    }
}
