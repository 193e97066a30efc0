using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.People
{
    /// <summary>
    /// Add people to a group (undo removes them)
    /// </summary>
    public class AddPeopleToGroupCommand : UndoableCommand
    {
        private readonly long groupId;
        private readonly long[] personIds;
        private long[] addedIds = new long[0];

        public AddPeopleToGroupCommand(long groupId, long[] personIds)
        {
            this.groupId = groupId;
            // A null list becomes empty so Execute and Undo can use it without null checks.
            this.personIds = personIds ?? new long[0];
        }

        /// <summary>
        /// Undo removes only the person ids Execute added to this group, so it does not depend on
        /// later changes elsewhere.
        /// </summary>
        public override Task<bool> CanUndo()
        {
            // Undo only removes the specific memberships we added, so it stays valid.
            return Task.FromResult(true);
        }

        public override async Task Execute()
        {
            // With no people there is nothing to add and nothing is published.
            if (personIds.Length == 0)
                return;

            var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
            var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var scope = DbContextScopeFactory.Create())
            {
                // Only the ids that are not members yet are recorded, so Undo leaves earlier
                // members in the group.
                var before = await groupService.LoadGroupWithCurrentMembersAsync(groupId);
                addedIds = personIds.Where(id => before == null || !before.Members.Any(m => m.PersonId == id)).ToArray();
                await groupService.AddMembersAsync(groupId, personIds);
                // Changes are saved before reloading so the reloaded group reflects the new
                // memberships.
                await scope.SaveChangesAsync();

                var updatedGroup = await groupService.LoadGroupWithCurrentMembersAsync(groupId);

                if (updatedGroup != null)
                {
                    tracker.AddModifiedGroup(updatedGroup);
                }
            }

            // Publishing happens after the scope is disposed, so listeners see only committed
            // data; the tracker is reset afterwards so these changes are not published again.
            await tracker.PublishChangesToDataProvider();
            tracker.ResetChanges();
        }

        public override Task Redo()
        {
            // Redo repeats the same add with the same ids.
            return Execute();
        }

        public override async Task Undo()
        {
            var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
            var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var scope = DbContextScopeFactory.Create())
            {
                // Removes only the ids Execute added, not any that were already members before.
                await groupService.RemoveMembersAsync(groupId, addedIds);
                await scope.SaveChangesAsync();

                var updatedGroup = await groupService.LoadGroupWithCurrentMembersAsync(groupId);

                if (updatedGroup != null)
                {
                    tracker.AddModifiedGroup(updatedGroup);
                }
            }

            await tracker.PublishChangesToDataProvider();
            tracker.ResetChanges();
        }
    }
}
