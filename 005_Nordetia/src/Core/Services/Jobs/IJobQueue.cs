/*
 * Declares a priority job queue: scan requests and any IJob go in through the Enqueue methods,
 * consumers take jobs out by priority with Dequeue or inspect them with Peek and Count, and
 * JobEnqueued announces each addition to subscribers.
 */
using System;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
    public interface IJobQueue
    {
        event EventHandler<JobEnqueuedEventArgs> JobEnqueued;

        bool EnqueueFolderScan(long libraryId, string path, bool forceRescanFolder, JobPriority jobPriority = JobPriority.Normal);
        /// <summary>
        /// File scans default to High priority, one step above the Normal default for folder scans.
        /// </summary>
        bool EnqueueFileScan(long libraryId, string path, bool forceEnqueue, JobPriority jobPriority = JobPriority.High);
        bool EnqueueFileScan(ImageFileOperationResult imageFileOperationResult, bool forceEnqueue, JobPriority jobPriority = JobPriority.High);
        void EnqueueJob(IJob job);
        void EnqueueSingleInstance(IJob job);
        IJob Dequeue(JobPriority priority);
        IJob Peek();
        int Count();
        bool CheckEnqueuedFolderScanJob(long libraryId);
    }
}
