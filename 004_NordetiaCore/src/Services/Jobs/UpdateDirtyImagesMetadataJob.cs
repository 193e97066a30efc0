using Microsoft.EntityFrameworkCore;
using MvvmCross;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs;

/// <summary>
/// Writes pending metadata for dirty images, either a given set of IDs or every dirty image in the
/// catalog. It writes through one shared ExifTool batch session and is watched by a stall watchdog.
/// </summary>
public class UpdateDirtyImagesMetadataJob : BaseJob, IJob
{
    /// <summary>
    /// Declared with "new" so this class logs under its own name instead of through the logger of
    /// BaseJob.
    /// </summary>
    public static new ILogger logger = LogManager.GetCurrentClassLogger();

    private readonly INordetiaImageService nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
    private readonly INordetiaImageMetadataWriter nordetiaImageMetadataWriter = Mvx.IoCProvider.Resolve<INordetiaImageMetadataWriter>();
    private readonly IDbContextScopeFactory dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
    private readonly ILicenseManagerService licenseManager = Mvx.IoCProvider.Resolve<ILicenseManagerService>();
    private readonly ISettingsService settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
    private readonly ILibraryService libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
    private readonly IBackgroundJobManagerService backgroundJobManagerService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();

    private readonly long[] nordetiaImageIds;
    private JobPriority jobPriority;

    /// <summary>
    /// How long the metadata-writing batch loop may go without completing an image before the watchdog
    /// treats it as a hard stall and recycles the ExifTool batch process. A wedged ExifTool blocks in an
    /// uninterruptible OS write, so killing the process is the only thing that unblocks the job. Generous
    /// enough that a slow shared volume won't be recycled, tight enough that a real hang self-recovers.
    /// </summary>
    private const double StallWatchdogTimeoutMinutes = 5;
    /// <summary>
    /// The watchdog checks progress every 20 seconds, so a stall is acted on between 5:00 and about
    /// 5:20 minutes after the last progress.
    /// </summary>
    private const int StallWatchdogPollIntervalMs = 20000;

    // Resolved via reflection because ExifToolBatchSession lives in NORDETIA.Windows.Tray, which depends on
    // this assembly, so it cannot be referenced directly without a circular project reference.
    // Keeping the name as a single constant makes the contract with the Windows assembly
    // explicit and easy to audit when either side is refactored.
    private const string BatchSessionTypeName = "Nordetia.Windows.Tray.Services.Imaging.ExifToolBatchSession, NORDETIA.Windows.Tray";

    public JobPriority Priority => jobPriority;

    /// <summary>
    /// True when this job was created without a specific set of image IDs, meaning the scheduler
    /// will want to merge it with other full-catalog dirty-metadata jobs.
    /// </summary>
    public bool IsFullCatalogJob => nordetiaImageIds == null || nordetiaImageIds.Length == 0;

    /// <summary>
    /// Specific image IDs this job will process. Empty for full-catalog scans.
    /// </summary>
    public IReadOnlyList<long> ImageIds => nordetiaImageIds ?? Array.Empty<long>();

    /// <summary>
    /// Shared progress signal for the metadata-writing batch. The main loop updates it around each blocking
    /// per-image write, and the watchdog reads it to decide whether the batch is making progress or has
    /// hung on a wedged ExifTool. Tracking the in-flight item lets the watchdog recover even when a single
    /// image blocks forever on the very first write, where there is no completed-item baseline.
    /// </summary>
    private sealed class MetadataExportProgress
    {
        /// <summary>
        /// Number of images that have finished (successfully, as no-ops, or as failures) this run.
        /// </summary>
        public int CompletedCount { get; private set; }

        /// <summary>
        /// The item currently being written, or null between writes / before the first write completes.
        /// </summary>
        public volatile string CurrentItem;

        /// <summary>
        /// True while a metadata write for <see cref="CurrentItem"/> is in flight.
        /// </summary>
        public volatile bool ItemInProgress;

        /// <summary>
        /// Starts at construction time, so the idle window is measured even before the first Touch.
        /// </summary>
        private long _lastProgressUtcTicks = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Records that useful work just happened, resetting the idle window.
        /// </summary>
        public void Touch() => Interlocked.Exchange(ref _lastProgressUtcTicks, DateTime.UtcNow.Ticks);

        /// <summary>
        /// Sets the item before the flag and the timestamp, so a watchdog that sees the write in
        /// flight also sees which item it is.
        /// </summary>
        public void BeginItem(string item)
        {
            CurrentItem = item;
            ItemInProgress = true;
            Interlocked.Exchange(ref _lastProgressUtcTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Called from a finally block, so failures and cancellations also count as completed. Only
        /// the job loop writes CompletedCount, so the plain increment is enough. The watchdog only
        /// reads it for logging.
        /// </summary>
        public void EndItem()
        {
            ItemInProgress = false;
            CompletedCount++;
            Interlocked.Exchange(ref _lastProgressUtcTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Time elapsed since the last recorded progress. On long-running jobs when the batch is idle this
        /// reports how long since an image finished; while blocked on a single image it reports how long
        /// that write has not returned.
        /// </summary>
        public TimeSpan IdleTime => DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastProgressUtcTicks));

        /// <summary>
        /// Resets the idle window after the watchdog recycles the batch, so the next write gets a fresh
        /// allowance rather than being recycled again immediately.
        /// </summary>
        public void ResetBaseline() => Interlocked.Exchange(ref _lastProgressUtcTicks, DateTime.UtcNow.Ticks);
    }

    public UpdateDirtyImagesMetadataJob(JobPriority jobPriority = JobPriority.Low)
    {
        logger.Debug($"UpdateDirtyImagesMetadataJob() ctor. Priority: {jobPriority}");
        this.jobPriority = jobPriority;
    }

    /// <summary>
    /// A null or empty array makes this a full-catalog job (see IsFullCatalogJob). Execute only
    /// runs the database query when the array is null, so an empty array processes nothing.
    /// </summary>
    public UpdateDirtyImagesMetadataJob(long[] nordetiaImageIds, JobPriority jobPriority = JobPriority.Low)
    {
        if (nordetiaImageIds != null && nordetiaImageIds.Any() && logger.IsDebugEnabled)
        {
            logger.Debug($"UpdateDirtyImagesMetadataJob() ctor. Ids : {string.Join(",", nordetiaImageIds)}. Priority: {jobPriority}");
        }
        this.nordetiaImageIds = nordetiaImageIds;
        this.jobPriority = jobPriority;
    }

    /// <summary>
    /// Runs until the token is cancelled. After each stall it reports the stall and resets the
    /// baseline, so it fires at most once per timeout window.
    /// </summary>
    private async Task RunMetadataExportStallWatchdog(CancellationToken token, MetadataExportProgress stallState)
    {
        // Looked up by reflection (see BatchSessionTypeName). If the Windows-only session type or its
        // KillStalledProcesses hook is unavailable, the watchdog only reports stalls instead of throwing.
        var reflectionAvailable = true;

        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(StallWatchdogPollIntervalMs, token);
            }
            catch (TaskCanceledException)
            {
                // Cancellation ends the watchdog quietly. Execute cancels it in its finally block.
                break;
            }

            var idle = stallState.IdleTime;

            // A user-paused batch is allowed to idle arbitrarily long waiting to resume, so the watchdog
            // only fires when the job is making no progress despite not being paused.
            if (backgroundJobManagerService != null && backgroundJobManagerService.IsPaused())
            {
                // The baseline is left as it is here. WaitWhilePaused keeps touching it while the
                // pause lasts.
                continue;
            }

            if (idle.TotalMinutes < StallWatchdogTimeoutMinutes)
            {
                continue;
            }

            var killed = 0;
            if (reflectionAvailable)
            {
                try
                {
                    var sessionType = Type.GetType(BatchSessionTypeName);
                    var killMethod = sessionType?.GetMethod("KillStalledProcesses", new[] { typeof(TimeSpan) });

                    if (killMethod != null)
                    {
                        // Passes the measured idle time to the kill hook. Process age relative to
                        // that span is decided in the Windows assembly.
                        killed = (int)killMethod.Invoke(null, new object[] { idle });
                    }
                    else
                    {
                        reflectionAvailable = false;
                        logger.Warn("Metadata export watchdog: ExifToolBatchSession.KillStalledProcesses not found - watchdog can only report stalls, not recover them");
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Metadata export watchdog: failed to invoke ExifTool stall recovery");
                }
            }

            var lastItem = stallState.CurrentItem ?? "<unknown>";
            var completed = stallState.CompletedCount;

            if (killed > 0)
            {
                logger.Error(
                    "Metadata export watchdog: no metadata-write progress for {0:F1}m while writing '{1}' ({2} image(s) completed this run). Killed {3} stalled stay-open ExifTool process(es); the interrupted write fails fast and the job continues with the next image.",
                    idle.TotalMinutes, lastItem, completed, killed);
            }
            else
            {
                logger.Warn(
                    "Metadata export watchdog: no metadata-write progress for {0:F1}m while writing '{1}' ({2} image(s) completed this run) but no stalled ExifTool process was found. The job appears blocked outside metadata writing (database or file I/O); continuing to monitor.",
                    idle.TotalMinutes, lastItem, completed);
            }

            // Give newly spawned ExifTool processes a fresh allowance before judging progress again.
            stallState.ResetBaseline();
        }
    }

    /// <summary>
    /// Checks the setting and the license, collects the dirty images, drops those in offline
    /// libraries, and writes them one by one. Targeted jobs then re-enqueue any image that is still
    /// dirty.
    /// </summary>
    public async Task Execute(CancellationToken token)
    {
        var settings = settingsService.GetSettings();

        if (!settings.ExportImageMetadata)
        {
            logger.Info($"License does not support image metadata export or settings option for exporting image exports is unchecked");
            return;
        }

        // License validation may still be in progress right after startup, so wait briefly
        // for the feature to become available before giving up.
        if (!licenseManager.IsFeatureSupported(SupportedFeature.ExportMetadata))
        {
            // Waits at most 20 × 250 ms, which is 5 seconds, for license validation. Cancellation
            // during the delay throws out of Execute before any task is reported.
            for (var i = 0; i < 20 && !licenseManager.IsFeatureSupported(SupportedFeature.ExportMetadata); i++)
                await Task.Delay(250, token);
        }

        if (!licenseManager.IsFeatureSupported(SupportedFeature.ExportMetadata))
        {
            logger.Info($"License does not support image metadata export or settings option for exporting image exports is unchecked");
            return;
        }



        var taskId = TaskReportingService.GetTaskId();

        TaskReportingService.ReportOngoingEvent(taskId, Strings.Task_Report_DirtyImageUpdate, Strings.Task_Category_Writing_Metadata);

        try
        {
            IList<NordetiaImage> dirtyImages;

            // Only a null array runs the catalog query. An empty array takes the else branch and
            // yields no images.
            if (nordetiaImageIds == null)
            {
                logger.Debug($"No image ids passed to job. Querying db for dirty images..");
                dirtyImages = await nordetiaImageService.GetMetadataDirtyImages();
                logger.Info("Database returned {0} dirty images", dirtyImages?.Count);
            }
            else
            {
                logger.Info("Updating image metadata on {0} images", nordetiaImageIds?.Length);
                dirtyImages = new List<NordetiaImage>();
                // All lookups share one read-only scope, and ImageFiles is loaded eagerly because
                // the library filter and ShouldAttemptMetadataWrite both read it.
                using (dbContextScopeFactory.CreateReadOnly())
                {
                    foreach (var nordetiaImageId in nordetiaImageIds)
                    {
                        var nordetiaImage =
                            await nordetiaImageService.GetQueryable()
                                .Include(t => t.ImageFiles)
                                .FirstOrDefaultAsync(t => t.Id == nordetiaImageId);
                        if (nordetiaImage != null && nordetiaImage.RequiresMetadataUpdate() && ShouldAttemptMetadataWrite(nordetiaImage))
                            dirtyImages.Add(nordetiaImage);
                        else if (logger.IsDebugEnabled)
                            logger.Debug("Skipping metadata write for imageId {0}: exists={1}, needsUpdate={2}, version={3}, processed={4}", nordetiaImageId, nordetiaImage != null, nordetiaImage?.RequiresMetadataUpdate(), nordetiaImage?.MetadataVersion, nordetiaImage?.MetadataProcessed);
                    }
                }
            }

            // Runs after both branches, so targeted jobs also skip images in offline libraries.
            dirtyImages = FilterToImagesWithAvailableLibraries(dirtyImages);

            object batchSession = null;
            Type batchSessionManagerType = null;

            var stallState = new MetadataExportProgress();
            // Touches again right before the watchdog starts, so the time spent querying and
            // filtering is not counted as a stall.
            stallState.Touch();

            // Linked to the job token, so cancelling the job also stops the watchdog. The finally
            // block cancels it on every other exit.
            var watchdogCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var watchdogTask = Task.Run(() => RunMetadataExportStallWatchdog(watchdogCts.Token, stallState));

            try
            {
                // A session is only created when there is work to do. An empty batch still starts
                // and stops the watchdog.
                if (dirtyImages.Count > 0)
                {
                    logger.Info($"Creating ExifTool batch session for {dirtyImages.Count} images");
                    try
                    {
                        var sessionType = Type.GetType(BatchSessionTypeName);
                        batchSessionManagerType = Type.GetType("Nordetia.Windows.Tray.Services.Imaging.ExifToolBatchSessionManager, NORDETIA.Windows.Tray");

                        if (sessionType != null && batchSessionManagerType != null)
                        {
                            batchSession = Activator.CreateInstance(sessionType);

                            var setMethod = batchSessionManagerType.GetMethod("SetCurrentSession");
                            if (setMethod != null)
                            {
                                // SetCurrentSession registers the session with the manager type,
                                // presumably so the writer can find it. If any step fails, writes
                                // go through the writer's standard mode.
                                setMethod.Invoke(null, new object[] { batchSession });
                                logger.Info("ExifTool batch session created and set as thread-local");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Could not create batch session, will use standard mode");
                        batchSession = null;
                        batchSessionManagerType = null;
                    }
                }

                var attemptedImageIds = new List<long>(dirtyImages.Count);

                for (int i = 0; i < dirtyImages.Count; i++)
                {
                    // Settings are read again on each item, so unticking export stops the batch
                    // after the current image. This uses break rather than return, so the
                    // follow-up enqueue still runs.
                    if (!settingsService.GetSettings().ExportImageMetadata)
                    {
                        logger.Info($"Job terminating because user settings suggest user does not want to export image metadata");
                        break;
                    }

                    if (token.IsCancellationRequested)
                    {
                        logger.Info("Cancellation Requested. Exiting..");
                        return;
                    }

                    // The token is checked on both sides of the pause wait, because a user may
                    // cancel while paused.
                    await WaitWhilePaused(token, stallState);

                    if (token.IsCancellationRequested)
                    {
                        logger.Info("Cancellation Requested. Exiting..");
                        return;
                    }

                    var dirtyImage = dirtyImages[i];
                    // The ID is recorded before the write, so images whose write threw are still
                    // rechecked for a follow-up.
                    attemptedImageIds.Add(dirtyImage.Id);

                    TaskReportingService.ReportOngoingEvent(taskId, string.Format(Strings.Task_Report_DirtyImageUpdateFile, GetTaskReportPath(dirtyImage)), dirtyImages.Count, i, Strings.Task_Category_Writing_Metadata);

                    // Mark this item in flight so the watchdog can recover a wedge on the first item too.
                    stallState.BeginItem(GetTaskReportPath(dirtyImage));

                    try
                    {
                        await nordetiaImageMetadataWriter.ConditionallyWriteImageMetadata(dirtyImage.Id);
                    }
                    catch (Exception ex)
                    {
                        // Cancellation surfaced by the writer ends the job without logging an
                        // error. The finally blocks still clean up.
                        if (Extensions.IsTaskCancelledException(ex)) return;
                        logger.Error(ex, "Error while updating dirty image metadata {0}", dirtyImage.Name);
                    }
                    finally
                    {
                        stallState.EndItem();
                    }
                }

                // This runs only when the loop ends normally or through the settings break. A
                // cancellation return skips it.
                await EnqueueFollowUpForStillDirtyImages(attemptedImageIds, token);
                // The follow-up queries are database work and could take a while, so this keeps
                // the watchdog from counting that time as a stall.
                stallState.Touch();
            }
            finally
            {

                // The session is cleared from the manager before it is disposed, so the manager is
                // never left holding a disposed session.
                if (batchSession != null && batchSessionManagerType != null)
                {
                    try
                    {
                        var clearMethod = batchSessionManagerType.GetMethod("ClearCurrentSession");
                        if (clearMethod != null)
                        {
                            clearMethod.Invoke(null, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error clearing batch session from manager");
                    }
                }

                if (batchSession != null)
                {
                    try
                    {
                        if (batchSession is IDisposable disposable)
                        {
                            logger.Info("Disposing ExifTool batch session");
                            disposable.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Error disposing batch session");
                    }
                }

                watchdogCts.Cancel();
                // Waits at most 2 seconds for the watchdog to exit and ignores any fault, so
                // shutdown cannot hang on the watchdog.
                try { watchdogTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
                watchdogCts.Dispose();
            }
        }
        finally
        {
            // Reports task completion on every path, including the early returns for cancellation.
            TaskReportingService.TaskCompleted(taskId);
        }
    }

    /// <summary>
    /// Returns true when there is no recorded failure. Returns true when a failure has no source
    /// timestamp. Otherwise returns true only if some file or sidecar was written after the
    /// failure's source timestamp. Example: failure at 10:00 and sidecar written at 10:05 means the
    /// write is retried.
    /// </summary>
    private bool ShouldAttemptMetadataWrite(NordetiaImage nordetiaImage)
    {
        if (nordetiaImage == null || !nordetiaImage.MetadataWriteFailed)
            return true;

        // A previous write failed. Retry only once the image file or its sidecar has been modified
        // since the failure was recorded, so the same failure isn't repeated on every run.
        if (!nordetiaImage.MetadataWriteFailureSourceLastWriteTimeUtc.HasValue)
            return true;

        // A null ImageFiles collection counts as unchanged, so the write is not retried.
        return nordetiaImage.ImageFiles != null && nordetiaImage.ImageFiles.Any(f => f.FileLastWriteTimeUtc > nordetiaImage.MetadataWriteFailureSourceLastWriteTimeUtc.Value ||
            (f.SidecarFileLastWriteTimeUtc.HasValue && f.SidecarFileLastWriteTimeUtc.Value > nordetiaImage.MetadataWriteFailureSourceLastWriteTimeUtc.Value));
    }

    private async Task EnqueueFollowUpForStillDirtyImages(IList<long> attemptedImageIds, CancellationToken token)
    {
        // Only jobs targeted at specific image IDs re-enqueue images that are still dirty;
        // full-catalog scans leave them to the next scan.
        if (attemptedImageIds == null || attemptedImageIds.Count == 0 || token.IsCancellationRequested)
            return;

        // Full-catalog jobs never re-enqueue. Only targeted jobs do.
        if (nordetiaImageIds == null || nordetiaImageIds.Length == 0)
            return;

        try
        {
            // Reload each attempted image from the database to see whether it is still dirty.
            var stillDirtyIds = new List<long>();
            using (dbContextScopeFactory.CreateReadOnly())
            {
                // Distinct guards against duplicate IDs in the input array.
                foreach (var imageId in attemptedImageIds.Distinct())
                {
                    var image = await nordetiaImageService.FindAsync(imageId);
                    // Don't re-enqueue images whose write failed or whose file is missing;
                    // running again would not resolve those.
                    if (image != null
                        && image.RequiresMetadataUpdate()
                        && !image.MetadataWriteFailed
                        && !string.Equals(image.MetadataWriteFailureCategory, "FileMissing", StringComparison.OrdinalIgnoreCase))
                        stillDirtyIds.Add(imageId);
                }
            }

            if (stillDirtyIds.Count == 0 || token.IsCancellationRequested)
                return;

            logger.Info("Re-enqueueing metadata write for {0} image(s) still dirty after transient contention", stillDirtyIds.Count);
            var jobQueue = Mvx.IoCProvider.Resolve<IJobQueue>();
            // The follow-up is always Low priority, whatever this job's priority was.
            jobQueue.EnqueueJob(new UpdateDirtyImagesMetadataJob(stillDirtyIds.ToArray(), JobPriority.Low));
        }
        catch (Exception ex)
        {
            // A failed follow-up enqueue is logged, not thrown, so the job's completion still
            // stands.
            logger.Warn(ex, "Unable to enqueue follow-up dirty metadata job after transient contention");
        }
    }

    /// <summary>
    /// Honors the user's "pause background jobs" request at per-image checkpoints: idle-waits while paused,
    /// remaining cooperative with token cancellation, then lets pending higher-priority jobs run before
    /// this batch continues.
    /// </summary>
    private async Task WaitWhilePaused(CancellationToken token, MetadataExportProgress stallState)
    {
        // Polls every 200 ms while paused.
        if (backgroundJobManagerService == null) return;

        if (backgroundJobManagerService.IsPaused())
        {
            logger.Debug("Metadata export paused; waiting to resume...");
            while (backgroundJobManagerService.IsPaused() && !token.IsCancellationRequested)
            {
                // A user pause is not a stall; keep the watchdog quiet for as long as it lasts.
                stallState?.Touch();
                try { await Task.Delay(200, token); } catch (OperationCanceledException) { break; }
            }
            if (!token.IsCancellationRequested)
                logger.Debug("Metadata export resumed.");
        }

        if (!token.IsCancellationRequested)
        {
            // Returning from a pause also counts as activity — reset the watchdog clock.
            stallState?.Touch();
            // Called even when the job never paused, so higher-priority jobs get their turn before
            // every image. It runs synchronously with respect to this job.
            backgroundJobManagerService.DrainHigherPriorityJobs(jobPriority, token);
        }
    }

    /// <summary>
    /// Filters out images whose library's on-disk path is currently missing (e.g. unmounted external
    /// drive). The dirty flag of those images is left intact so they get picked up by a later
    /// full-catalog job after the library is reconnected.
    /// </summary>
    private IList<NordetiaImage> FilterToImagesWithAvailableLibraries(IList<NordetiaImage> dirtyImages)
    {
        // Never returns null, so callers can read Count without a check.
        if (dirtyImages == null || dirtyImages.Count == 0)
            return dirtyImages ?? new List<NordetiaImage>();

        var availabilityByLibraryId = new Dictionary<long, bool>();
        // Ignores case so the same folder is reported once in the warning even when its stored
        // path differs in case.
        var unavailablePaths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var available = new List<NordetiaImage>(dirtyImages.Count);

        foreach (var image in dirtyImages)
        {
            if (AreImageLibrariesAvailable(image, availabilityByLibraryId, unavailablePaths))
                available.Add(image);
        }

        var skipped = dirtyImages.Count - available.Count;
        if (skipped > 0)
        {
            logger.Warn("Skipping metadata write for {0} dirty image(s) because library folder(s) are unavailable ({1}). Dirty state left unchanged.",
                skipped, string.Join("; ", unavailablePaths));
        }

        return available;
    }

    /// <summary>
    /// An image is available only if every one of its files is in an available library. Images with
    /// no files count as available. Results are cached per library ID, so each folder is checked at
    /// most once per batch.
    /// </summary>
    private bool AreImageLibrariesAvailable(NordetiaImage image, Dictionary<long, bool> availabilityByLibraryId, System.Collections.Generic.HashSet<string> unavailablePaths)
    {
        if (image?.ImageFiles == null || image.ImageFiles.Count == 0)
            return true;

        foreach (var imageFile in image.ImageFiles)
        {
            if (!availabilityByLibraryId.TryGetValue(imageFile.LibraryId, out var isAvailable))
            {
                var library = libraryService.GetLibrary(imageFile.LibraryId);
                isAvailable = library != null
                    && !string.IsNullOrWhiteSpace(library.Path)
                    && Directory.Exists(Utility.PathAdapter.GetAdjustedPath(library.Path));
                availabilityByLibraryId[imageFile.LibraryId] = isAvailable;
                // Only libraries that exist and have a path are added to the report. Missing
                // libraries still block the image.
                if (!isAvailable && library != null && !string.IsNullOrWhiteSpace(library.Path))
                    unavailablePaths.Add(library.Path);
            }

            if (!isAvailable)
                return false;
        }

        return true;
    }

    private static string GetTaskReportPath(NordetiaImage image)
    {
        // Prefer the path of the image's first file; fall back to the image name.
        string path = image?.ImageFiles?.FirstOrDefault()?.Path;
        return !string.IsNullOrEmpty(path) ? path : image?.Name;
    }

}
