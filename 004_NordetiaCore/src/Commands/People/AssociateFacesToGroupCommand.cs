/*
 * Creates a new person named automatically from a group's name and assigns the given faces to that
 * person through an inner AssociateFacesToPersonCommand. It then adds the person to the group and
 * publishes the change through the entity change tracker. Execute records the inner command and
 * the created person's id. Undo reverses the inner command, then removes that person from the
 * group only when an id was recorded. Redo clears this state and runs Execute again, so the auto
 * name is requested anew.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using NLog;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands.People
{
    /// <summary>
    /// Associate faces to a new person auto-named from the group, then add them to the group (undo removes)
    /// </summary>
    public class AssociateFacesToGroupCommand : UndoableCommand
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        private readonly long[] faceIds;
        private readonly long groupId;
        /// <summary>
        /// Set only once Execute gets past the group lookup; Undo checks it for null, so an Execute
        /// that stopped early undoes nothing here.
        /// </summary>
        private AssociateFacesToPersonCommand innerCommand;
        private string createdPersonName;
        /// <summary>
        /// Stays 0 when the group or the created person was not found, and Undo then skips removing
        /// the group membership.
        /// </summary>
        private long createdPersonId;

        public AssociateFacesToGroupCommand(long[] faceIds, long groupId)
        {
            this.faceIds = faceIds ?? new long[0];
            this.groupId = groupId;
        }

        public override Task<bool> CanUndo()
        {
            return Task.FromResult(true);
        }

        public override async Task Execute()
        {
            // With no faces nothing is recorded, so a later Undo does nothing.
            if (!faceIds.Any())
                return;

            var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
            var peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            PersonGroup group;
            using (DbContextScopeFactory.CreateReadOnly())
            {
                group = await groupService.GetQueryable()
                    .Include(g => g.Members)
                    .FirstOrDefaultAsync(g => g.Id == groupId);
            }

            if (group == null)
            {
                logger.Warn("AssociateFacesToGroupCommand: group {0} not found", groupId);
                return;
            }

            createdPersonName = await groupService.GetNextAutoPersonNameAsync(group.Name);
            logger.Debug("AssociateFacesToGroupCommand: group={0}, person={1}", group.Name, createdPersonName);

            innerCommand = new AssociateFacesToPersonCommand(faceIds, createdPersonName);
            await innerCommand.Execute();

            // The inner command's monitored faces and subjects are carried over to this command,
            // and the new person's name is added as a subject as well.
            AddExternalFacesToMonitorList(innerCommand.GetExternalFaceIdsToMonitor());
            AddSubjectsToMonitorList(innerCommand.GetSubjectsToMonitor());
            if (!string.IsNullOrEmpty(createdPersonName))
                AddSubjectsToMonitorList(new[] { createdPersonName });

            // The person is found by the generated name, since the inner command is given only a
            // name. If the lookup fails, the inner command stays recorded for Undo but no
            // membership is added.
            var person = await peopleService.GetPersonWithNameAsync(createdPersonName);

            if (person == null)
            {
                logger.Warn("AssociateFacesToGroupCommand: person '{0}' was not created", createdPersonName);
                return;
            }

            createdPersonId = person.Id;

            using (var scope = DbContextScopeFactory.Create())
            {
                await groupService.AddMembersAsync(groupId, new[] { createdPersonId });
                await scope.SaveChangesAsync();

                // The group is reloaded after saving so the tracker receives its current members.
                var updated = await groupService.GetQueryable()
                    .Include(g => g.Members)
                    .FirstOrDefaultAsync(g => g.Id == groupId);

                if (updated != null)
                {
                    tracker.AddModifiedGroup(updated);
                }
            }

            await tracker.PublishChangesToDataProvider();
            tracker.ResetChanges();
        }

        public override Task Redo()
        {
            innerCommand = null;
            createdPersonName = null;
            createdPersonId = 0;
            return Execute();
        }

        public override async Task Undo()
        {
            // The inner command is undone even when createdPersonId is 0, for example after a
            // failed person lookup.
            if (innerCommand != null)
                await innerCommand.Undo();

            if (createdPersonId <= 0)
                return;

            var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
            var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

            using (var scope = DbContextScopeFactory.Create())
            {
                await groupService.RemoveMembersAsync(groupId, new[] { createdPersonId });
                await scope.SaveChangesAsync();

                var updated = await groupService.GetQueryable()
                    .Include(g => g.Members)
                    .FirstOrDefaultAsync(g => g.Id == groupId);

                if (updated != null)
                {
                    tracker.AddModifiedGroup(updated);
                }
            }

            await tracker.PublishChangesToDataProvider();
            tracker.ResetChanges();
        }
    }
}
