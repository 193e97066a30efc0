/*
 * Configures Entity Framework Core to key scheduled events on their Id and leaves all other
 * mappings to convention.
 */
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class ScheduledEventConfiguration : IEntityTypeConfiguration<ScheduledEvent>
{
    public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<ScheduledEvent> builder)
    {
        // Primary key
        builder.HasKey(e => e.Id);
    }
}
