/*
 * Maps ScheduledJob with Id as the key and requires JobType, up to 100 characters, and Name, up to
 * 255.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class ScheduledJobConfiguration : IEntityTypeConfiguration<ScheduledJob>
{
    public void Configure(EntityTypeBuilder<ScheduledJob> builder)
    {
        builder.HasKey(u => u.Id);
        builder.Property(x => x.JobType)
            .IsRequired()
            .HasMaxLength(100);
        builder.Property(x => x.Name)
            .IsRequired()
            .HasMaxLength(255);
    }
}
