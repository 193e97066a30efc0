using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Commands.Entity
{
    /// <summary>
    /// Removes a set of people from a person group. The partner command to
    /// <see cref="AddPeopleToGroupCommand"/> and undoable as a unit: undoing it
    /// re-attaches the people it removed.
    /// </summary>
    public class RemovePeopleFromGroupCommand : UndoableCommand
    {
        /// <summary>
        /// personIds is never null; the constructor turns null into an empty array.
        /// </summary>
        private readonly long groupId;
        private readonly long[] personIds;
        private long[] removedIds = new long[0];

        public RemovePeopleFromGroupCommand(long groupId, long[] personIds)
        {
            this.groupId = groupId;
            this.personIds = personIds ?? new long[0];
        }

        public override Task<bool> CanUndo() => Task.FromResult(true);

        public override async Task Execute()
        {
            // With nothing to remove, nothing is saved or published.
            if (personIds.Length == 0) return;

            var groupService = MvvmCross.Mvx.IoCProvider.Resolve<IPersonGroupService>();
            var tracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (IDbContextScope scope = DbContextScopeFactory.Create())
            {
                // Only the ids that are members now are recorded, so Undo adds back no one who
                // was not. Changes are saved before the group is reloaded so that the reload
                // reflects the reduced membership.
                var before = await groupService.LoadGroupWithCurrentMembersAsync(groupId);
                removedIds = personIds.Where(id => before != null && before.Members.Any(m => m.PersonId == id)).ToArray();
                await groupService.RemoveMembersAsync(groupId, personIds);
                await scope.SaveChangesAsync();

                // Load the group *after* the cascade so the tracker's deep clone reflects the
                // remaining membership, and ReplaceModified swaps the stored entry from
                // “everyone” to the reduced set.
                var group = await groupService.LoadGroupWithCurrentMembersAsync(groupId);
                if (group != null) tracker.AddModifiedGroup(group);
            }

            // After publishing, the tracker is reset so these changes are not published again by a
            // later command.
            await tracker.PublishChangesToDataProvider();
            tracker.ResetChanges();
        }

        public override Task Redo() => Execute();

        public override async Task Undo()
        {
            var groupService = MvvmCross.Mvx.IoCProvider.Resolve<IPersonGroupService>();
            var tracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (IDbContextScope scope = DbContextScopeFactory.Create())
            {
                // Undo adds back only the ids Execute removed, so non-members stay out.
                await groupService.AddMembersAsync(groupId, removedIds);
                await scope.SaveChangesAsync();

                var group = await groupService.LoadGroupWithCurrentMembersAsync(groupId);
                if (group != null) tracker.AddModifiedGroup(group);
            }

            await tracker.PublishChangesToDataProvider();
            tracker.ResetChanges();
        }
    }
}
