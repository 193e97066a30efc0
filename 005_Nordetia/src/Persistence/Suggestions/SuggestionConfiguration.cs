/*
 * Maps Suggestion through explicit foreign keys to a person and an image. Its one-to-one link to
 * Face is set in the Face mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Persistence.Suggestions
{
    internal class SuggestionConfiguration : IEntityTypeConfiguration<Suggestion>
    {
        public void Configure(EntityTypeBuilder<Suggestion> entity)
        {
            entity.HasKey(t => t.Id);

            // Naming PersonId and NordetiaImageId keeps EF Core from adding shadow key columns.
            entity.HasOne(t => t.Person)
                .WithMany(x => x.Suggestions)
                .HasForeignKey(t => t.PersonId);

            entity.HasOne(t => t.NordetiaImage)
                .WithMany(x => x.Suggestions)
                .HasForeignKey(t => t.NordetiaImageId);
        }
    }
}
