using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core;
using Nordetia.Core.Services;
using Nordetia.Core.Utility;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Nordetia.Repository.Enums;
using Zejji.Entity;
using System.Linq.Expressions;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Nordetia.Core.Services
{
  public partial class LibraryMonitorService : DataAwareServiceBase, ILibraryMonitorService
  {
    /// <summary>
    /// Used only by the license-expired skip paths in the change handler; every other log call goes
    /// through the base class Logger.
    /// </summary>
    NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    IDirectoryEnumeratorService directoryEnumerator;
    IImageFileManagerService fileManagerService;
    ILicenseManagerService licenseManagerService;
    ILibraryService libraryService;
    IJobQueue jobQueue;
    IScheduledJobService scheduledJobService;
    ISettingsService settingsService;
    object locker = new object();

    bool isMonitoring = false;
    /// <summary>
    /// Keyed by library id, so each library has at most one live monitor; starting a library again
    /// first stops the existing one.
    /// </summary>
    Dictionary<long, LibraryMonitor> monitorsDict; // Dictionary<LibraryId, LibraryMonitor>
    // Libraries whose folder is currently unavailable (missing/inaccessible).
    // Map of LibraryId -> Path. Periodically re-checked by the recheck timer.
    Dictionary<long, string> skippedLibraries;
    /// <summary>
    /// Null whenever monitoring is stopped; the start and stop helpers create and dispose it under
    /// locker so it never runs twice.
    /// </summary>
    System.Threading.Timer skippedLibrariesRecheckTimer;
    /// <summary>
    /// Read only when the timer is created, so changing it after StartMonitoringAllLibraries has no
    /// effect until monitoring is stopped and restarted.
    /// </summary>
    public TimeSpan SkippedLibrariesRecheckInterval { get; set; } = TimeSpan.FromSeconds(60);

    // Constructor
    public LibraryMonitorService(IDbContextScopeFactory dbContextScopeFactory, IDirectoryEnumeratorService directoryEnumerator, ILibraryService libraryService, IImageFileManagerService fileManagerService, ILicenseManagerService licenseManagerService, IJobQueue jobQueue, IScheduledJobService scheduledJobService, ISettingsService settingsService) : base(dbContextScopeFactory, "LibraryMonitorService")
    {
      this.directoryEnumerator = directoryEnumerator;
      this.libraryService = libraryService;
      this.fileManagerService = fileManagerService;
      this.licenseManagerService = licenseManagerService;
      this.jobQueue = jobQueue;
      this.scheduledJobService = scheduledJobService;
      this.settingsService = settingsService;

      monitorsDict = new Dictionary<long, LibraryMonitor>();
      skippedLibraries = new Dictionary<long, string>();
    }

    public async Task StartMonitoringAllLibraries()
    {
      Logger.Debug("StartMonitoringAllLibraries()");

      // A second call while active returns early; otherwise every enabled library would be stopped
      // and rebuilt.
      if (isMonitoring)
      {
        Logger.Warn("StartMonitoring() is already monitoring!");
        return;
      }

      using (var dbContextScope = DbContextScopeFactory.Create())
      { // **** Begin DbContextScope *** (Creates shared DbContext instance for all repositories)

        // The library list is read inside the scope so the query uses the shared DbContext; the
        // await happens before locker is taken, because a lock cannot span an await.
        var libraries = await libraryService.GetQueryable().ToListAsync();

        lock (locker)
        {
          foreach (var library in libraries)
          {
            // Libraries with LiveFolderMonitoring off are not added to skippedLibraries either, so
            // the recheck timer never revives them.
            if (library.LiveFolderMonitoring) StartMonitoringLibrary(library);
          }
        }

      } // *** End DbContextScope Context ***

      // Set only after the monitors exist, so TryResumeMonitoringForLibrary stays a no-op during
      // startup.
      isMonitoring = true;
      // The timer starts even when nothing is skipped, because a monitor can fail later and add an
      // entry.
      StartSkippedLibrariesRecheckTimer();
    }

    public void StopMonitoringAllLibraries()
    {
      Logger.Debug("StopMonitoringAllLibraries()");

      // The timer is stopped before the monitors are torn down so a recheck cannot re-arm a
      // library halfway through shutdown.
      StopSkippedLibrariesRecheckTimer();

      lock (locker)
      {
        // The keys are copied first because StopMonitoringLibrary removes entries, and changing a
        // dictionary while enumerating it throws.
        long[] libraryIds = new long[monitorsDict.Count];
        monitorsDict.Keys.CopyTo(libraryIds, 0);
        foreach (var libraryId in libraryIds)
        {
          StopMonitoringLibrary(libraryId);
        }
        // Clearing here prevents a later StartMonitoringAllLibraries from resuming stale skipped
        // entries before it rebuilds the list.
        skippedLibraries.Clear();
        isMonitoring = false;
      }
    }

    /// <summary>
    /// Reached both under locker, from the start and resume paths, and possibly without it as a
    /// public method; locker is a Monitor lock, so re-entry from the same thread is allowed.
    /// </summary>
    public void StartMonitoringLibrary(Library library)
    {
      Logger.Debug("StartMonitoringLibrary({0})", library.Id);

      // Remove monitoring library if in current monitored list
      if (monitorsDict.ContainsKey(library.Id)) StopMonitoringLibrary(library.Id);

      // Add to dictionary
      if (!Directory.Exists(library.Path))
      {
        Logger.Warn("Library with Path '{0}' does not exist. Skipping monitoring of library...", library.Path);
        lock (locker)
        {
          skippedLibraries[library.Id] = library.Path;
        }
      }
      else
      {
        try
        {
          // Creating the monitor can throw IOException if the folder vanished after the existence
          // check; in that case nothing has been added to monitorsDict.
          var monitor = new LibraryMonitor(directoryEnumerator, library.Id, library.Path);
          monitor.LibraryFileChanged += LibraryMonitor_LibraryFileChanged;
          monitor.MonitorError += LibraryMonitor_MonitorError;
          // The monitor is registered only after both handlers are attached, so it is never listed
          // without its events wired.
          monitorsDict.Add(library.Id, monitor);
          lock (locker)
          {
            // A library that was previously skipped and now has a monitor must leave the skipped
            // list, otherwise the recheck would start it twice.
            skippedLibraries.Remove(library.Id);
          }
        }
        catch (IOException)
        {
          // The folder may have disappeared or become inaccessible after the existence check above.
          Logger.Warn("Library with Path '{0}' does not exist or is inaccessible. Skipping monitoring of library...", library.Path);
          lock (locker)
          {
            skippedLibraries[library.Id] = library.Path;
          }
        }
      }
    }
    public void StopMonitoringLibrary(long libraryId)
    {
      Logger.Debug("StopMonitoringLibrary({0})", libraryId);

      LibraryMonitor monitor = null;
      // Remove from dictionary
      if (monitorsDict.ContainsKey(libraryId))
      {
        monitor = monitorsDict[libraryId];
        // The handlers are detached before Dispose so that events raised during disposal do not
        // reach this service.
        monitor.LibraryFileChanged -= LibraryMonitor_LibraryFileChanged;
        monitor.MonitorError -= LibraryMonitor_MonitorError;
        monitorsDict.Remove(libraryId); 
        monitor.Dispose();
        monitor = null;
      }
      else
      {
        Logger.Warn("Unable to remove libraryId {0} as it was not registered!", libraryId);
      }
    }

    // Returns true if a monitor for the given library id is currently registered (i.e. live folder monitoring is active for it)
    public bool IsLibraryMonitored(long libraryId)
    {
      lock (locker)
      {
        return monitorsDict.ContainsKey(libraryId);
      }
    }

    // Attempts to (re)establish live folder monitoring for a single library. Two cases:
    //   1. The library is currently monitored but its folder has gone missing. The monitor is
    //      torn down and recorded as skipped so it can be re-armed later.
    //   2. The library is in skippedLibraries — start a fresh monitor.
    // No-op if monitoring has been stopped or if neither condition applies.
    public void TryResumeMonitoringForLibrary(long libraryId)
    {
      lock (locker)
      {
        if (!isMonitoring) return;

        // Case 1: Release any monitor that's still bound to a folder that no longer exists.
        if (monitorsDict.TryGetValue(libraryId, out var existingMonitor))
        {
          // A monitor whose folder still exists is left untouched, so this method can be called
          // freely on a healthy library.
          if (Directory.Exists(existingMonitor.Path)) return;
          Logger.Warn("Folder '{0}' for libraryId {1} no longer exists while being monitored; tearing down watcher so it can be re-armed when the folder becomes available again.", existingMonitor.Path, libraryId);
          // Teardown moves the library into skippedLibraries, so the Case 2 check below picks it
          // up in the same call and tries to re-arm it at once.
          TearDownMonitorUnderLock(existingMonitor);
        }

        // Case 2: Only skipped libraries need to be resumed.
        if (!skippedLibraries.ContainsKey(libraryId)) return;
      }

      // `libraryService.GetLibrary` issues a DB read; do it outside the lock to avoid holding it across I/O.
      try
      {
        // Exceptions here and in the restart are caught below, so a single bad library cannot
        // break the caller, which may be a timer callback.
        var library = libraryService.GetLibrary(libraryId);
        // If the library was deleted from the database it stays in skippedLibraries and is checked
        // again on every recheck.
        if (library == null) return;

        // Only resume monitoring if the library is configured for live folder monitoring;
        // otherwise drop it from the skipped list.
        if (!library.LiveFolderMonitoring)
        {
          lock (locker)
          {
            skippedLibraries.Remove(libraryId);
          }
          return;
        }

        lock (locker)
        {
          // The library may have been re-added by a concurrent caller while we were
          // fetching it from the DB.
          if (monitorsDict.ContainsKey(libraryId)) return;
          // Both checks are repeated after the DB read, because another thread may have started or
          // removed this library while locker was released.
          if (!skippedLibraries.ContainsKey(libraryId)) return;

          StartMonitoringLibrary(library);
          // StartMonitoringLibrary can skip the library again if its folder is still missing, so
          // success is read from the dictionary and not assumed.
          if (monitorsDict.ContainsKey(libraryId))
            Logger.Info("Resumed live folder monitoring for library '{0}' (folder became available)", library.Path);
        }
      }
      catch (Exception e)
      {
        Logger.Error(e, "Unexpected error attempting to resume monitoring for libraryId {0}", libraryId);
      }
    }

    // Timer callback: tries to resume monitoring for every library recorded as skipped. The ids
    // are copied under the lock, and each one is resumed outside it.
    private void RecheckSkippedLibraries(object state)
    {
      List<long> libraryIds;
      lock (locker)
      {
        libraryIds = skippedLibraries.Keys.ToList();
      }

      foreach (var libraryId in libraryIds)
        TryResumeMonitoringForLibrary(libraryId);
    }

    private void StartSkippedLibrariesRecheckTimer()
    {
      lock (locker)
      {
        if (skippedLibrariesRecheckTimer == null)
        {
          Logger.Debug("Starting skipped-libraries recheck timer");
          skippedLibrariesRecheckTimer = new System.Threading.Timer(
            RecheckSkippedLibraries,
            null,
            SkippedLibrariesRecheckInterval,
            SkippedLibrariesRecheckInterval);
        }
      }
    }

    private void StopSkippedLibrariesRecheckTimer()
    {
      lock (locker)
      {
        if (skippedLibrariesRecheckTimer != null)
        {
          Logger.Debug("Stopping skipped-libraries recheck timer");
          skippedLibrariesRecheckTimer.Dispose();
          skippedLibrariesRecheckTimer = null;
        }
      }
    }

    // **** Event Handlers ****

    void LibraryMonitor_LibraryFileChanged(object sender, LibraryFileChangedEventArgs e)
    {
      try
      {
        if (Logger.IsDebugEnabled)
        {
          Logger.Debug("Change Detected. LibraryId=>{0}; Type=>{1}; File=>'{2}'; IsDirectory=>{3}", e.LibraryId, e.ChangeType, Path.GetFileName(e.Path), e.IsDirectory);
          if (e.ChangeType == FileSystemChangeType.Renamed) Logger.Debug("Original File: '{0}'", e.OriginalPath);
          if (e.ChangeType == FileSystemChangeType.Moved) Logger.Debug("File Moved from '{0}' to '{1}'", e.OriginalPath, e.Path);
        }

        // Get Library
        var library = libraryService.GetLibrary(e.LibraryId);
        if (library == null)
        {
          Logger.Warn("Unable to find library matching id {0} for event!", e.LibraryId);
          return;
        }

        if (e.IsDirectory) // **** Folder Event ****
        {
          switch (e.ChangeType)
          {
            case FileSystemChangeType.Renamed:
            case FileSystemChangeType.Moved:
              fileManagerService.FolderMoved(library, e.OriginalPath, e.Path);

              // Requeue folder scan on new path if that folder scan path was queued already or a library folder scan job exists for the library
              var job = scheduledJobService.FindJobForLibraryAndJobType(e.LibraryId, JobType.LibraryScan);
              // job is a Task and .Result blocks this watcher callback until the scheduled-job
              // lookup finishes.
              if (jobQueue.CheckEnqueuedFolderScanJob(e.LibraryId) || job.Result != null)
              {
                FaceScanMode faceScanMode = (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;
                // The rescan uses VeryHigh priority so the moved folder's queued work is redone at
                // its new path ahead of ordinary scans.
                jobQueue.EnqueueFolderScan(e.LibraryId, e.Path, false, JobPriority.VeryHigh, faceScanMode);
              }
              break;
            case FileSystemChangeType.Removed:
              fileManagerService.FolderRemoved(library, e.Path);
              break;
            case FileSystemChangeType.Created:
              fileManagerService.FolderCreated(library, e.Path);

              // Trigger folder scan on new folder
              // If license is expired, skip folder scan enqueue
              if (licenseManagerService.IsLicenseExpired())
              {
                logger.Debug("Skipping folder scan enqueue due to expired license");
                // This returns from the whole handler, but FolderCreated has already updated the
                // catalogue, so only the scan is skipped.
                return;
              }

              FaceScanMode newFolderScanMode = (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;
              jobQueue.EnqueueFolderScan(e.LibraryId, e.Path, false, JobPriority.Normal, newFolderScanMode);
              break;
          }
        }
        else // **** File Event ****
        {
          switch (e.ChangeType)
          {
            case FileSystemChangeType.Renamed:
            case FileSystemChangeType.Moved:
              // Rename or move file
              ImageFileOperationResult renameOperationResult = fileManagerService.FileMoved(library, e.OriginalPath, e.Path);

              // Trigger file scan for changed files
              if (renameOperationResult != null && renameOperationResult.NordetiaImage != null && renameOperationResult.NordetiaImage.RequiresProcessing())
              {
                FaceScanMode faceScanMode = (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;
                jobQueue.EnqueueFileScan(renameOperationResult, false, JobPriority.High, faceScanMode);
              }

              // Cleanup removed files
              if (renameOperationResult != null && renameOperationResult.RemovedNordetiaImage != null) jobQueue.EnqueueJob(new FileCleanupJob(renameOperationResult.RemovedNordetiaImage));

              break;
            case FileSystemChangeType.Removed:
              // Ignore remove events for files that still exist or are excluded temp/original files
              if (File.Exists(PathAdapter.GetAdjustedPath(e.Path)))
              {
                Logger.Debug("Ignoring remove event for '{0}' because the file still exists. This can happen during metadata rewrite replace operations.", e.Path);
                break;
              }
              // The extension is lower-cased before the lookup, so EXCLUDED_EXT must hold
              // lower-case entries with the leading dot, as Path.GetExtension returns them.
              if (Nordetia.Core.Imaging.ImageUtils.EXCLUDED_EXT.Contains(Path.GetExtension(e.Path).ToLower()))
              {
                Logger.Debug("Ignoring remove event for excluded temp/original file '{0}'", e.Path);
                break;
              }

              // Remove file (and associated records)
              var removedOperationResult = fileManagerService.FileRemoved(library, e.Path, new ImageFileManagerServiceOptions()
              {
                ReportTask = true
              });

              // Enqueue FileCleanupJob for removed files that were known to the database.
              if (removedOperationResult.NordetiaImage != null
                  && removedOperationResult.NordetiaImage.Status == NordetiaImageStatus.Removed)
              {
                jobQueue.EnqueueJob(new FileCleanupJob(removedOperationResult.NordetiaImage));
              }
              break;
            case FileSystemChangeType.Created:
              // Create file (and associated records) if required
              // If license is expired, skip file scan enqueue
              if (licenseManagerService.IsLicenseExpired())
              {
                logger.Debug("Skipping file scan enqueue due to expired license");
                // With an expired license a new file is neither catalogued nor scanned, because
                // FileModified runs only after this check.
                return;
              }
              ImageFileOperationResult createdOperationResult = fileManagerService.FileModified(library, e.Path);
              if (createdOperationResult != null)
              {
                // Trigger file scan
                FaceScanMode faceScanMode = (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;
                jobQueue.EnqueueFileScan(createdOperationResult, false, JobPriority.High, faceScanMode);

                // Cleanup removed files
                if (createdOperationResult.RemovedNordetiaImage != null) jobQueue.EnqueueJob(new FileCleanupJob(createdOperationResult.RemovedNordetiaImage));
              }
              break;
            case FileSystemChangeType.Modified:
              // Modify file (and associated records)
              ImageFileOperationResult fileModifiedOperationResult = fileManagerService.FileModified(library, e.Path);
              bool shouldEnqueue = true;
              if (fileModifiedOperationResult != null)
              {
                // A change that the file manager reports as having no modification type, such as a
                // timestamp-only touch, does not trigger a rescan; cleanup of a replaced record
                // still runs.
                if (fileModifiedOperationResult.OperationType == ImageFileOperationType.Changed && fileModifiedOperationResult.ModificationType == ImageFileModificationType.None) shouldEnqueue = false;

                // Trigger file scan
                if (shouldEnqueue)
                {
                  FaceScanMode faceScanMode = (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;
                  jobQueue.EnqueueFileScan(fileModifiedOperationResult, false, JobPriority.High, faceScanMode);
                }

                // Cleanup removed files
                if (fileModifiedOperationResult.RemovedNordetiaImage != null) jobQueue.EnqueueJob(new FileCleanupJob(fileModifiedOperationResult.RemovedNordetiaImage));
              }
              break;
          }
        }

      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Unexpected error handling file changed event!");
      }
    }

    /// <summary>
    /// The sender check makes sure only LibraryMonitor instances are torn down; any other sender is
    /// ignored.
    /// </summary>
    void LibraryMonitor_MonitorError(object sender, EventArgs e)
    {
      // The monitor failed. Release the dictionary entry so it can be re-armed once the folder is back.
      if (!(sender is LibraryMonitor monitor)) return;

      lock (locker)
      {
        // Avoid removing a replacement monitor that's already been registered for the same library.
        if (monitorsDict.TryGetValue(monitor.LibraryId, out var current) && ReferenceEquals(current, monitor))
        {
          Logger.Warn("File system watcher failed for libraryId {0} ('{1}'); releasing monitor so it can be re-armed when the folder becomes available again.", monitor.LibraryId, monitor.Path);
          TearDownMonitorUnderLock(monitor);
        }
      }
    }

    // Caller MUST hold `locker`. Tears down a monitor and records it as skipped so it can be
    // re-armed once the folder becomes available again.
    private void TearDownMonitorUnderLock(LibraryMonitor monitor)
    {
      monitor.LibraryFileChanged -= LibraryMonitor_LibraryFileChanged;
      monitor.MonitorError -= LibraryMonitor_MonitorError;
      monitorsDict.Remove(monitor.LibraryId);
      monitor.Dispose();
      // The library is recorded as skipped after disposal, so later rechecks can start a fresh
      // monitor for this path.
      skippedLibraries[monitor.LibraryId] = monitor.Path;
    }

    // Walks every active monitor and releases any whose underlying folder is gone.
    private void ValidateActiveMonitors()
    {
      lock (locker)
      {
        // Stale monitors are collected first and torn down afterwards, because
        // TearDownMonitorUnderLock removes them from monitorsDict.
        List<LibraryMonitor> stale = null;
        foreach (var monitor in monitorsDict.Values)
        {
          if (!Directory.Exists(monitor.Path))
          {
            if (stale == null) stale = new List<LibraryMonitor>();
            stale.Add(monitor);
          }
        }

        if (stale == null) return;

        foreach (var monitor in stale)
        {
          Logger.Warn("Folder '{0}' for libraryId {1} no longer exists while being monitored; tearing down watcher so it can be re-armed when the folder becomes available again.", monitor.Path, monitor.LibraryId);
          TearDownMonitorUnderLock(monitor);
        }
      }
    }
  }
}
