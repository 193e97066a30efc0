using MvvmCross;
using System;
using System.IO;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services
{
    // Service to manage persistent system settings
    public class SystemSettingsService : ServiceBase, ISystemSettingsService
    {
        // Registry service
        readonly IPlatformRegistryService _platformRegistryService;

        // Platform services
        readonly IPlatformServices _platformServices;

        // Return last system backup date/time from system settings, if any.
        // A null value indicates database has not ever been backed up.
        public DateTime? GetLastSystemBackupDateTime()
        {
            var lastBackupDateTime = _platformRegistryService.ReadString(RegistryLocation.CurrentUser, "LastBackupDateTime");
            if (string.IsNullOrEmpty(lastBackupDateTime) == true)
            {
                return default(DateTime?);
            }

            // The 12-character yyyyMMddHHmm form and the 13-character yyyyMMdd?HHmm form are
            // accepted, with the hour and minute in the last four characters. Any other length
            // counts as never backed up, and a bad number makes int.Parse throw.
            if (lastBackupDateTime.Length == 12 || lastBackupDateTime.Length == 13)
            {
                var year = int.Parse(lastBackupDateTime.Substring(0, 4));
                var month = int.Parse(lastBackupDateTime.Substring(4, 2));
                var day = int.Parse(lastBackupDateTime.Substring(6, 2));
                var hour = int.Parse(lastBackupDateTime.Substring(lastBackupDateTime.Length - 4, 2));
                var minute = int.Parse(lastBackupDateTime.Substring(lastBackupDateTime.Length - 2, 2));

                // Seconds are always zero. The DateTime has Unspecified kind, so no time zone is
                // applied.
                return new DateTime(year, month, day, hour, minute, 0);
            }

            return default(DateTime?);
        }

        // Return last system backup path from system settings, or appropriate system default
        public string GetLastSystemBackupPath()
        {
            var lastBackupPath = _platformRegistryService.ReadString(RegistryLocation.CurrentUser, "LastBackupPath");
            if (string.IsNullOrEmpty(lastBackupPath) == true)
            {
                // No result
                return _platformServices.GetKnownFolderPath(KnownFolder.Desktop);
            }
            else
            {
                // Result
                return lastBackupPath;
            }
        }

        // Set last system backup parameters in the registry
        public void SetLastSystemBackupParameters(string backupPath, DateTime backupDateTime)
        {
            try
            {
                // The path is saved only if the directory exists, but the backup time is saved
                // either way.
                if (Directory.Exists(backupPath) == true)
                {
                    _platformRegistryService.WriteString(RegistryLocation.CurrentUser, "LastBackupPath", backupPath);
                }
                // The 12-character value written here is one of the lengths the reader accepts.
                _platformRegistryService.WriteString(RegistryLocation.CurrentUser, "LastBackupDateTime", backupDateTime.ToString("yyyyMMddHHmm"));
            }
            catch
            {
            }
        }
    }
}
