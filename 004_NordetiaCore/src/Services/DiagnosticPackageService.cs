/*
 * Builds diagnostic ZIP packages and estimates their size. There are two packages: a logs package,
 * and a catalog snapshot of the platform's data files, each with a manifest.json naming the
 * packaged files. The public archive methods run their work on the thread pool and report success
 * as a bool, logging failures instead of throwing. The logs path copies files into a throwaway
 * temp folder and zips that folder. The snapshot path clears SQLite connection pools and then
 * streams each data file straight into a new archive. Both first clear the destination, since the
 * ZIP APIs used need a file that does not yet exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Creates diagnostic ZIP packages.
    /// </summary>
    public class DiagnosticPackageService : ServiceBase, IDiagnosticPackageService
    {
        /// <summary>
        /// Written as PackageType in the manifest so a reader can tell the two package kinds apart.
        /// </summary>
        public const string CatalogPackageType = "CATALOG_SNAPSHOT";
        public const string LogsPackageType = "LOGS";

        private readonly IPlatformServices platformServices;

        public DiagnosticPackageService(IPlatformServices platformServices)
            : base("DiagnosticPackageService")
        {
            this.platformServices = platformServices;
        }

        /// <summary>
        /// Runs CreateLogsArchiveCore on a thread-pool thread; a false result means the archive
        /// failed and the error was logged.
        /// </summary>
        public Task<bool> CreateLogsArchive(string destinationFileName)
        {
            return Task.Run(() => CreateLogsArchiveCore(destinationFileName));
        }

        public Task<bool> CreateCatalogSnapshotArchive(string destinationFileName)
        {
            return Task.Run(() => CreateCatalogSnapshotArchiveCore(destinationFileName));
        }

        /// <summary>
        /// Sums the lengths of the files EnumerateLogFiles would package; files that no longer
        /// exist add nothing, and a file whose size can't be read is logged and skipped.
        /// </summary>
        public long EstimateLogsSizeBytes()
        {
            long totalBytes = 0;
            foreach (var filePath in EnumerateLogFiles())
            {
                try
                {
                    if (File.Exists(filePath))
                        totalBytes += new FileInfo(filePath).Length;
                }
                catch (Exception exception)
                {
                    Logger.Warn(exception, "Unable to estimate size for '{0}'", filePath);
                }
            }
            return totalBytes;
        }

        /// <summary>
        /// Same summation over the platform data-file list the snapshot reads, so the estimate
        /// covers the same files.
        /// </summary>
        public long EstimateCatalogSizeBytes()
        {
            long totalBytes = 0;
            var dataFilePaths = platformServices.GetDataFilesList();
            foreach (var filePath in dataFilePaths)
            {
                try
                {
                    if (File.Exists(filePath))
                        totalBytes += new FileInfo(filePath).Length;
                }
                catch (Exception exception)
                {
                    Logger.Warn(exception, "Unable to estimate size for '{0}'", filePath);
                }
            }
            return totalBytes;
        }

        private bool CreateLogsArchiveCore(string destinationFileName)
        {
            Logger.Debug("CreateLogsArchive(dest='{0}')", destinationFileName);
            // Created outside the try, so a failure here surfaces as a faulted task rather than a
            // false result.
            var tempFolder = CreateUniqueTempFolder();
            try
            {
                PrepareDestination(destinationFileName);

                foreach (var filePath in EnumerateLogFiles())
                {
                    var destinationPath = Path.Combine(tempFolder, Path.GetFileName(filePath));
                    // Up to five attempts; a file that still can't be copied is only logged, and
                    // the archive is built from the files that did copy.
                    CopyFile(filePath, destinationPath, 5);
                }

                // The file list is read before manifest.json exists, so the manifest names the
                // copied logs but not itself.
                WriteManifest(tempFolder, LogsPackageType, Directory.GetFiles(tempFolder).Select(Path.GetFileName));
                // Passing false leaves out the temp folder's own name, putting the files at the
                // archive root.
                ZipFile.CreateFromDirectory(tempFolder, destinationFileName, System.IO.Compression.CompressionLevel.Optimal, false);
                Logger.Debug("Logs archive created.");
                return true;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to create logs archive");
                return false;
            }
            finally
            {
                // Runs on success and failure alike, so the copies never outlive the call.
                TryDeleteDirectory(tempFolder);
            }
        }

        private bool CreateCatalogSnapshotArchiveCore(string destinationFileName)
        {
            Logger.Debug("CreateCatalogSnapshotArchive(dest='{0}')", destinationFileName);
            try
            {
                PrepareDestination(destinationFileName);
                // Empties SQLite connection pools so pooled connections no longer hold the data
                // files open while they are read.
                SqliteConnection.ClearAllPools();

                var fileNames = new List<string>();
                using (var archive = ZipFile.Open(destinationFileName, ZipArchiveMode.Create))
                {
                    var dataFilePaths = platformServices.GetDataFilesList();
                    foreach (var filePath in dataFilePaths)
                    {
                        // Listed paths that don't exist are skipped without error and left out of
                        // the manifest.
                        if (!File.Exists(filePath))
                            continue;

                        AddOpenFileToArchive(archive, filePath);
                        fileNames.Add(Path.GetFileName(filePath));
                    }

                    // Written after the data files, inside the same using, so the archive is
                    // complete once it is disposed.
                    var manifestJson = BuildManifestJson(CatalogPackageType, fileNames);
                    var manifestEntry = archive.CreateEntry("manifest.json", System.IO.Compression.CompressionLevel.Fastest);
                    using (var stream = manifestEntry.Open())
                    {
                        var manifestBytes = Encoding.UTF8.GetBytes(manifestJson);
                        stream.Write(manifestBytes, 0, manifestBytes.Length);
                    }
                }

                Logger.Debug("Catalog snapshot created with {0} files", fileNames.Count);
                // An archive holding only the manifest still yields false, e.g. when none of the
                // listed data files exist.
                return fileNames.Count > 0;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to create catalog snapshot");
                return false;
            }
        }

        /// <summary>
        /// Lazy iterator: nothing is read until enumerated, and an absent LocalDataFolder yields no
        /// files. Every ttplog*.txt file is included, while the two fb- patterns only contribute
        /// files created within the last two days, judged against UTC now.
        /// </summary>
        private IEnumerable<string> EnumerateLogFiles()
        {
            var folderPath = platformServices.LocalDataFolder;
            if (!Directory.Exists(folderPath))
                yield break;

            foreach (var logFilePath in Directory.GetFiles(folderPath, "ttplog*.txt"))
                yield return logFilePath;

            var cutoff = DateTime.UtcNow.AddDays(-2);
            foreach (var pattern in new[] { "fb-detcv-*.log", "fb-recpca-*.log" })
            {
                foreach (var filePath in Directory.GetFiles(folderPath, pattern))
                {
                    var fileInfo = new FileInfo(filePath);
                    if (fileInfo.CreationTimeUtc > cutoff)
                        yield return filePath;
                }
            }
        }

        /// <summary>
        /// Sharing Read, Write and Delete lets the file be opened while another handle has it open
        /// for writing, so a database still in use can be copied as it stands.
        /// </summary>
        private static void AddOpenFileToArchive(ZipArchive archive, string filePath)
        {
            var entry = archive.CreateEntry(Path.GetFileName(filePath), System.IO.Compression.CompressionLevel.Optimal);
            using (var sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var entryStream = entry.Open())
                sourceStream.CopyTo(entryStream);
        }

        private void WriteManifest(string folderPath, string packageType, IEnumerable<string> files)
        {
            File.WriteAllText(Path.Combine(folderPath, "manifest.json"), BuildManifestJson(packageType, files), Encoding.UTF8);
        }

        private string BuildManifestJson(string packageType, IEnumerable<string> files)
        {
            // AppVersion falls back to an empty string when no version is available, CreatedUtc
            // uses the round-trip format, and Files is materialized so the lazy list is enumerated
            // once.
            var manifest = new
            {
                PackageType = packageType,
                AppVersion = platformServices.GetApplicationVersion()?.ToString() ?? "",
                BuildNumber = platformServices.GetApplicationBuildNumber(),
                CreatedUtc = DateTime.UtcNow.ToString("o"),
                Files = files.ToArray()
            };
            return JsonConvert.SerializeObject(manifest);
        }

        /// <summary>
        /// Creates any missing parent folder and removes an existing file, since
        /// ZipFile.CreateFromDirectory and ZipArchiveMode.Create both fail when the destination
        /// already exists.
        /// </summary>
        private static void PrepareDestination(string destinationFileName)
        {
            var directoryPath = Path.GetDirectoryName(destinationFileName);
            if (!string.IsNullOrEmpty(directoryPath))
                Directory.CreateDirectory(directoryPath);

            if (File.Exists(destinationFileName))
                IOUtilities.DeleteFile(destinationFileName, 5);
        }

        private static string CreateUniqueTempFolder()
        {
            // A GUID in N format keeps separate packaging runs from sharing a folder.
            var folderPath = Path.Combine(Path.GetTempPath(), "snapmark-diag-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        /// <summary>
        /// Cleanup failure is only logged, so it never overrides the archive result.
        /// </summary>
        private void TryDeleteDirectory(string folderPath)
        {
            try
            {
                if (Directory.Exists(folderPath))
                    Directory.Delete(folderPath, true);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Failed to clear temp folder '{0}'", folderPath);
            }
        }

        /// <summary>
        /// Math.Max makes zero or negative counts still try once. Each failed attempt sleeps 500
        /// ms, including the last, so five failures cost about 2.5 seconds before the warning.
        /// </summary>
        private bool CopyFile(string src, string dest, int numAttempts)
        {
            for (var count = 0; count < Math.Max(1, numAttempts); count++)
            {
                try
                {
                    File.Copy(src, dest, true);
                    return true;
                }
                catch
                {
                    Thread.Sleep(500);
                }
            }

            Logger.Warn("Failed to copy '{0}'", src);
            return false;
        }
    }
}
