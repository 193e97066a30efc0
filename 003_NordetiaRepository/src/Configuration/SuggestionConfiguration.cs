/*
 * Maps Suggestion, linked to one Person and one NordetiaImage through PersonId and
 * NordetiaImageId; its FaceId link is configured from the Face side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class SuggestionConfiguration : IEntityTypeConfiguration<Suggestion>
{
    public void Configure(EntityTypeBuilder<Suggestion> builder)
    {
        builder.HasKey(u => u.Id);
        builder.HasOne(x => x.Person)
            .WithMany(y => y.Suggestions)
            .HasForeignKey(y => y.PersonId);
        builder.HasOne(x => x.NordetiaImage)
            .WithMany(y => y.Suggestions)
            .HasForeignKey(y => y.NordetiaImageId);
        // Each foreign key gets its own index, including FaceId, which the Face mapping uses as
        // the one-to-one key.
        builder.HasIndex(x => x.NordetiaImageId);
        builder.HasIndex(x => x.PersonId);
        builder.HasIndex(x => x.FaceId);
    }
}
