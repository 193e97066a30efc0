/*
 * Maps PersonGroup, whose Name is required and unique across groups and whose ColorIndex gets a
 * database default of 0 when no value is sent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class PersonGroupConfiguration : IEntityTypeConfiguration<PersonGroup>
{
    public void Configure(EntityTypeBuilder<PersonGroup> builder)
    {
        builder.HasKey(g => g.Id);
        builder.Property(g => g.Name)
               .IsRequired()
               .HasMaxLength(255);
        builder.Property(g => g.ColorIndex)
               .IsRequired()
               .HasDefaultValue(0);
        builder.HasIndex(g => g.Name)
               .IsUnique();
    }
}
