using EntityFrameworkCore.DbContextScope;
using LibraryWatching;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Extensions;
using Nordetia.Core.Imaging;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Monitors changes in libraries and outputs those changes.
    /// Updates repository for after each change.
    /// </summary>
    public class LibraryMonitorService : DataAwareServiceBase, ILibraryMonitorService
    {
        #region Private Variables

        private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private IDirectoryEnumeratorService _directoryEnumeratorService;
        private IImageFileManagerService _imageFileManagerService;
        private ILicenseManagerService _licenseManagerService;
        private ILibraryService _libraryService;
        private IJobQueue _jobQueue;
        private IScheduledJobService _scheduledJobService;

        private object _lockMonitors;
        private bool _monitorsCreated;
        private Dictionary<long, LibraryFileWatcher> _libraryMonitors;

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts monitoring all libraries that have monitoring enabled. Does nothing
        /// if library monitoring is already running.
        /// </summary>
        public async Task StartMonitoringAllLibraries()
        {
            Logger.Debug("Start monitoring all libraries");

            if (_monitorsCreated)
            {
                Logger.Warn("StartMonitoringAllLibraries called more than once");
                return;
            }

            using (DbContextScopeFactory.Create())
            {
                // Get the list of libraries.
                var libraries = await _libraryService.GetQueryable().ToListAsync();

                // The lock is taken after the await, so it is never held across an asynchronous
                // wait. It guards the dictionary against concurrent start and stop calls.
                lock (_lockMonitors)
                {
                    foreach (var library in libraries)
                    {
                        if (library.LiveFolderMonitoring)
                            StartMonitoringLibrary(library);
                    }
                }
            }

            // The flag is set only after every monitor has been created, so a second call made
            // while the first is still awaiting the library query is not blocked by it.
            _monitorsCreated = true;
        }

        /// <summary>
        /// Stops monitoring all libraries. Does nothing if library monitoring
        /// is not running.
        /// </summary>
        public void StopMonitoringAllLibraries()
        {
            Logger.Debug("Stop monitoring all libraries");

            lock (_lockMonitors)
            {
                // Keys are copied into an array first because StopMonitoringLibrary removes
                // entries from the dictionary, and removing while enumerating Keys directly would
                // throw.
                long[] libraryIds = new long[_libraryMonitors.Count];
                _libraryMonitors.Keys.CopyTo(libraryIds, 0);

                // Stop monitoring each folder one by one.
                foreach (var libraryId in libraryIds)
                    StopMonitoringLibrary(libraryId);

                _monitorsCreated = false;
            }
        }

        /// <summary>
        /// Start monitoring the folder of the library in realtime.
        /// </summary>
        /// <param name="library">Library to be scanned.</param>
        public void StartMonitoringLibrary(Library library)
        {
            Logger.Debug("Start monitoring library folder: {0}", library.Id);

            // First make sure this library is not already monitored for realtime changes.
            if (_libraryMonitors.ContainsKey(library.Id))
                StopMonitoringLibrary(library.Id);

            // Make sure the folder actually exists.
            if (!Directory.Exists(library.Path))
            {
                Logger.Warn("Library folder does not exist: {0}", library.Path);
                return;
            }

            // Creating the watcher can throw IOException when the drive goes away between the
            // existence check and this call. The library is then simply left unmonitored.
            try
            {
                // Start watching the library folder for change in realtime.
                var monitor = new LibraryFileWatcher(_directoryEnumeratorService, library.Id, library.Path);
                monitor.AddFileChanged(new EventHandler<LibraryFileChangedEventArgs>(FileChangedOnRealtime));
                _libraryMonitors.Add(library.Id, monitor);
            }
            catch (IOException)
            {
                Logger.Warn("Unable to monitor library folder. Is the disk removed? Folder: {0}", library.Path);
            }
        }

        /// <summary>
        /// Stop monitoring the folder of a library in realtime.
        /// </summary>
        /// <param name="libraryId">Id of the library to stop monitoring.</param>
        public void StopMonitoringLibrary(long libraryId)
        {
            Logger.Debug("Stop monitoring library folder", libraryId);

            // Make sure that this library is being monitored for realtime changes.
            if (_libraryMonitors.ContainsKey(libraryId))
            {
                var monitor = _libraryMonitors[libraryId];
                // A new delegate is built here, but it still unsubscribes because delegates
                // compare equal by target and method, so it matches the handler added when the
                // monitor was created.
                monitor.RemoveFileChanged(new EventHandler<LibraryFileChangedEventArgs>(FileChangedOnRealtime));
                // The entry is removed before Dispose so the dictionary never holds a disposed
                // monitor, even if Dispose throws.
                _libraryMonitors.Remove(libraryId);
                monitor.Dispose();
                monitor = null;
            }
            else
                Logger.Warn("Stop monitoring called on a library that was not being monitored", libraryId);
        }

        #endregion

        #region Events

        /// <summary>
        /// Runs on the watcher's thread. Every exception is caught and logged here, because one
        /// that escaped an event handler could take down the watcher or the process.
        /// </summary>
        private void FileChangedOnRealtime(object sender, LibraryFileChangedEventArgs e)
        {
            try
            {
                #region Realtime Change Logging

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("FileChangedOnRealtime: LibraryId={0}, ChangeType={1}, Name={2}, Dir={3}",
                        e.LibraryId,
                        e.ChangeType,
                        Path.GetFileName(e.Path),
                        e.IsDirectory
                     );

                    if (e.ChangeType == FileSystemChangeType.Renamed)
                        Logger.Debug("   Old Name: " + e.OriginalPath);

                    if (e.ChangeType == FileSystemChangeType.Moved)
                        Logger.Debug("   From " + e.OriginalPath + " to " + e.Path);
                }

                #endregion

                // Get the library object associated with the change notification.
                var library = _libraryService.GetLibrary(e.LibraryId);
                // Notifications can still arrive after a library is deleted and before its watcher
                // stops, so a missing library is logged and ignored.
                if (library == null)
                {
                    Logger.Warn("Realtime notification encountered a missing library {0}", e.LibraryId);

                    return;
                }

                // Handle folders.
                if (e.IsDirectory)
                {
                    switch (e.ChangeType)
                    {
                        case FileSystemChangeType.Renamed:
                        case FileSystemChangeType.Moved:
                            // Update any images in our library and update the database.
                            _imageFileManagerService.FolderMoved(library, e.OriginalPath, e.Path);

                            {
                                // Check if there is a library scan job that should be updated.
                                var scheduledJob = _scheduledJobService.FindJobForLibraryAndJobType(e.LibraryId, JobType.LibraryScan);
                                var hasFolderScanJob = _jobQueue.CheckEnqueuedFolderScanJob(e.LibraryId);

                                // Blocks on the scheduled-job lookup task. A folder rescan at the
                                // new path is queued only when a library scan is already pending
                                // or scheduled, so a rename does not start a scan by itself.
                                if (hasFolderScanJob || scheduledJob.Result != null)
                                    _jobQueue.EnqueueFolderScan(e.LibraryId, e.Path, false, JobPriority.VeryHigh);
                            }
                            break;
                        case FileSystemChangeType.Removed:
                            // Update library database for removed files.
                            _imageFileManagerService.FolderRemoved(library, e.Path);
                            break;
                        case FileSystemChangeType.Created:
                            // Update library database for added files.
                            _imageFileManagerService.FolderCreated(library, e.Path);

                            // Verify that the license is not expired.
                            if (_licenseManagerService.IsLicenseExpired())
                            {
                                logger.Debug("Realtime new folder processing does not run when license is expired");

                                break;
                            }

                            // Scan new folders for de-duping.
                            _jobQueue.EnqueueFolderScan(e.LibraryId, e.Path, false, JobPriority.Normal);
                            break;
                    }
                }
                // Handle files.
                else
                {
                    switch (e.ChangeType)
                    {
                        case FileSystemChangeType.Renamed:
                        case FileSystemChangeType.Moved:
                            var result = _imageFileManagerService.FileMoved(library, e.OriginalPath, e.Path);

                            // Only moved files whose image still needs processing are rescanned.
                            // Otherwise a plain move only updates the path.
                            bool requiresProcessing = result.NordetiaImage.RequiresProcessing();

                            if (requiresProcessing)
                                _jobQueue.EnqueueFileScan(result, false, JobPriority.High);

                            // If an image was removed from the system as a result of the move. This happens when the new path is already associated with a file.
                            // Cleanup removed image when the job completes.
                            if (result.RemovedNordetiaImage != null)
                                _jobQueue.EnqueueJob(new FileCleanupJob(result.RemovedNordetiaImage));

                            break;
                        case FileSystemChangeType.Removed:
                            // Files with excluded extensions are still removed from the catalogue,
                            // but they do not report a task.
                            bool skipTask = ImageUtils.EXCLUDED_EXT.Contains(Path.GetExtension(e.Path).ToLower());
                            result = _imageFileManagerService.FileRemoved(library, e.Path, new ImageFileManagerServiceOptions { ReportTask = !skipTask });

                            // Cleanup is queued only when the removal actually marked an image as
                            // Removed. Removing an unknown or non-image file queues nothing.
                            bool removedFromCollection = (result.NordetiaImage != null && result.NordetiaImage.Status == NordetiaImageStatus.Removed);

                            // If file removal resulted in removal of an actual image instance, needs to be cleaned up from collections.
                            if (removedFromCollection)
                                _jobQueue.EnqueueJob(new FileCleanupJob(result.NordetiaImage));

                            break;
                        case FileSystemChangeType.Created:
                            // Verify that the license is not expired.
                            if (_licenseManagerService.IsLicenseExpired())
                            {
                                logger.Debug("Realtime file processing does not run when license is expired");

                                break;
                            }

                            // Update records when files are added to the library.
                            result = _imageFileManagerService.FileModified(library, e.Path);

                            // Enqueue file to be scanned.
                            _jobQueue.EnqueueFileScan(result, false, JobPriority.High);

                            // If an image was removed from the system as a result of the change. This happens when the new path is already associated with a file.
                            // Cleanup removed image when the job completes.
                            if (result.RemovedNordetiaImage != null)
                                _jobQueue.EnqueueJob(new FileCleanupJob(result.RemovedNordetiaImage));
                            break;
                        case FileSystemChangeType.Modified:
                            // Update records when files are modified in the library.
                            result = _imageFileManagerService.FileModified(library, e.Path);

                            // If file didn't change, skip scanning it.
                            bool skipProcessing = (result.OperationType == ImageFileOperationType.Changed && result.ModificationType == ImageFileModificationType.None);

                            // Enqueue file to be scanned.
                            if (skipProcessing == false)
                                _jobQueue.EnqueueFileScan(result, false, JobPriority.High);

                            // If an image was removed from the system as a result of the change. This happens when the new path is already associated with a file.
                            // Cleanup removed image when the job completes.
                            if (result.RemovedNordetiaImage != null)
                                _jobQueue.EnqueueJob(new FileCleanupJob(result.RemovedNordetiaImage));

                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "FileChangedOnRealtime: LibraryID={0}", e.LibraryId);
            }
        }

        #endregion
    }
}
