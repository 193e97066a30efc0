/*
 * Maps the Face entity: ExternalId is length-capped and indexed, and each face links to an image,
 * a person and one suggestion.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Persistence.Faces
{
    internal class FaceConfiguration : IEntityTypeConfiguration<Face>
    {
        public void Configure(EntityTypeBuilder<Face> entity)
        {
            entity.HasKey(t => t.Id);

            // Naming these two properties only includes them in the model and adds no constraint.
            entity.Property(t => t.SuggestionCandidate);

            entity.Property(t => t.SavedForLater);

            entity.Property(t => t.ExternalId).HasMaxLength(255);
            
            // No foreign key is named here or for Person, so EF Core conventions pick it.
            entity.HasOne(t => t.NordetiaImage)
                .WithMany(x => x.Faces);

            entity.HasOne(t => t.Person)
                .WithMany(x => x.Faces);

            // Suggestion stores FaceId, making it the dependent end of this one-to-one link.
            entity.HasOne(t => t.Suggestion)
                .WithOne(t => t.Face)
                .HasForeignKey<Suggestion>(t => t.FaceId);

            entity.HasIndex(t => t.ExternalId);
        }
    }
}
