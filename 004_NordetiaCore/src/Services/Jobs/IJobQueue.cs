using Nordetia.Repository.Enums;
using System;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Priority queue of jobs; enqueue methods return false once the queue stops accepting work.
    /// </summary>
    public interface IJobQueue
    {
        /// <summary>
        /// Raised after a job has been appended to the queue.
        /// </summary>
        event EventHandler<JobEnqueuedEventArgs> JobEnqueued;

        /// <summary>
        /// Queue a folder scan (library managed jobs)
        /// </summary>
        /// <param name="libraryId">LibraryId that contains library to search</param>
        /// <param name="path">Path to directory to search, if path is null then the defaults will be used to recursive search for the root of the library</param>
        /// <param name="forceRescanFolder">if true will rescan folder and files with already existing metadata, if false will not rescan already existing files, default</param>
        /// <param name="jobPriority">Job priority, defaults to normal</param>
        /// <param name="faceScanMode">Main, Peripheral, or both. Defaults to FindAllFaces.</param>
        /// <param name="isUserInitiated">True for user-initiated scans.</param>
        /// <returns>True if the job was enqueued, false if the job queue is in a state where it doesn't accept anymore jobs.</returns>
        bool EnqueueFolderScan(long libraryId, string path, bool forceRescanFolder, JobPriority jobPriority = JobPriority.Normal, FaceScanMode faceScanMode = FaceScanMode.AddNewFaces, bool isUserInitiated = false);

        /// <summary>
        /// Queue a job that resumes image processing for a library after an interrupted attempt.
        /// </summary>
        /// <returns>True if the job was enqueued; false if the queue isn't accepting jobs.</returns>
        bool EnqueuePendingProcessingResume(long libraryId, string libraryPath);

        /// <summary>
        /// Queue a file scan (library managed jobs)
        /// </summary>
        /// <param name="libraryId">LibraryId that contains library to search</param>
        /// <param name="path">Path to file to add</param>
        /// <param name="forceEnqueue">True to enqueue even if the file already exists</param>
        /// <param name="jobPriority">Job priority, defaults to high</param>
        /// <param name="faceScanMode">Main, Peripheral, or both scan mode. Defaults to FindAllFaces.</param>
        /// <returns>True if the job was enqueued, false if the job queue is in a state where it doesn't accept anymore jobs.</returns>
        bool EnqueueFileScan(long libraryId, string path, bool forceEnqueue, JobPriority jobPriority = JobPriority.High, FaceScanMode faceScanMode = FaceScanMode.AddNewFaces);

        /// <summary>
        /// Queue a file scan without having to look up library id or root folder (library unmanaged jobs)
        /// </summary>
        /// <returns>True if the job was enqueued, false if the job queue is in a state where it doesn't accept anymore jobs.</returns>
        /// <param name="imageFileOperationResult">Full path to file</param>
        /// <param name="forceEnqueue">True to enqueue even if the file already exists</param>
        /// <param name="jobPriority">Job priority, defaults to high</param>
        /// <param name="faceScanMode">Main, Peripheral, or both scan mode. Defaults to FindAllFaces.</param>
        bool EnqueueFileScan(ImageFileOperationResult imageFileOperationResult, bool forceEnqueue, JobPriority jobPriority = JobPriority.High, FaceScanMode faceScanMode = FaceScanMode.AddNewFaces);

        /// <summary>
        /// Queue a generic job.
        /// </summary>
        /// <param name="job">IJob to enqueue</param>
        void EnqueueJob(IJob job);

        /// <summary>
        /// Marks the start of a batch in which dirty-metadata export jobs are held
        /// rather than added to the queue. Pair every Begin call with
        /// exactly one <see cref="EndDeferDirtyMetadataExports"/> call.
        /// </summary>
        void BeginDeferDirtyMetadataExports();

        /// <summary>
        /// Ends the batch started by the most recent <see cref="BeginDeferDirtyMetadataExports"/>
        /// call. If <paramref name="enqueueHeldJobs"/> is true, the held jobs are enqueued.
        /// </summary>
        void EndDeferDirtyMetadataExports(bool enqueueHeldJobs);

        /// <summary>
        /// True if any deferral batch is currently active.
        /// </summary>
        bool HasDeferredDirtyMetadataExports { get; }

        /// <summary>
        /// Returns true if any dirty-metadata job is queued, currently executing, or held
        /// by an active deferral batch.
        /// </summary>
        bool HasQueuedOrDeferredDirtyMetadataJob();

        /// <summary>
        /// Queue a singleton job, duplicate IJob objects in the queue are silently ignored.
        /// </summary>
        /// <param name="job"></param>
        void EnqueueSingleInstance(IJob job);

        /// <summary>
        /// Get the next job for the given priority.
        /// </summary>
        /// <param name="priority">JobPriority to retrieve</param>
        /// <returns>The given IJob</returns>
        IJob Dequeue(JobPriority priority);

        /// <summary>
        /// Get the next job in order of highest priority.
        /// </summary>
        /// <returns></returns>
        IJob Peek();

        /// <summary>
        /// Get the amount of jobs in the queue
        /// </summary>
        /// <returns></returns>
        int Count();
        /// <summary>
        /// Lets callers avoid queueing a second folder scan for a library that already has one
        /// queued.
        /// </summary>
        bool CheckEnqueuedFolderScanJob(long libraryId);
    }
}
