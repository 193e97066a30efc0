/*
 * Backs up the app's data files into a zip archive with a text manifest, and restores them from
 * such an archive. A restore first checks the archive with ArchiveIsValid and releases pooled
 * SQLite connections and cached context options. It then saves a backup of the current data into
 * the local data folder, deletes the current data files, extracts the archive into that folder and
 * removes the extracted manifest. The file list is fetched from the platform services on each
 * call, so backup and validation follow whatever files are listed at that moment.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using MvvmCross;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;

namespace Nordetia.Core.Services.DataStore;

public class DataBackupAndRestoreService : ServiceBase, IDataBackupAndRestoreService
{
    private readonly IPlatformServices platformServices;

    public DataBackupAndRestoreService(IPlatformServices platformServices) : base("ServiceBase")
    {
        this.platformServices = platformServices;
    }

    /// <summary>
    /// Does its work synchronously and returns an already completed task. When the data file list
    /// is empty it creates no archive and does not check the destination.
    /// </summary>
    public Task CreateDataBackupArchive(string destinationFolder, string fileNamePrefix = "TagThatPhotoBackup")
    {
        Logger.Info("BackupDatabases() Destination: {0}", destinationFolder);

        var fileList = platformServices.GetDataFilesList();

        if (fileList.Any())
        {
            if (!Directory.Exists(destinationFolder))
                throw new Exception(
                    "Unable to backup because the destination folder did not exist!");

            // Closes idle pooled SQLite connections so the database files are not held open while
            // they are copied.
            SqliteConnection.ClearAllPools();

            var prefix = string.IsNullOrWhiteSpace(fileNamePrefix) ? "TagThatPhotoBackup" : fileNamePrefix;
            // Names take the form prefix_yyyyMMdd_HHmmss.bak, so two backups with the same prefix
            // in the same second get the same name.
            var backupFilename = $"{prefix}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.bak";

            var destinationFilename = Path.Combine(destinationFolder, backupFilename);

            // Should never happen, but just in case, let's not go squishing an existing backup
            if (File.Exists(destinationFilename)) IOUtilities.DeleteFile(destinationFilename, 5);

            var manifestSb = new StringBuilder();
            // The manifest records the app version, build number and local backup time, and
            // ArchiveIsValid requires this entry to exist.
            manifestSb.AppendLine($"Tag That Photo v{platformServices.GetApplicationVersion()}");
            manifestSb.AppendLine($"Build #: {platformServices.GetApplicationBuildNumber()}");
            manifestSb.AppendLine($"Data Backup taken: {DateTime.Now: dd-MMM-yyyy HH:mm:ss}");

            var manifestData = Encoding.UTF8.GetBytes(manifestSb.ToString());

            using (var archive = ZipFile.Open(destinationFilename, ZipArchiveMode.Create))
            {
                foreach (var file in fileList)
                {
                    // A listed file that no longer exists is skipped rather than failing the
                    // backup.
                    if (File.Exists(file)) AddFileToArchive(archive, file);
                }


                // Create manifest entry
                var manifestEntry = archive.CreateEntry("manifest.txt", CompressionLevel.Fastest);
                // The manifest is written after the data entries; validation matches entries by
                // name, so their order does not matter.
                using (var manifestStream = manifestEntry.Open())
                {
                    manifestStream.Write(manifestData, 0, manifestData.Length);   
                }
            }

            Logger.Info("Created backup archive at '{0}'", destinationFilename);
        }

        Logger.Info("BackupDatabases() completed");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Each entry is named by file name alone, so the archive is flat and restore extracts every
    /// entry straight into the local data folder.
    /// </summary>
    private static void AddFileToArchive(ZipArchive archive, string filePath)
    {
        var entry = archive.CreateEntry(Path.GetFileName(filePath), CompressionLevel.Optimal);
        // The broad share flags let the file be read while other handles still have it open for
        // writing or deletion.
        using (var fileStream =
               new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            using (var entryStream = entry.Open())
            {
                fileStream.CopyTo(entryStream);
            }
        }
    }

    public async Task RestoreFromArchive(string archivePath)
    {
        Logger.Info("RestoreFromArchive('{0}')", archivePath);

        if (!File.Exists(archivePath))
            throw new InvalidOperationException("The specified archive could not be found!");

        // ArchiveIsValid turns any error into false, so an unreadable zip also ends up with this
        // message.
        if (!ArchiveIsValid(archivePath))
            throw new Exception("The selected file does not appear to be a valid Tag That Photo database backup archive.");

        SqliteConnection.ClearAllPools();

        // Cached options are dropped so that contexts created after the restore build their
        // options again instead of reusing cached ones.
        var contextFactory = Mvx.IoCProvider.Resolve<Zejji.Entity.IDbContextFactory>();
        if (contextFactory is DbContextFactory nordetiaContextFactory)
            nordetiaContextFactory.ClearCachedOptions();

        // Takes a safety backup of the current data, with the default prefix, into the local data
        // folder before anything is deleted.
        await CreateDataBackupArchive(platformServices.LocalDataFolder);

        // First delete existing database files
        foreach (var file in platformServices.GetDataFilesList())
        {
            Logger.Debug("Deleting file '{0}'", file);
            // A false result from DeleteFile stops the restore with an IOException, and files
            // deleted earlier in the loop stay deleted.
            if (File.Exists(file) && !IOUtilities.DeleteFile(file, 10))
                throw new IOException("Unable to delete locked data file '" + file + "'");

            Logger.Debug("File deleted");
        }

        using (var zf = ZipFile.OpenRead(archivePath))
        {
            // This overload of ExtractToDirectory throws if a target file already exists, which is
            // why the current data files are deleted first.
            zf.ExtractToDirectory(platformServices.LocalDataFolder);
        }
        
        // Cleanup stray manifest file if it's there
        var manifestFile = Path.Combine(platformServices.LocalDataFolder, "manifest.txt");
        // The manifest is extracted along with the data files, so it is removed here; the result
        // of the delete is ignored.
        IOUtilities.DeleteFile(manifestFile, 1);
    }

    /// <summary>
    /// Valid only if the archive has a manifest and an entry, matched by file name alone, for every
    /// current data file except the skipped settings, model, API user and SQLite side files. Any exception
    /// counts as invalid.
    /// </summary>
    public bool ArchiveIsValid(string archivePath)
    {
        Logger.Trace("ArchiveIsValid('" + archivePath + "') Begin");

        try
        {
            var existingFiles = platformServices.GetDataFilesList();

            using (var zf = ZipFile.OpenRead(archivePath))
            {
                foreach (var existingFileName in existingFiles)
                {
                    var fileName = Path.GetFileName(existingFileName);

                    if (fileName == "recent_people.json")
                        continue; // Skip people list

                    if (fileName == "low_level_config.json")
                        continue; // Skip settings

                    if (fileName == "fb-detcv.conf")
                        continue; // Skip Face Detection settings

                    if (fileName == "fb-recpca.conf")
                        continue; // Skip Face Recognition Model 

                    if (fileName.EndsWith("%40tagthatphoto%2ecom.db"))
                        continue; // Skip API user db, this will exist after StartupManager has run

                    if (fileName.EndsWith("-wal") || fileName.EndsWith("-shm") || fileName.EndsWith("-journal"))
                        continue; // Skip SQLite side files, which exist only while connections are open

                    // Entries match on the file name part only, so a data file at any path matches
                    // an entry with that name; extra entries in the archive are allowed.
                    if (!zf.Entries.Any(e => e.Name == fileName))
                        return false;
                }

                // The manifest is checked only after every required data file has been found.
                if (!zf.Entries.Any(e => e.Name == "manifest.txt"))
                    return false;

                Logger.Debug("Archive was valid");
                return true;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Archive was not valid.");
            return false;
        }
    }
}
