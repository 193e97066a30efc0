/*
 * Maps Person with an Id key and length caps on two string columns, leaving the rest to
 * conventions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Persistence.People
{
    internal class PersonConfiguration : IEntityTypeConfiguration<Person>
    {
        public void Configure(EntityTypeBuilder<Person> entity)
        {
            entity.HasKey(t => t.Id);

            entity.Property(t => t.Name).HasMaxLength(255);

            // The column holds at most 10 characters.
            entity.Property(t => t.ExternalClusterId).HasMaxLength(10);
        }
    }
}
