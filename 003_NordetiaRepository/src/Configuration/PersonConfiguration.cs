/*
 * Maps Person with Id as the key; Name is capped at 255 characters and ExternalClusterId at 10,
 * neither marked required here.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class PersonConfiguration : IEntityTypeConfiguration<Person>
{
    public void Configure(EntityTypeBuilder<Person> builder)
    {
        builder.HasKey(u => u.Id);
        builder.Property(x => x.Name)
            .HasMaxLength(255);
        builder.Property(p => p.ExternalClusterId)
            .HasMaxLength(10);
    }
}
