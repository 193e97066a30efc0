/*
 * Configures how Entity Framework Core stores ImageFile rows: a required, length-capped name and
 * path, and many-to-one links to a library and an image.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Nordetia.Repository.Models;

namespace ImageFileConfigurations
{
    internal class ImageFileEntityConfiguration : IEntityTypeConfiguration<ImageFile>
    {
        public void Configure(EntityTypeBuilder<ImageFile> builder)
        {
            _ = builder.HasKey(t => t.Id);
            _ = builder.Property(t => t.Name).IsRequired().HasMaxLength(255);
            _ = builder.Property(t => t.Path).IsRequired().HasMaxLength(4096);

            _ = builder.HasOne(f => f.Library).WithMany(l => l.ImageFiles);
            _ = builder.HasOne(f => f.NordetiaImage).WithMany(a => a.ImageFiles);

            // One library cannot hold two files with the same path, but the same path may repeat
            // across different libraries.
            _ = builder.HasIndex(t => new { t.LibraryId, t.Path }).IsUnique();
        }
    }
}
