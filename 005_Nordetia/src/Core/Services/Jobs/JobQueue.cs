using System;
using System.Collections.Generic;
using System.Linq;
using EntityFrameworkCore.DbContextScope.Interfaces;
using MvvmCross.Commands;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Extensions;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    public class JobQueue : DataAwareServiceBase, IJobQueue
    {
        /// <summary>
        /// These indexes must match the numeric values of JobPriority, because queues is indexed by
        /// (int)priority. A priority value outside 0..3 would go out of range on queues.
        /// </summary>
        private static readonly int Low = 0;
        private static readonly int Normal = 1;
        private static readonly int High = 2;
        private static readonly int QueueCount = 4;


        /// Concurrency Safe Section
        private object queueLock = new object();
        private Queue<IJob>[] queues = new Queue<IJob>[QueueCount];
        /// <summary>
        /// Listed lowest first; Peek reads it from the last entry backwards, so the effective order
        /// is VeryHigh, High, Normal, Low.
        /// </summary>
        private int[] _maintainOrder = new int[]
        {
            (int) JobPriority.Low, (int) JobPriority.Normal, (int) JobPriority.High, (int) JobPriority.VeryHigh, // Always process VeryHigh priority first. Continue down to lowest priority.
        };
        #region Service Dependency

        private readonly INordetiaImageService _nordetiaImageService;
        private readonly ILibraryService _libraryService;
        private IImageFileManagerService _imageFileMangerService;
        #endregion

        public event EventHandler<JobEnqueuedEventArgs> JobEnqueued;

        /// <summary>
        /// Sums the jobs waiting across all four priorities.
        /// </summary>
        public int Count() { return queues.Sum(q => q.Count); }

        /// <summary>
        /// Only the queue for the given priority is read. Pending jobs at other priorities are not
        /// returned, and null means this priority's queue is empty.
        /// </summary>
        public IJob Dequeue(
            JobPriority priority)
        {
            lock (queueLock)
            {
                if (queues[(int)priority].Any())
                {
                    return queues[(int)priority].Dequeue();
                }
                else
                {
                    return null;
                }
            }
        }

        public IJob Peek()
        {
            lock (queueLock)
            {
                // Walks the queue indexes from the top down, so index 3 (VeryHigh) is checked before 2
                // (High), 1 (Normal) and 0 (Low). The first non-empty queue's head is returned without being
                // removed. With jobs waiting at Low and High only, the High head is returned.
                for (int i = _maintainOrder.Length - 1; i >= 0; i--)
                {
                    if (queues[i].Any())
                        return queues[i].Peek();
                }
                return null;
            }
        }

        public bool EnqueueFileScan(
            long libraryId,
            string path,
            bool forceEnqueue,
            JobPriority jobPriority)
        {
            //We don't have the old file information necessary to evaluate what has gone before.
            //We start from scratch, with partial file evaluation

            Logger.Debug("Enqueueing file watcher job");
            //We don't have all of the information necessary to decide whether we are going to accept or reject a job, so just ask to enqueue the fileScan job
            NordetiaImage nordetiaImage = null;
            ImageFile imageFile = null;
            // The lookup runs in a read-only scope that is disposed before FileModified is called,
            // so the operation result is produced outside that scope.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                nordetiaImage = _nordetiaImageService.GetNordetiaImage(libraryId, path);
                if (nordetiaImage != null)
                {
                    //Now we can actually find our image file
                    imageFile = nordetiaImage.FindImageFileWithPath(libraryId, path);
                }
            }
            // Both the image and a matching file record for this library must already exist. An
            // unknown path is logged and rejected rather than queued.
            if (nordetiaImage != null && imageFile != null)
            {
                var library = _libraryService.GetLibrary(libraryId);
                var op = _imageFileMangerService.FileModified(library, path);
                return this.EnqueueFileScan(op, forceEnqueue, jobPriority);
            }
            else
            {
                Logger.Warn("Got a request for change on a file that we didn't know about.");
                return false;
            }
        }

        /// <summary>
        /// This is the authoritative EnqueueFileScan method
        /// </summary>
        public bool EnqueueFileScan(ImageFileOperationResult imageFileOperationResult, bool forceEnqueue, JobPriority jobPriority)
        {
            Logger.Debug("Enqueueing file watcher job");
            var fileScanJobWasEnqueued = true;
            //Package the Event as a job and stick it on the queue
            lock (queueLock)
            {
                var modFile = imageFileOperationResult.ImageFile;
                // A result with no image file is rejected before anything is queued, and returns
                // false.
                if (modFile == null)
                {
                    Logger.Info("Weird, but fine. We're trying to enqueue a file scan for an image file that doesn't exist!");
                    return false;
                }
                if (!fileScanJobWasEnqueued)
                {
                    //The search index Maintenance thread takes control the microsecond if the queue becomes too small.
                    //This causes duplicate jobs to be enqueued, and causes the queue to flip back and forth between 1 and 0 as it consumes the supplied rescans, and re-enqueues the maintenance rescan job.
                    //Check for duplicate filescan jobs just before we enqueueJob (Didn't fix it)
                    var path = EntityExtensions.GetAbsoluteFilePath(modFile);
                    // Paths are compared case-insensitively by lowering both sides, so "A.JPG" and
                    // "a.jpg" count as the same file.
                    var isDuplicate = queues.SelectMany(q => q).Where(j => j is FileScanJob).Select(j => j as FileScanJob).Where(j => j.Path.ToLower() == path.ToLower()).ToList();
                    if (isDuplicate.Any())
                    {
                        fileScanJobWasEnqueued = false;
                        Logger.Debug("Trying to enqueue the same search index job, but didn't (Would have been a duplicate)");
                    }
                }

                if (fileScanJobWasEnqueued)
                {
                    var nordetiaImage = imageFileOperationResult.NordetiaImage;
                    // When the result has no image, nothing is queued, but the method still
                    // returns true.
                    if (nordetiaImage != null)
                    {
                        //Sort out Renamed and Moved. We generally have to re-render thumbnails - at least the name portion
                        if (imageFileOperationResult.OperationType == ImageFileOperationType.Changed && imageFileOperationResult.ModificationType == ImageFileModificationType.None)
                        {
                            imageFileOperationResult.ModificationType = ImageFileModificationType.Other;
                        }
                        var job = new FileScanJob(
                            imageFileOperationResult,
                            jobPriority);
                        EnqueueJob(job);
                        Logger.Debug("Enqueued file watcher job");
                    }

                }
            }
            return fileScanJobWasEnqueued;
        }

        /// <summary>
        /// Do not run within a DbContext (eg safe if called from another thread)
        /// </summary>
        public bool EnqueueFolderScan(long libraryId, string path, bool forceRescanFolder, JobPriority jobPriority)
        {
            string subPath = path;
            Logger.Debug("Enqueueing file watcher job");
            var folderScanWasEnqueued = true;


            lock (queueLock)
            {
                // forceRescanFolder bypasses the covering-folder check.
                if (!folderScanWasEnqueued && !forceRescanFolder)
                {
                    //Duplicate checking. If we have a FolderScanJob in the queue for the wider folder, don't bother adding the task.
                    //Same issue as the search index jobs - continuously getting in its own way.
                    var isDuplicate = queues.SelectMany(q => q).Where(j => j is FolderScanJob).Select(j => j as FolderScanJob).ToList().Where(j => j.Path.Length <= subPath.Length && subPath.StartsWith(j.Path));
                    if (isDuplicate.Any())
                    {
                        Logger.Debug("Trying to enqueue the same folder job, but didn't (Would have been a duplicate)");
                        folderScanWasEnqueued = false;
                    }
                }
                if (folderScanWasEnqueued)
                {
                    Logger.Debug("Folder scan: adding task to scan folder");

                    // Folder scans queued here are always marked immediate.
                    var job = new FolderScanJob(libraryId, subPath, forceRescanFolder, jobPriority,
                        isImmediate: true);
                    EnqueueJob(job);
                }
            }
            return folderScanWasEnqueued;
        }

        /// <summary>
        /// Used to enqueue jobs.
        /// Most of the time, a specific enqueue* routine should be used as a wrapper around this. The only exceptions are one-off jobs.
        /// </summary>
        /// <param name="job">The job to enqueue.</param>
        public void EnqueueJob(IJob job)
        {
            if (job == null) { throw new ArgumentNullException("job"); }
            Logger.Debug($"Enqueueing {job.GetType()}, priority: {job.Priority}");
            // Jobs at the same priority come out in the order they were enqueued.
            queues[(int)job.Priority].Enqueue(job);

            // Listeners are raised on the caller's thread. When called from EnqueueFileScan or
            // EnqueueFolderScan, this happens while queueLock is still held.
            JobEnqueued?.Invoke(this, new JobEnqueuedEventArgs(job));
        }


        /// <summary>
        /// Enqueues a job of a certain type if no job of that type is already enqueued.
        /// That means new jobs will be enqueued no matter their attributes (e.g. path for an IndexSearchJob)
        /// as long as no other job of that type is enqueued.
        /// NOTE: It seems this still allows for duplicate jobs to be enqueued.
        /// </summary>
        /// <param name="job">The job to enqueue if necessary.</param>
        public void EnqueueSingleInstance(IJob job)
        {
            if (job == null) { throw new ArgumentNullException("job"); }
            // Jobs are matched on their exact runtime type only. Two jobs of the same type with
            // different targets are still treated as duplicates.
            lock (queueLock)
            {
            var jobsOfSameType = queues
                .SelectMany(q => q)
                .Where(j => j.GetType().Equals(job.GetType()));

            if (jobsOfSameType.Any())
            {
                Logger.Info($"Not enqueueing {job.GetType().Name} because it's already enqueued.");
                return;
            }

            EnqueueJob(job);
            }
        }

        public bool CheckEnqueuedFolderScanJob(long libraryId)
        {
            // Zero is rejected as an unset library id.
            if (libraryId == 0) { throw new ArgumentNullException("path"); }
            //Duplicate checking. If we have a FolderScanJob in the queue for the wider folder, don't bother adding the task.
            //Same issue as the search index jobs - continuously getting in its own way.
            List<FolderScanJob> isDuplicate;
            lock (queueLock)
            {
            isDuplicate = queues
                .SelectMany(q => q)
                .Where(j => j is FolderScanJob)
                .Select(j => j as FolderScanJob)
                .Where(j => j.LibraryId == libraryId).ToList();
            }
            if (isDuplicate.Any())
            {
                return true;
            }
            return false;
        }


    }
}
