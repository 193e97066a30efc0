using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Models;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Commands.Entity
{
    /// <summary>
    /// Renames a person group. The rename is undoable as a unit: besides the group's name,
    /// any self-created participants still carrying the outgoing group name in their auto name are
    /// renamed in step — e.g. "Family-1" becomes "Team-1" — so they keep following it.
    ///
    /// Only those auto-named participants are touched. One that already has a real name (a face
    /// was merged onto them), or any that was never auto-named from this group's prefix, is left
    /// alone, matching the modals that also drive this rename.
    /// </summary>
    public class RenamePersonGroupCommand : UndoableCommand
    {
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly long groupId;
        private readonly string newName;

        /// <summary>
        /// The group's name before the rename, captured during Execute so Undo/Redo can restore it
        /// safely even if a redo executes before the original has ever been undone.
        /// </summary>
        private string previousName;

        /// <summary>
        /// The per-face rename commands applied to the members, oldest first. Undo runs them in
        /// reverse so every member ends up back under the name it had before the group was renamed.
        /// </summary>
        private readonly List<ChangePersonNameCommand> memberRenameCommands = new List<ChangePersonNameCommand>();

        public RenamePersonGroupCommand(long groupId, string newName)
        {
            this.groupId = groupId;
            // The name is trimmed once here. Null, empty or whitespace names make Execute do
            // nothing at all.
            this.newName = newName?.Trim();
        }

        public override Task<bool> CanUndo() => Task.FromResult(true);

        public override async Task Execute()
        {
            if (string.IsNullOrWhiteSpace(newName)) return;

            memberRenameCommands.Clear();

            var groupService = MvvmCross.Mvx.IoCProvider.Resolve<IPersonGroupService>();
            var tracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            // Auto-created members still carrying the outgoing group name, as (Id, current name,
            // index). Collected while the rename is saved, then renamed from the tracked data
            // provider — the same UI path as ChangePersonNameCommand — once the group is renamed.
            var autoMembers = new List<(long Id, string Name, int Index)>();

            using (IDbContextScope scope = DbContextScopeFactory.Create())
            {
                // A conflicting name aborts the command before anything is changed or captured.
                if (await groupService.NameConflictsAsync(newName, groupId))
                {
                    logger.Warn("RenamePersonGroupCommand: name '{0}' already exists", newName);
                    return;
                }

                var group = await groupService.GetQueryable()
                    .Include(g => g.Members)
                    .ThenInclude(m => m.Person)
                    .FirstOrDefaultAsync(g => g.Id == groupId);
                if (group == null) return;

                previousName = group.Name;
                // Renaming to the identical name does nothing. previousName is still captured, so
                // a later Undo simply writes the same name back.
                if (string.Equals(previousName, newName, System.StringComparison.Ordinal)) return;

                // Only members whose name is the auto-created form of the outgoing group name
                // (exactly, or with a case-suffix index) are renamed along with the group and those
                // that never auto-named (a real merged name, or no group in the name at all) are
                // left untouched.
                if (group.Members != null)
                {
                    foreach (var member in group.Members)
                    {
                        var person = member.Person;
                        if (person == null || string.IsNullOrEmpty(person.Name)) continue;

                        // Auto-named members are gathered against the old name before group.Name
                        // is overwritten, since after the rename they would no longer match.
                        if (PersonGroupNaming.TryGetAutoPersonIndex(person.Name, previousName, out var index))
                        {
                            autoMembers.Add((person.Id, person.Name, index));
                        }
                    }
                }

                group.Name = newName;
                await groupService.UpdateAsync(group, immediateCommit: false);
                await scope.SaveChangesAsync();

                // Flag the group so publishing routes it to PersonGroups->Modified; the tracker's
                // deep clone then carries the renamed name to NordetiaDataProvider.Groups.
                tracker.AddModifiedGroup(group);
            }

            // Publish the group rename first so the freshly renamed member names can be renamed
            // from the tracked data provider.
            await tracker.PublishChangesToDataProvider();
            // The tracker is reset so that the member renames which follow start from a clean set
            // of changes.
            tracker.ResetChanges();

            await RenameAutoCreatedMembers(autoMembers);
        }

        public override Task Redo()
        {
            // Redo re-captures previousName from the database instead of trusting a stale value.
            previousName = null;
            memberRenameCommands.Clear();
            return Execute();
        }

        public override async Task Undo()
        {
            // Undo the member renames first (last-to-undo guarantee the group is examined for
            // auto names while it still carries the new group name), then put the group back.
            for (int i = memberRenameCommands.Count - 1; i >= 0; i--)
            {
                await memberRenameCommands[i].Undo();
            }
            memberRenameCommands.Clear();

            // previousName is only set once Execute has found the group. If it never was, the
            // group's name is left unchanged.
            if (string.IsNullOrEmpty(previousName)) return;

            var groupService = MvvmCross.Mvx.IoCProvider.Resolve<IPersonGroupService>();
            var tracker = MvvmCross.Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (IDbContextScope scope = DbContextScopeFactory.Create())
            {
                var group = await groupService.GetQueryable()
                    .Include(g => g.Members)
                    .FirstOrDefaultAsync(g => g.Id == groupId);
                if (group == null) return;

                group.Name = previousName;
                await groupService.UpdateAsync(group, immediateCommit: false);
                await scope.SaveChangesAsync();

                tracker.AddModifiedGroup(group);
            }

            await tracker.PublishChangesToDataProvider();
            tracker.ResetChanges();
        }

        /// <summary>
        /// Renames the auto-created members that still carry the outgoing group name
        /// ("Family-1" -&gt; "Team-1"), lowest index first so any target already on screen is freed
        /// up before a follower takes it. Driven from the tracked data provider — the same path the
        /// People view uses — so each member's face thumbnails and image metadata are updated as
        /// well as its name. Only the auto-named members gathered before the rename are passed in.
        /// </summary>
        private async Task RenameAutoCreatedMembers(List<(long Id, string Name, int Index)> autoMembers)
        {
            if (autoMembers.Count == 0) return;

            var dataProvider = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaDataProviderService>();
            // Names are compared case-insensitively, so "team-1" and "Team-1" count as the same
            // taken name.
            var takenNames = new HashSet<string>(
                dataProvider.People.Values.Where(p => !string.IsNullOrEmpty(p.Name)).Select(p => p.Name),
                System.StringComparer.OrdinalIgnoreCase);

            // Members are processed in ascending index order, so a lower slot is freed before a
            // higher member might need it.
            foreach (var member in autoMembers.OrderBy(m => m.Index))
            {
                // Free up this member's own name first so it can be reused by a member that counts up.
                takenNames.Remove(member.Name);

                // Keep its case-suffix: "Family-2" -> "Team-2"; bare "Family" -> "Team".
                string target = PersonGroupNaming.FormatAutoPersonName(newName, member.Index);

                // Skip past any taken name so this command never hits its own collision guard.
                if (takenNames.Contains(target))
                {
                    // If the preferred name is taken, the next free name is used instead, so a
                    // member can end up with a different index from the one it had.
                    target = PersonGroupNaming.NextPersonName(newName, takenNames);
                }
                // The chosen target is reserved straight away so that later members cannot pick
                // it.
                takenNames.Add(target);

                // A member whose target equals its current name is skipped, so no command is
                // recorded for it and Undo has nothing to reverse.
                if (string.Equals(member.Name, target, System.StringComparison.Ordinal)) continue;

                logger.Debug("RenamePersonGroupCommand: renaming member '{0}' -> '{1}'", member.Name, target);

                var renameCommand = new ChangePersonNameCommand(member.Id, target);
                await renameCommand.Execute();
                // A command is recorded only after it has executed, which lets Undo replay exactly
                // the renames that were applied.
                memberRenameCommands.Add(renameCommand);

                AddExternalFacesToMonitorList(renameCommand.GetExternalFaceIdsToMonitor());
                AddSubjectsToMonitorList(renameCommand.GetSubjectsToMonitor());
                // Both the old and the new subject names are monitored, because the face service
                // knows the member by one and then by the other.
                AddSubjectsToMonitorList(new[] { member.Name, target });
            }
        }
    }
}
