using System;
using System.Collections.Generic;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Models
{
    /// <summary>
    /// Group record for the core layer. Members are held as a set of person ids, so adding the same
    /// person twice leaves a single entry.
    /// </summary>
    public class TrackedPersonGroup : IKeyedEntity<long>
    {
        public long Key { get { return Id; } }

        public long Id { get; set; }
        public string Name { get; set; }
        public DateTime CreateDate { get; set; }
        public long? ThumbnailId { get; set; }

        /// <summary>
        /// Index into PersonGroupPalette.Hex, the fixed predetermined palette for person groups.
        /// </summary>
        public int ColorIndex { get; set; }

        /// <summary>
        /// Set of member PersonIds (clusters assigned to this group), filled from the group's member rows -
        /// not a Repository.Models.Person reference, so TrackedPersonGroup stays self-contained.
        /// </summary>
        public HashSet<long> MemberPersonIds { get; set; } = new HashSet<long>();

        /// <summary>
        /// A null set counts as zero members instead of throwing.
        /// </summary>
        public int MemberCount { get { return MemberPersonIds?.Count ?? 0; } }

        public static TrackedPersonGroup FromPersonGroup(PersonGroup group)
        {
            var tracked = new TrackedPersonGroup
            {
                Id = group.Id,
                Name = group.Name,
                CreateDate = group.CreateDate,
                ThumbnailId = group.ThumbnailId,
                ColorIndex = PersonGroupPalette.Normalize(group.ColorIndex),
                MemberPersonIds = new HashSet<long>()
            };

            if (group.Members != null)
            {
                foreach (var member in group.Members)
                {
                    tracked.MemberPersonIds.Add(member.PersonId);
                }
            }

            return tracked;
        }
    }
}
