/*
 * Manages person groups on top of a generic entity service: name lookups and conflict checks,
 * membership changes, auto-naming, palette colors and new-group defaults. The read-only queries
 * open their own scope through ExecuteInReadOnlyDbContextScopeAsync. The membership and color
 * methods use GetAmbientDbContext instead, so they need a scope opened by the caller. Their Add
 * and RemoveRange calls only stage changes, which that scope must save. Names are compared after
 * trimming and lowercasing, so " Family " and "family" count as the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Zejji.Entity;
using Nordetia.Core.Models;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Entities
{
    public class PersonGroupService : GenericEntityService<PersonGroup, NordetiaDataContext>, IPersonGroupService
    {
        public PersonGroupService(IDbContextScopeFactory dbContextScopeFactory,
                                  IAmbientDbContextLocator ambientDbContextLocator)
            : base(dbContextScopeFactory, ambientDbContextLocator, "PersonGroupService")
        {
        }

        public Task<PersonGroup> GetByNameAsync(string name)
        {
            // A blank name returns null without touching the database.
            if (string.IsNullOrWhiteSpace(name))
                return Task.FromResult<PersonGroup>(null);

            var nameLower = name.Trim().ToLower();
            return ExecuteInReadOnlyDbContextScopeAsync(async db =>
                await db.PersonGroups.Include(g => g.Members)
                                     .FirstOrDefaultAsync(g => g.Name.ToLower() == nameLower));
        }

        /// <summary>
        /// Groups and persons that are identified share one name space. A name is taken
        /// if any non-excluded group has it, or any identified person has it.
        /// </summary>
        public Task<bool> NameConflictsAsync(string name, long? excludeGroupId = null)
        {
            // A blank name is reported as a conflict, so a caller that checks this before saving
            // will not accept an empty group name.
            if (string.IsNullOrWhiteSpace(name))
                return Task.FromResult(true);

            var nameLower = name.Trim().ToLower();
            return ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                var groupExists = await db.PersonGroups.AnyAsync(g =>
                    g.Name.ToLower() == nameLower &&
                    (!excludeGroupId.HasValue || g.Id != excludeGroupId.Value));
                // The group check runs first and returns early, so the people query only runs when
                // no group matched.
                if (groupExists)
                    return true;

                return await db.People.AnyAsync(p =>
                    p.IdentificationStatus == PersonIdentificationStatus.Identified &&
                    p.Name != null && p.Name.ToLower() == nameLower);
            });
        }

        public TrackedPersonGroup CreateTrackedPersonGroup(PersonGroup group)
        {
            return TrackedPersonGroup.FromPersonGroup(group);
        }

        public async Task AddMembersAsync(long groupId, IEnumerable<long> personIds)
        {
            // A null id list is a no-op. An empty list still runs the query for existing members
            // but adds nothing.
            if (personIds == null) return;

            var db = GetAmbientDbContext();
            var existing = await db.PersonGroupMembers.Where(m => m.PersonGroupId == groupId)
                                                      .Select(m => m.PersonId).ToListAsync();
            var existingSet = new HashSet<long>(existing);
            // Input is deduplicated and checked against current members, so no pair is added
            // twice. With existing {1,2} and input [2,3,3], only person 3 gets a new row.
            foreach (var personId in personIds.Distinct())
            {
                if (existingSet.Contains(personId)) continue;
                db.PersonGroupMembers.Add(new PersonGroupMember
                {
                    PersonGroupId = groupId,
                    PersonId = personId
                });
            }
        }

        public async Task RemoveMembersAsync(long groupId, IEnumerable<long> personIds)
        {
            if (personIds == null) return;
            // The ids are materialized once so the Contains in the query uses a fixed list. Ids
            // that are not members of the group are ignored.
            var ids = personIds.ToList();

            var db = GetAmbientDbContext();
            var members = await db.PersonGroupMembers.Where(m =>
                m.PersonGroupId == groupId && ids.Contains(m.PersonId)).ToListAsync();
            db.PersonGroupMembers.RemoveRange(members);
        }

        public async Task<PersonGroup> LoadGroupWithCurrentMembersAsync(long groupId)
        {
            var db = GetAmbientDbContext();
            // AsNoTracking returns a detached group, so edits to it or to the members built below
            // are not tracked by the ambient context.
            var group = await db.PersonGroups.AsNoTracking().FirstOrDefaultAsync(g => g.Id == groupId);
            if (group == null)
                return null;

            // Project member identities only — no group-member-with-person relationship navigation.
            var memberIds = await db.PersonGroupMembers.AsNoTracking()
                                    .Where(m => m.PersonGroupId == groupId)
                                    .Select(m => m.PersonId).ToListAsync();
            // The member rows carry only the two ids, and no Person is attached, so the caller
            // must not expect person data on them.
            group.Members = memberIds.Select(id => new PersonGroupMember
            {
                PersonGroupId = groupId,
                PersonId = id
            }).ToList();
            return group;
        }

        public async Task TransferMembershipsAsync(IEnumerable<long> sourcePersonIds, long destinationPersonId)
        {
            // The destination is removed from the sources so it is not copied onto itself.
            // Duplicates are removed so each source is read once.
            var sourceIds = sourcePersonIds?.Distinct()
                                            .Where(id => id != destinationPersonId)
                                            .ToList();
            if (sourceIds == null || sourceIds.Count == 0)
                return;

            var db = GetAmbientDbContext();
            // The source memberships are only read and left in place. This method adds rows for
            // the destination and removes nothing.
            var sourceMembers = await db.PersonGroupMembers
                .Where(m => sourceIds.Contains(m.PersonId)).ToListAsync();
            var destGroupIds = new HashSet<long>(
                await db.PersonGroupMembers.Where(m => m.PersonId == destinationPersonId)
                                           .Select(m => m.PersonGroupId).ToListAsync());

            foreach (var member in sourceMembers)
            {
                if (destGroupIds.Contains(member.PersonGroupId))
                    continue;
                db.PersonGroupMembers.Add(new PersonGroupMember
                {
                    PersonGroupId = member.PersonGroupId,
                    PersonId = destinationPersonId
                });
                // Recording the group after adding it stops two sources in the same group from
                // creating two rows. For example, if A is in groups 1 and 2, B in 2 and 3, and the
                // destination already in 3, rows are added for 1 and 2 only.
                destGroupIds.Add(member.PersonGroupId);
            }
        }

        public Task<string> GetNextAutoPersonNameAsync(string groupName)
        {
            var prefix = PersonGroupNaming.ToPersonNamePrefix(groupName);
            return ExecuteInReadOnlyDbContextScopeAsync(async db =>
            {
                var names = await db.People
                    .Where(p => p.Name != null && p.Name.ToLower().StartsWith(prefix.ToLower()))
                    .Select(p => p.Name)
                    .ToListAsync();
                return PersonGroupNaming.NextPersonName(groupName, names);
            });
        }

        /// <summary>
        /// Palette index for a new group. Colors cycle in creation order, so the
        /// next color follows the most recently created group.
        /// </summary>
        public async Task<int> GetNextColorIndexAsync()
        {
            var db = GetAmbientDbContext();
            // The newest group is found by CreateDate, with ties broken by the higher Id. The
            // nullable projection makes an empty table yield null instead of 0.
            var last = await db.PersonGroups.OrderByDescending(g => g.CreateDate).ThenByDescending(g => g.Id)
                               .Select(g => (int?)g.ColorIndex).FirstOrDefaultAsync();
            // With no groups the palette starts at index 0. Otherwise the index after the last
            // group's color is taken from PersonGroupPalette.Next.
            return last.HasValue ? PersonGroupPalette.Next(last.Value) : 0;
        }

        public PersonGroup CreateGroup(string name, long? thumbnailId = null, int colorIndex = 0)
        {
            // The group is only built here and is neither added nor saved. A null name stays null,
            // and the color index passes through PersonGroupPalette.Normalize.
            return new PersonGroup
            {
                Name = name?.Trim(),
                CreateDate = DateTime.Now,
                ThumbnailId = thumbnailId,
                ColorIndex = PersonGroupPalette.Normalize(colorIndex)
            };
        }
    }
}
