/*
 * Maps NordetiaImage, setting length caps on its text columns and adding indexes for lookups by
 * pixel hash, status and metadata write failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class NordetiaImageConfiguration : IEntityTypeConfiguration<NordetiaImage>
{
    public void Configure(EntityTypeBuilder<NordetiaImage> builder)
    {
        builder.HasKey(u => u.Id);
        builder.Property(x => x.Name)
            .IsRequired()
            .HasMaxLength(255);
        builder.Property(x => x.AddressLine)
            .HasMaxLength(255);
        builder.Property(x => x.AddressCity)
            .HasMaxLength(255);
        builder.Property(x => x.AddressCountry)
            .HasMaxLength(255);
        builder.Property(x => x.AddressRegion)
            .HasMaxLength(255);
        builder.Property(x => x.Description)
            .HasMaxLength(2000);
        builder.Property(x => x.Title)
            .HasMaxLength(512);
        builder.Property(x => x.LocationTitle)
            .HasMaxLength(512);
        builder.Property(x => x.MetadataWriteFailureCategory)
            .HasMaxLength(100);
        builder.Property(x => x.MetadataWriteFailureMessage)
            .HasMaxLength(2000);
        // The composite index leads with PixelHash, so it also serves queries filtering on
        // PixelHash alone, while ExifOrientation only narrows rows within one hash.
        builder.HasIndex(x => new { x.PixelHash, x.ExifOrientation });
        builder.HasIndex(x => x.Status);
        // Separate single-column indexes on Status and MetadataWriteFailed let queries filter on
        // either column alone.
        builder.HasIndex(x => x.MetadataWriteFailed);
    }
}
