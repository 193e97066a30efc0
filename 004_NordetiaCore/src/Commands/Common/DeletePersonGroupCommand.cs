/*
 * Deletes a person group inside one database scope and first keeps a detached copy of its name,
 * creation date, thumbnail and member links so that Undo can rebuild it. Execute and Undo each
 * resolve the group service and change tracker, save the scope, then publish the tracked changes
 * and reset the tracker. Undo inserts a new group and stores its generated id in groupId, so a
 * later Redo deletes the recreated row. Redo clears the copy and runs Execute again.
 */
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using Nordetia.Repository.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Zejji.Entity;

namespace Nordetia.Core.Commands.Common
{
	public class DeletePersonGroupCommand : UndoableCommand
	{
		private long groupId;
		private PersonGroup? snapshot;

		public DeletePersonGroupCommand(long groupId)
		{
			this.groupId = groupId;
		}

		public override Task<bool> CanUndo() => Task.FromResult(true);

		public override async Task Execute()
		{
			var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
			var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

			using (IDbContextScope scope = DbContextScopeFactory.Create())
			{
				var group = await groupService.GetQueryable()
					.Include(g => g.Members)
					.FirstOrDefaultAsync(g => g.Id == groupId);

				// When no group has this id, snapshot stays null, so a following Undo does
				// nothing.
				if (group == null) return;

				// Snapshot details AND member relations prior to deletion
				snapshot = new PersonGroup
				{
					Id = group.Id,
					Name = group.Name,
					CreateDate = group.CreateDate,
					ThumbnailId = group.ThumbnailId,
					Members = group.Members.Select(m => new PersonGroupMember
					{
						PersonGroupId = m.PersonGroupId,
						PersonId = m.PersonId
					}).ToList()
				};

				// The delete is only staged here; the single scope save below commits it together
				// with the tracker update.
				await groupService.DeleteAsync(group, immediateCommit: false);
				tracker.DeleteGroup(group);
				await scope.SaveChangesAsync();
			}

			await tracker.PublishChangesToDataProvider();
			tracker.ResetChanges();
		}

		public override Task Redo()
		{
			snapshot = null;
			return Execute();
		}

		public override async Task Undo()
		{
			if (snapshot == null) return;

			var groupService = Mvx.IoCProvider.Resolve<IPersonGroupService>();
			var tracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();

			using (IDbContextScope scope = DbContextScopeFactory.Create())
			{
				// The restored group gets a new Id from the database; the snapshot Id is not
				// reused. The command keeps the new Id for Redo, but anything else holding the old
				// Id will not find it.
				var restored = new PersonGroup
				{
					Name = snapshot.Name,
					CreateDate = snapshot.CreateDate,
					ThumbnailId = snapshot.ThumbnailId
				};

				await groupService.AddAsync(restored, immediateCommit: false);
				// This first save gives restored its database-generated Id, which the member rows
				// need before they can be added.
				await scope.SaveChangesAsync();
				groupId = restored.Id;

				// Restore group memberships
				if (snapshot.Members != null && snapshot.Members.Count > 0)
				{
					await groupService.AddMembersAsync(restored.Id, snapshot.Members.Select(m => m.PersonId));
				}
				await scope.SaveChangesAsync();

				// The group is reloaded with its members so the tracker receives the stored member
				// rows and not the bare restored object.
				var loaded = await groupService.GetQueryable()
					.Include(g => g.Members)
					.FirstAsync(g => g.Id == restored.Id);

				tracker.AddNewGroup(loaded);
			}

			await tracker.PublishChangesToDataProvider();
			tracker.ResetChanges();
		}
	}
}
