/*
 * Reads and writes backup-related settings as strings under the current user's registry location
 * through the platform registry service. These cover the last system backup folder and time,
 * whether cloud catalog backup is on, the onsite backup folder and the time of the last cloud
 * catalog snapshot. Each getter converts the stored string back to a typed value and supplies a
 * default when nothing usable is stored.
 */
using System;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services
{
    public class SystemSettingsService : ServiceBase, ISystemSettingsService
    {
        private readonly IPlatformRegistryService platformRegistryService;
        private readonly IPlatformServices platformServices;

        public SystemSettingsService(IPlatformRegistryService platformRegistryService, IPlatformServices platformServices)
                : base("SystemSettingsService")
        {
            this.platformRegistryService = platformRegistryService;
            this.platformServices = platformServices;
        }

        public DateTime? GetLastSystemBackupDateTime()
        {
            var backupDateTimeString = platformRegistryService.ReadString(RegistryLocation.CurrentUser, "LastBackupDateTime");
            // Only the 13-character form written by SetLastSystemBackupParameters is parsed: year
            // at 0–3, month 4–5, day 6–7, the separator at 8 skipped, hours 9–10, minutes 11–12,
            // with seconds set to 0. Any other length returns null, while non-digits in those
            // slots make Int32.Parse throw out of this method.
            if (string.IsNullOrEmpty(backupDateTimeString))
                return null;
            else if (backupDateTimeString.Length == 13)
            {
                var year = Int32.Parse(backupDateTimeString.Substring(0, 4));
                var month = Int32.Parse(backupDateTimeString.Substring(4, 2));
                var day = Int32.Parse(backupDateTimeString.Substring(6, 2));
                var hrs = Int32.Parse(backupDateTimeString.Substring(9, 2));
                var min = Int32.Parse(backupDateTimeString.Substring(11, 2));
                return new DateTime(year, month, day, hrs, min, 0);
            }
            return null;
        }

        public string GetLastSystemBackupPath()
        {
            var backupPath = platformRegistryService.ReadString(RegistryLocation.CurrentUser, "LastBackupPath");
            // An empty or missing value falls back to the Desktop known folder.
            return string.IsNullOrEmpty(backupPath) ? platformServices.GetKnownFolderPath(KnownFolder.Desktop) : backupPath;
        }

        public void SetLastSystemBackupParameters(string backupPath, DateTime backupDateTime)
        {
            try
            {
                // The path is stored only when the folder exists, but the time is written
                // regardless; any exception is swallowed.
                if (System.IO.Directory.Exists(backupPath))
                    platformRegistryService.WriteString(RegistryLocation.CurrentUser, "LastBackupPath", backupPath);

                var backupDateTimeString = backupDateTime.ToString("yyyyMMdd:HHmm");
                platformRegistryService.WriteString(RegistryLocation.CurrentUser, "LastBackupDateTime", backupDateTimeString);
            }
            catch { }
        }

        public bool GetCloudCatalogBackupEnabled()
        {
            var v = platformRegistryService.ReadString(RegistryLocation.CurrentUser, "CloudCatalogBackupEnabled");
            // Accepts 1 or true in any case; null and any other text mean disabled.
            return string.Equals(v, "1", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        public void SetCloudCatalogBackupEnabled(bool enabled)
        {
            platformRegistryService.WriteString(RegistryLocation.CurrentUser, "CloudCatalogBackupEnabled", enabled ? "1" : "0");
        }

        public string GetOnsiteCatalogBackupFolder()
        {
            return platformRegistryService.ReadString(RegistryLocation.CurrentUser, "OnsiteCatalogBackupFolder") ?? "";
        }

        public void SetOnsiteCatalogBackupFolder(string folder)
        {
            platformRegistryService.WriteString(RegistryLocation.CurrentUser, "OnsiteCatalogBackupFolder", folder ?? "");
        }

        public DateTime? GetLastCloudCatalogSnapshotUtc()
        {
            var s = platformRegistryService.ReadString(RegistryLocation.CurrentUser, "LastCloudCatalogSnapshotUtc");
            // The stored round-trip text parses to a local time and is converted back to UTC;
            // missing or unparseable text gives null.
            if (DateTime.TryParse(s, out var dt))
                return dt.ToUniversalTime();
            return null;
        }

        public void SetLastCloudCatalogSnapshotUtc(DateTime utc)
        {
            // ToUniversalTime treats an Unspecified kind as local before storing.
            platformRegistryService.WriteString(RegistryLocation.CurrentUser, "LastCloudCatalogSnapshotUtc", utc.ToUniversalTime().ToString("o"));
        }
    }
}
