/*
 * Writes a catalog backup archive into an on-site folder taken from system settings and keeps the
 * newest eight by file name. WriteCatalogSnapshotAsync checks the folder, hands archive creation
 * to the data backup service, records the UTC time of success, then prunes. The agent-related
 * members return null or do nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services.DataStore;

namespace Nordetia.Core.Services
{
    public class CloudCatalogBackupService : ServiceBase, ICloudCatalogBackupService
    {
        public const string WeeklyBackupFilePrefix = "TagThatPhotoWeeklyBackup";
        public const int MaxKeptWeeklyBackupFiles = 8;

        private readonly ISystemSettingsService systemSettingsService;
        private readonly IDataBackupAndRestoreService dataBackupAndRestoreService;

        public CloudCatalogBackupService(
            ISystemSettingsService systemSettingsService,
            IDataBackupAndRestoreService dataBackupAndRestoreService)
            : base(nameof(CloudCatalogBackupService))
        {
            this.systemSettingsService = systemSettingsService;
            this.dataBackupAndRestoreService = dataBackupAndRestoreService;
        }

        public string BackupFolder => this.systemSettingsService.GetOnsiteCatalogBackupFolder();

        public string SnapshotFilePath => this.BackupFolder;

        /// <summary>
        /// This design has no agent status file, so callers get null here and from ReadAgentStatus.
        /// </summary>
        public string AgentStatusFilePath => null;

        /// <summary>
        /// Returns false without throwing when the folder is blank or missing, or when the archive
        /// step fails. The last-snapshot time is set only after the archive call completes.
        /// </summary>
        public async Task<bool> WriteCatalogSnapshotAsync()
        {
            var folder = this.BackupFolder;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                this.Logger.Warn("On-site catalog backup skipped; target folder is missing");
                return false;
            }

            try
            {
                // Reuse the data backup archive pipeline, writing into the on-site folder.
                await this.dataBackupAndRestoreService.CreateDataBackupArchive(
                    folder, WeeklyBackupFilePrefix);

                this.systemSettingsService.SetLastCloudCatalogSnapshotUtc(DateTime.UtcNow);
                // Pruning runs after the timestamp is set and catches its own errors, so it never
                // turns a written backup into a false result.
                this.PruneOldBackups(folder);
                this.Logger.Info("Wrote on-site catalog backup to '{0}'", folder);
                return true;
            }
            catch (Exception e)
            {
                this.Logger.Warn(e, "On-site catalog backup failed for '{0}'", folder);
                return false;
            }
        }

        public void WriteAgentConfig()
        {
            // No external agent in the current on-site backup design.
        }

        public CloudCatalogBackupStatus ReadAgentStatus()
        {
            return null;
        }

        /// <summary>
        /// Sorts matching files by name, descending, and deletes every one after the first eight;
        /// with ten backups, the last two in name order are removed. A failed delete is logged and
        /// the loop continues.
        /// </summary>
        private void PruneOldBackups(string folder)
        {
            try
            {
                var backups = new DirectoryInfo(folder)
                    .GetFiles(WeeklyBackupFilePrefix + "_*.bak")
                    .OrderByDescending(f => f.Name)
                    .Skip(MaxKeptWeeklyBackupFiles);

                foreach (var old in backups)
                {
                    try
                    {
                        old.Delete();
                        this.Logger.Info("Removed old on-site backup '{0}'", old.FullName);
                    }
                    catch (Exception e)
                    {
                        this.Logger.Warn(e, "Unable to delete old on-site backup '{0}'", old.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                this.Logger.Warn(e, "Unable to prune on-site backups in '{0}'", folder);
            }
        }
    }
}
