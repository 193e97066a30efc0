/*
 * Maps ImageFile rows, each linked to one Library and one NordetiaImage, with a required Name of
 * up to 255 characters and a Path of up to 4096.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class ImageFileConfiguration : IEntityTypeConfiguration<ImageFile>
{
    public void Configure(EntityTypeBuilder<ImageFile> builder)
    {
        builder.HasKey(u => u.Id);
        builder.Property(x => x.Name)
            .IsRequired()
            .HasMaxLength(255);
        builder.Property(x => x.Path)
            .IsRequired()
            .HasMaxLength(4096);
        builder.HasOne(x => x.Library)
            .WithMany(y => y.ImageFiles);
        builder.HasOne(x => x.NordetiaImage)
            .WithMany(y => y.ImageFiles);
        // The unique composite index allows the same Path in different libraries but rejects a
        // second row with an equal Path in one library.
        builder.HasIndex(x => new {x.LibraryId, x.Path})
            .IsUnique();
    }
}
