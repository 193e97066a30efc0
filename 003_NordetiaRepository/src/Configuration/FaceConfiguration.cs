/*
 * Maps the Face entity: each face belongs to one NordetiaImage and one Person, and may own one
 * Suggestion that points back to it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class FaceConfiguration : IEntityTypeConfiguration<Face>
{
    public void Configure(EntityTypeBuilder<Face> builder)
    {
        builder.HasKey(u => u.Id);
        builder.Property(x => x.SuggestionCandidate);
        builder.Property(x => x.SavedForLater);
        builder.Property(x => x.ExternalId).HasMaxLength(255);
        builder.HasOne(x => x.NordetiaImage)
            .WithMany(y => y.Faces);
        builder.HasOne(x => x.Person)
            .WithMany(y => y.Faces);
        // The one-to-one foreign key lives on Suggestion as FaceId, so the Suggestion row points
        // at its face and the face stores no suggestion id.
        builder.HasOne(x => x.Suggestion)
            .WithOne(y => y.Face)
            .HasForeignKey<Suggestion>(z => z.FaceId);
        builder.HasIndex(f => f.ExternalId);
        builder.HasIndex(f => f.NordetiaImageId);
        builder.HasIndex(f => f.PersonId);
    }
}
