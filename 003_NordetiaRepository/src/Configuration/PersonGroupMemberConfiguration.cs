/*
 * Maps PersonGroupMember as a join between PersonGroup and Person, keyed on the pair so a person
 * appears at most once per group; deleting either side removes the membership.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class PersonGroupMemberConfiguration : IEntityTypeConfiguration<PersonGroupMember>
{
    public void Configure(EntityTypeBuilder<PersonGroupMember> builder)
    {
        builder.HasKey(m => new { m.PersonGroupId, m.PersonId });
        builder.HasOne(m => m.PersonGroup)
               .WithMany(g => g.Members)
               .HasForeignKey(m => m.PersonGroupId)
               .OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(m => m.Person)
               .WithMany(p => p.GroupMembers)
               .HasForeignKey(m => m.PersonId)
               .OnDelete(DeleteBehavior.Cascade);
        // The composite key starts with PersonGroupId, so this extra index serves lookups of the
        // groups a given person belongs to.
        builder.HasIndex(m => m.PersonId);
    }
}
