/*
 * Keys upgrade settings by their string Key in Entity Framework Core and caps Key at 100
 * characters and Value at 1024.
 */
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository.Models;

namespace Nordetia.Repository.Configuration;

internal class UpgradeSettingConfiguration : IEntityTypeConfiguration<UpgradeSetting>
{
    public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<UpgradeSetting> builder)
    {
        // Primary key
        builder.HasKey(u => u.Key);

        builder.Property(u => u.Key).HasMaxLength(100);
        builder.Property(u => u.Value).HasMaxLength(1024);
    }
}
