using System.Threading.Tasks;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// The backup agent is a separate process. It is reached only through files: the config written
    /// by WriteAgentConfig, the snapshot at SnapshotFilePath, and the status file read back by
    /// ReadAgentStatus.
    /// </summary>
    public interface ICloudCatalogBackupService
    {
        /// <summary>
        /// Fixed backup folder: %LOCALAPPDATA%\Jalrolia\CloudBackup.
        /// </summary>
        string BackupFolder { get; }

        /// <summary>
        /// Fixed path of the catalog snapshot the agent uploads: %LOCALAPPDATA%\Jalrolia\CloudBackup\jalrolia-catalog.db.
        /// </summary>
        string SnapshotFilePath { get; }

        /// <summary>
        /// Path of the status file the agent rewrites each loop.
        /// </summary>
        string AgentStatusFilePath { get; }

        /// <summary>
        /// Produces a consistent snapshot of the live catalog via SQLite VACUUM INTO.
        /// Must be called from a fully-quiesced state (no active DbContextScope on a
        /// shared connection). Returns true on success; false leaves any pre-existing
        /// snapshot untouched. Skips silently when no database exists.
        /// </summary>
        Task<bool> WriteCatalogSnapshotAsync();

        /// <summary>
        /// Writes the generated appsettings.json for NORDETIA.Backup.Agent based on current
        /// Cloud backup settings. Creates BackupFolder if needed.
        /// </summary>
        void WriteAgentConfig();

        /// <summary>
        /// Reads the agent status JSON written by NORDETIA.Backup.Agent. Returns null when
        /// the file does not exist or cannot be parsed.
        /// </summary>
        CloudCatalogBackupStatus ReadAgentStatus();
    }
}
