using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Repository.Models;
using Nordetia.Core.Models;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// Person groups, their members, auto-naming and colors.
    /// </summary>
    public interface IPersonGroupService : IEntityService<PersonGroup>
    {
        Task<PersonGroup> GetByNameAsync(string name);
        /// <summary>
        /// excludeGroupId leaves one group out, so renaming a group to its own name does not clash.
        /// </summary>
        Task<bool> NameConflictsAsync(string name, long? excludeGroupId = null);
        TrackedPersonGroup CreateTrackedPersonGroup(PersonGroup group);

        /// <summary>
        /// Adds the specified people to the specified group (idempotent — already-existing
        /// member rows are left unchanged).
        /// </summary>
        Task AddMembersAsync(long groupId, IEnumerable<long> personIds);

        /// <summary>
        /// Removes the specified people from the specified group.
        /// </summary>
        Task RemoveMembersAsync(long groupId, IEnumerable<long> personIds);

        /// <summary>
        /// Loads the group (or fails with ApplicationException) along with its *current*
        /// (non-deleted) member Person rows, so that the ApplyTagToClipboard UI can show
        /// live member names in the added-person prompt. Returns the same group instance
        /// used by the INordetiaDataProviderService when available, otherwise re-queries the DB.
        /// </summary>
        Task<PersonGroup> LoadGroupWithCurrentMembersAsync(long groupId);

        /// <summary>
        /// Reassigns existing PersonGroupMembership rows from one set of Person ids to another.
        /// Memberships whose destination pair already exists are deleted (dedupe). Used by the
        /// Find Duplicate People screen when merging two non-group duplicates so that group
        /// memberships are not silently lost to the cascade-delete on the losing person.
        /// No-op when the collections are null/empty or the destination is 0.
        /// </summary>
        Task TransferMembershipsAsync(IEnumerable<long> sourcePersonIds, long destinationPersonId);

        /// <summary>
        /// Generates the next auto-named unknown person within a group: "{groupName} {NNN}"
        /// with the suffix incremented by 1 from the highest existing auto-name in that group.
        /// Returns the bare group name when no auto-names exist yet.
        /// </summary>
        Task<string> GetNextAutoPersonNameAsync(string groupName);

        /// <summary>
        /// Picks the palette swatch with greatest hue separation from the rest of the user's
        /// existing groups, round-robin'ing through the full palette once in use.
        /// </summary>
        Task<int> GetNextColorIndexAsync();

        /// <summary>
        /// Creates a NEW PersonGroup without persisting it. The caller is responsible for
        /// saving via IPersonGroupService.AddAsync (or via the parent ViewModel's pending-save
        /// pattern in the CRUD UI). Surfaced here, rather than calling the private
        /// CreateTrackedPersonGroup directly from ViewModels, so that domain knowledge about
        /// the group entity factory stays within the entity service.
        /// </summary>
        PersonGroup CreateGroup(string name, long? thumbnailId = null, int colorIndex = 0);
    }
}
