/*
 * Creates a new person group with a trimmed name and the next color index, and can delete it
 * again. Execute stops without any change when the name is blank or conflicts with an existing
 * group. Otherwise it saves the group, keeps its id and publishes it, and Undo deletes the group
 * by that stored id.
 */
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.Common;

public class CreatePersonGroupCommand : UndoableCommand
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();
    private readonly string name;
    /// <summary>
    /// Zero until Execute saves a group; Undo treats any value of zero or less as nothing created.
    /// </summary>
    private long createdGroupId;

    public CreatePersonGroupCommand(string name)
    {
        // Trimmed once, e.g. "  Family " becomes "Family"; null stays null.
        this.name = name?.Trim();
    }

    public override Task<bool> CanUndo() => Task.FromResult(true);

    public override async Task Execute()
    {
        // The blank check happens here rather than in the constructor, so a blank name yields a
        // command whose Execute does nothing.
        if (string.IsNullOrWhiteSpace(name)) return;

        var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
        var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

        using (var scope = DbContextScopeFactory.Create())
        {
            if (await groupService.NameConflictsAsync(name))
            {
                logger.Warn("CreatePersonGroupCommand: name '{0}' already exists", name);
                return;
            }

            int colorIndex = await groupService.GetNextColorIndexAsync();
            var group = groupService.CreateGroup(name, colorIndex: colorIndex);
            await groupService.AddAsync(group);
            await scope.SaveChangesAsync();
            // Read after saving so Undo can find the stored group.
            createdGroupId = group.Id;

            tracker.AddNewGroup(group);
        }

        await tracker.PublishChangesToDataProvider();
        // Cleared after publishing so the next command starts from an empty tracker.
        tracker.ResetChanges();
    }

    /// <summary>
    /// Redo reruns the whole creation, including the name-conflict check, and createdGroupId takes
    /// the id of the newly saved group.
    /// </summary>
    public override Task Redo() => Execute();

    public override async Task Undo()
    {
        // Returns here if Undo runs before a successful Execute, or after the name was rejected.
        if (createdGroupId <= 0) return;

        var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
        var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

        using (var scope = DbContextScopeFactory.Create())
        {
            var group = await groupService.FindAsync(createdGroupId);
            // If the group is already gone, nothing is deleted or saved, but the tracker is still
            // published and reset.
            if (group != null)
            {
                await groupService.DeleteAsync(group);
                tracker.DeleteGroup(group);
                await scope.SaveChangesAsync();
            }
        }

        await tracker.PublishChangesToDataProvider();
        tracker.ResetChanges();
    }
}
