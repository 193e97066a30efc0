/*
 * Maps Thumbnail with an Id key and a required Data payload.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Persistence.Thumbnails
{
    internal class ThumbnailConfiguration : IEntityTypeConfiguration<Thumbnail>
    {
        public void Configure(EntityTypeBuilder<Thumbnail> entity)
        {
            entity.HasKey(t => t.Id);

            // The Data column is non-nullable, so saving a thumbnail with null Data fails.
            entity.Property(t => t.Data).IsRequired();
        }
    }
}
