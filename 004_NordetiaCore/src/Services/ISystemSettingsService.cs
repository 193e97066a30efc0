using System;

namespace Nordetia.Core.Services
{
    public interface ISystemSettingsService
    {
        string GetLastSystemBackupPath();
        /// <summary>
        /// Nullable, so callers must handle a missing value.
        /// </summary>
        DateTime? GetLastSystemBackupDateTime();
        /// <summary>
        /// Path and time are set in one call so they stay paired.
        /// </summary>
        void SetLastSystemBackupParameters(string backupPath, DateTime backupDateTime);

        bool GetCloudCatalogBackupEnabled();
        void SetCloudCatalogBackupEnabled(bool enabled);

        /// <summary>
        /// Onsite-only folder the catalog database is copied to while catalog writes
        /// are paused. Null/empty means the setting is unset.
        /// </summary>
        string GetOnsiteCatalogBackupFolder();
        void SetOnsiteCatalogBackupFolder(string folder);

        /// <summary>
        /// Last time the cloud catalog snapshot was written (UTC), or null if unknown.
        /// Populated on every save (not just enable) so a user who disables the cloud
        /// backup still still see accurately when the last one ran.
        /// </summary>
        DateTime? GetLastCloudCatalogSnapshotUtc();
        /// <summary>
        /// Expects a UTC value to match GetLastCloudCatalogSnapshotUtc. The DateTime parameter
        /// itself does not enforce that.
        /// </summary>
        void SetLastCloudCatalogSnapshotUtc(DateTime utc);
    }
}
