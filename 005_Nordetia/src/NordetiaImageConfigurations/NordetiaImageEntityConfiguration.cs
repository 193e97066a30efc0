/*
 * Configures Entity Framework Core storage for NordetiaImage: a required name capped at 255
 * characters, plus length caps on the address, description and title columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Nordetia.Repository.Models;

namespace NordetiaImageConfigurations
{
    internal class NordetiaImageEntityConfiguration : IEntityTypeConfiguration<NordetiaImage>
    {
        public void Configure(EntityTypeBuilder<NordetiaImage> builder)
        {
            _ = builder.HasKey(t => t.Id);
            _ = builder.Property(t => t.Name).IsRequired().HasMaxLength(255);
            // Unlike Name, these calls set no IsRequired, so only the column length is constrained
            // here.
            _ = builder.Property(t => t.AddressLine).HasMaxLength(255);
            _ = builder.Property(t => t.AddressCity).HasMaxLength(255);
            _ = builder.Property(t => t.AddressCountry).HasMaxLength(255);
            _ = builder.Property(t => t.AddressRegion).HasMaxLength(255);
            _ = builder.Property(t => t.Description).HasMaxLength(2000);
            _ = builder.Property(t => t.Title).HasMaxLength(512);
        }
    }
}
