/*
 * Packs the application's data files into a time-stamped zip with a BackupInfo.txt entry,
 * validates such archives, and restores them into the local data folder. Restore runs in a fixed
 * order: it checks that the archive exists and passes ArchiveIsValid, writes a safety backup of
 * the current data with CreateDataBackupArchive, deletes the current data files, and then extracts
 * the archive. The data file list from the platform services decides what is archived, what
 * validation requires and what restore deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.DataStore;

/// <summary>
/// Service to manage the backup and restore of all data in the application
/// </summary>
public class DataBackupAndRestoreService : ServiceBase, IDataBackupAndRestoreService
{
    /// <summary>
    /// Supplies the data file list, the local data folder and the version and build values written
    /// into the info entry.
    /// </summary>
    private readonly IPlatformServices _platformServices;

    /// <summary>
    /// Creates a zip archive of all the data in destination folder
    /// </summary>
    /// <param name="destinationFolder">The destination folder.</param>
    public Task CreateDataBackupArchive(string destinationFolder)
    {
        Logger.Info("Backing up data to : {0}", destinationFolder);
        var dataFiles = _platformServices.GetDataFilesList();

        // With no data files, no archive is created and no folder check is made; only the finish
        // message is logged.
        if (dataFiles.Any())
        {
            if (!Directory.Exists(destinationFolder))
            {
                throw new Exception("Backup Destination Folder not found");
            }

            // The name has minute resolution, so a counter is appended when an archive from the
            // same minute already exists.
            var archiveStamp = DateTime.Now.ToString("yyMMdd_HHmm");
            var archiveName = string.Format("SalesManager_Backup_{0}.zip", archiveStamp);

            var fullDestinationFile = Path.Combine(destinationFolder, archiveName);
            var archiveSuffix = 1;
            // If "SalesManager_Backup_<stamp>.zip" exists, the loop tries "_1", then "_2", and so
            // on until it finds a free name.
            while (File.Exists(fullDestinationFile))
            {
                fullDestinationFile = Path.Combine(destinationFolder, string.Format("SalesManager_Backup_{0}_{1}.zip", archiveStamp, archiveSuffix++));
            }
            if (File.Exists(fullDestinationFile))
            {
                IOUtilities.DeleteFile(fullDestinationFile, 5);
            }

            var backupInfo = new StringBuilder();
            backupInfo.AppendLine($"Application Version: {_platformServices.GetApplicationVersion()}");
            backupInfo.AppendLine($"Build Number: {_platformServices.GetApplicationBuildNumber()}");
            backupInfo.AppendLine($"Backup Timestamp: {DateTime.Now}");

            var infoFileContent = Encoding.UTF8.GetBytes(backupInfo.ToString());

            using (var archive = ZipFile.Open(fullDestinationFile, ZipArchiveMode.Create))
            {
                foreach (var dataFile in dataFiles)
                {
                    // A listed file that is missing when the archive is written is skipped without
                    // any error.
                    if (File.Exists(dataFile))
                    {
                        // Entries are stored under the bare file name, so restore extracts every
                        // file flat into one folder.
                        archive.CreateEntryFromFile(dataFile, Path.GetFileName(dataFile));
                    }
                }

                // ArchiveIsValid requires this entry, so an archive without it cannot be restored.
                var notesEntry = archive.CreateEntry("BackupInfo.txt", CompressionLevel.Fastest);

                using (var entryStream = notesEntry.Open())
                {
                    entryStream.Write(infoFileContent, 0, infoFileContent.Length);
                }
            }

            Logger.Info("Backup archive created: {0}", fullDestinationFile);
        }

        Logger.Info("Backup finished");
        // All work runs synchronously, so the returned task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Restores from archive.
    /// </summary>
    /// <param name="archivePath">The archive path.</param>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task RestoreFromArchive(string archivePath)
    {
            Logger.Info("Starting restore from backup {0}", archivePath);

            if (!File.Exists(archivePath))
            {
                throw new InvalidOperationException("Specified restore archive file does not exist!");
            }

            // Validation happens before anything is changed, so a rejected archive leaves the
            // current data untouched.
            if (!ArchiveIsValid(archivePath))
            {
                throw new Exception("Specified archive is not a valid restore file");
            }

            // backup current data
            await CreateDataBackupArchive(_platformServices.LocalDataFolder);

            // The current files must be gone before extraction, because ExtractToDirectory without
            // overwrite throws if a target file already exists.
            foreach (var dataFile in _platformServices.GetDataFilesList())
            {
                Logger.Debug("Deleting {file}", dataFile);
                IOUtilities.DeleteFile(dataFile, 10);
                Logger.Debug("Done");
            }

            using (var archive = ZipFile.OpenRead(archivePath))
            {
                // Only files that are no longer present can be extracted, and the file list
                // deleted above is not compared with the archive's entries.
                archive.ExtractToDirectory(_platformServices.LocalDataFolder);
            }

            // clean up unneeded backup info file
            var backupInfoFile = Path.Combine(
                _platformServices.LocalDataFolder,
                 "BackupInfo.txt");
            // Removes the extracted info entry so it does not stay among the restored data files.
            IOUtilities.DeleteFile(backupInfoFile, 1);
        }

    /// <summary>
    /// Archives the is valid.
    /// </summary>
    /// <param name="archivePath">The archive path.</param>
    /// <returns>True if archive is valid</returns>
    public bool ArchiveIsValid(string archivePath)
    {
        Logger.Trace($"Checking Archive validity: [{archivePath}]");

        try
        {
            // Validity is judged against the files present now: every data file that is not
            // excluded below must have an entry with the same name.
            var dataFiles = _platformServices.GetDataFilesList();

            using (var archive = ZipFile.OpenRead(archivePath))
            {
                foreach (var dataFile in dataFiles)
                {
                    var file = Path.GetFileName(dataFile);

                    if (file == "SalesManager.db" || file == "Settings.db")
                    {
                        continue;
                    }
                    if (file == "Temp")
                    {
                        continue;
                    }
                    if (file == "CRM.db")
                    {
                        continue;
                    }
                    // Example: with current files Orders.db and cache.sqlite, only Orders.db and
                    // BackupInfo.txt must appear in the archive.
                    if (file.EndsWith("sqlite"))
                    {
                        continue;
                    }

                    // Entry.Name is the name without any folder path, so an entry in any folder
                    // inside the archive counts as a match.
                    if (!archive.Entries.Any(a => a.Name == file))
                    {
                        return false;
                    }
                }

                if (!archive.Entries.Any(a => a.Name == "BackupInfo.txt"))
                {
                    return false;
                }
            }

            Logger.Debug($"Archive is valid");
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, such as a file that is not a zip, is logged and reported as invalid
            // instead of being thrown.
            Logger.Warn(ex, $"Archive is not valid");
            return false;
        }
    }
}
