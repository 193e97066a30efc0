/*
 * Maps the ArApiConfig entity for Entity Framework Core: Id is the primary key, and UserId and
 * ApiKey are required strings capped at 255 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class ArApiConfigConfiguration : IEntityTypeConfiguration<ArApiConfig>
{
    public void Configure(EntityTypeBuilder<ArApiConfig> builder)
    {
        builder.HasKey(u => u.Id);
        builder.Property(x => x.UserId)
            .IsRequired().HasMaxLength(255);
        builder.Property(x => x.ApiKey)
            .IsRequired().HasMaxLength(255);
    }
}
