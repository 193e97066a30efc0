/*
 * Keeps pending jobs in four FIFO queues, one per priority, chosen by casting a job's Priority to
 * int, and hands them out either by a named priority or by peeking the highest non-empty level.
 * Every enqueue path builds a job and reaches EnqueueJobCore, which appends it and raises
 * JobEnqueued. One locker object guards the queues, the deferral flag and the held-job list.
 * Dirty-metadata jobs take their own route: while deferral is on they are held, otherwise a
 * full-catalog job is dropped if one is queued and targeted jobs at one priority are merged into a
 * single job. BeginDeferDirtyMetadataExports and EndDeferDirtyMetadataExports bracket a period,
 * and the end call either releases the held jobs through that same merging route or discards them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs
{
    public class JobQueue : DataAwareServiceBase, IJobQueue
    {
		public event EventHandler<JobEnqueuedEventArgs> JobEnqueued;

		private static readonly int PRIORITY_LOW = 0;
		private static readonly int PRIORITY_NORMAL = 1;
		private static readonly int PRIORITY_HIGH = 2;
		private static readonly int PRIORITY_VERYHIGH = 3;

		/// <summary>
		/// When true, EnqueueDirtyImagesMetadataJob puts jobs into deferredDirtyMetadataJobs
		/// instead of the queues; it is read and written only under locker.
		/// </summary>
		private bool deferDirtyMetadataExports;
		/// <summary>
		/// Index 0 is the lowest priority and index 3 the highest; a Priority whose int value falls
		/// outside 0..3 throws IndexOutOfRangeException when used as an index.
		/// </summary>
		private Queue<IJob>[] jobQueues;
		private int[] jobQueueIndicies;
		private object locker = new object();
		private readonly List<UpdateDirtyImagesMetadataJob> deferredDirtyMetadataJobs = new List<UpdateDirtyImagesMetadataJob>();
		private INordetiaImageService nordetiaImageService;
		private ILibraryService libraryService;
		private IImageFileManagerService imageFileManagerService;

		public JobQueue(IDbContextScopeFactory dbContextScopeFactory,
			INordetiaImageService nordetiaImageService, ILibraryService libraryService, IImageFileManagerService imageFileManagerService)
			: base(dbContextScopeFactory, nameof(JobQueue))
		{
			jobQueues = new Queue<IJob>[]
			{
				new Queue<IJob>(),
				new Queue<IJob>(),
				new Queue<IJob>(),
				new Queue<IJob>()
			};

			// Only the length of this array is read, in Peek, to know how many queues to scan.
			jobQueueIndicies = new int[]
			{
				PRIORITY_LOW,
				PRIORITY_NORMAL,
				PRIORITY_HIGH,
				PRIORITY_VERYHIGH
			};

			this.nordetiaImageService = nordetiaImageService;
			this.libraryService = libraryService;
			this.imageFileManagerService = imageFileManagerService;
		}


		public int Count()
		{
			return jobQueues.Sum(q => q.Count);
		}


		/// <summary>
		/// Only the requested priority is looked at; an empty queue gives null and the call does
		/// not fall back to other levels.
		/// </summary>
		public IJob Dequeue(JobPriority priority)
		{
			lock (locker)
			{
				if (jobQueues[(int)priority].Any())
					return jobQueues[(int)priority].Dequeue();
				else
					return null;
			}
		}

		/// <summary>
		/// Peek at the head of the highest priority queue to see what job is up next
		/// Keep in mind that after this method returns, the queue may have changed!
		/// </summary>
		/// <returns></returns>
		public IJob Peek()
		{
			lock (locker)
			{
				// Scans from the highest index down, so with jobs waiting at indices 1 and 2 the
				// head of queue 2 is returned.
				for (int qIndex = jobQueueIndicies.Length - 1; qIndex >= 0; qIndex--)
				{
					if (jobQueues[qIndex].Any())
						return jobQueues[qIndex].Peek();
				}

				return null;
			}
		}

		/// <summary>
		/// Enqueue an image into the sequential processing queue
		/// </summary>
		/// <param name="path">Path to image</param>
		/// <returns>True if the file scan was enqueued or False if the image file couldn't be enqueued</returns>
		public bool EnqueueFileScan(long libraryId, string path, bool forceEnqueue, JobPriority jobPriority, FaceScanMode faceScanMode = FaceScanMode.AddNewFaces)
		{
			Logger.Debug("EnqueueFileScan()");

			NordetiaImage nordetiaImage = null;
			ImageFile nordetiaImageFile = null;
			// The image and its file record are looked up in a read-only scope; both must be found
			// before any scan is queued.
			using (DbContextScopeFactory.CreateReadOnly())
			{
				nordetiaImage = nordetiaImageService.GetNordetiaImage(libraryId, path);
				if (nordetiaImage != null)
					nordetiaImageFile = nordetiaImage.FindImageFileWithPath(libraryId, path);
			}


			if (nordetiaImage != null && nordetiaImageFile != null)
			{
				Library library = libraryService.GetLibrary(libraryId);

				// FileModified supplies the operation result that the other overload turns into a
				// FileScanJob.
				ImageFileOperationResult result = this.imageFileManagerService.FileModified(library, path);	
				return this.EnqueueFileScan(result, forceEnqueue, jobPriority, faceScanMode);
			}
			else
			{
				Logger.Warn("One of NordetiaImage or NordetiaImageFile was == null. Job was not enqueued");
				return false;
			}
		}

		public bool EnqueueFileScan(ImageFileOperationResult imageFileOperationResult, bool forceEnqueue, JobPriority jobPriority, FaceScanMode faceScanMode = FaceScanMode.AddNewFaces)
		{
			Logger.Debug("EnqueueFileScan()");

			// canEnqueue is never set to false, so the only false return is the null ImageFile
			// case below.
			bool canEnqueue = true;
			ImageFile imageFile;

			//Protect access to queue
			lock (locker)
			{
				imageFile = imageFileOperationResult.ImageFile;

				if (imageFile == null)
				{
					Logger.Info("Unable to enqueue file scan as ImageFile was null");
					return false;
				}

				if (canEnqueue)
				{
					// Returns true even when NordetiaImage is null and nothing was enqueued.
					if (imageFileOperationResult.NordetiaImage != null)
					{
						//Mark unmodified changes as Other to process updated image metadata
						if (imageFileOperationResult.OperationType == ImageFileOperationType.Changed &&
							imageFileOperationResult.ModificationType == ImageFileModificationType.None)
						{
							imageFileOperationResult.ModificationType = ImageFileModificationType.Other;
						}

						var job = new FileScanJob(imageFileOperationResult, jobPriority, faceScanMode, forceEnqueue);
						// locker is already held here; EnqueueJob locks it again, which works
						// because C# lock is re-entrant on the same thread.
						EnqueueJob(job);
						Logger.Debug("FileScanJob was enqueued");
					}
				}
			}

			return canEnqueue;
		}

		public bool EnqueueFolderScan(long libraryId, string path, bool forceRescanFolder, JobPriority jobPriority, FaceScanMode faceScanMode = FaceScanMode.AddNewFaces, bool isUserInitiated = false)
		{
			Logger.Info("EnqueueFolderScan(libraryId={0}, forceRescan={1}, faceScanMode={2}, path='{3}')", libraryId, forceRescanFolder, faceScanMode, path);

			// canEnqueue stays true, so this method always enqueues a recursive FolderScanJob and
			// returns true.
			bool canEnqueue = true;

			lock (locker)
			{
				if (canEnqueue)
				{
					Logger.Debug("FolderScanJob was enqueued");
					var job = new FolderScanJob(libraryId, path, forceRescanFolder, jobPriority, faceScanMode, recursive: true, note: null, isUserInitiated: isUserInitiated);
					EnqueueJob(job);
				}
			}

			return canEnqueue;
		}

		/// <summary>
		/// Enqueues a low-priority, recursive folder scan for a library that resumes pending processing.
		/// Refuses to enqueue if a folder scan for the library is already queued, returning false.
		/// </summary>
		public bool EnqueuePendingProcessingResume(long libraryId, string libraryPath)
		{
			Logger.Debug("EnqueuePendingProcessingResume()");
			// An id of 0 is rejected as if it were null.
			if (libraryId == 0) throw new ArgumentNullException(nameof(libraryId));
			if (string.IsNullOrWhiteSpace(libraryPath)) throw new ArgumentNullException(nameof(libraryPath));

			lock (locker)
			{
				// The check and the enqueue happen under one lock, so two concurrent calls cannot
				// both see no scan and both enqueue. Any FolderScanJob for the library blocks
				// this, whatever its priority.
				bool existingFolderScanQueued = this.jobQueues.SelectMany(q => q)
					.OfType<FolderScanJob>()
					.Any(j => j.LibraryId == libraryId);
				if (existingFolderScanQueued)
				{
					Logger.Debug("A folder scan is already queued for library {0}. Pending resume was not enqueued.", libraryId);
					return false;
				}

				var job = new FolderScanJob(
					libraryId,
					libraryPath,
					forceRescan: false,
					jobPriority: JobPriority.Low,
					faceScanMode: FaceScanMode.AddNewFaces,
					recursive: true,
					note: null,
					isUserInitiated: false,
					isPendingResume: true);
				EnqueueJob(job);

				Logger.Info("Pending-processing resume was enqueued for library {0}", libraryId);
				return true;
			}
		}

        public void EnqueueJob(IJob job)
        {
			if (job == null) throw new ArgumentNullException(nameof(job));

			// Dirty-metadata jobs are diverted before locking; EnqueueDirtyImagesMetadataJob takes
			// the lock itself and may hold, drop or merge the job.
			if (job is UpdateDirtyImagesMetadataJob dirtyMetadataJob)
			{
				EnqueueDirtyImagesMetadataJob(dirtyMetadataJob);
				return;
			}

			lock (locker)
			{
				EnqueueJobCore(job);
			}
		}

		public void BeginDeferDirtyMetadataExports()
		{
			lock (locker)
			{
				// From now until EndDeferDirtyMetadataExports, every dirty-metadata job is held
				// rather than queued.
				deferDirtyMetadataExports = true;
				Logger.Info("Deferring dirty-metadata exports until the post-scan prompt");
			}
		}

		public void EndDeferDirtyMetadataExports(bool enqueueHeldJobs)
		{
			List<UpdateDirtyImagesMetadataJob> held;
			lock (locker)
			{
				deferDirtyMetadataExports = false;
				// Clearing the flag and taking a snapshot under one lock means the loop below
				// works on a fixed list, and the re-routed jobs are not held again.
				held = deferredDirtyMetadataJobs.ToList();
				deferredDirtyMetadataJobs.Clear();
			}

			// With nothing held, the flag is simply cleared.
			if (held.Count == 0) return;

			if (!enqueueHeldJobs)
			{
				Logger.Info("Dropped {0} deferred dirty-metadata job(s); images remain dirty until export is started", held.Count);
				return;
			}

			// Route each held job back through EnqueueDirtyImagesMetadataJob so targeted jobs re-evaluate
			// against anything queued during the scan (e.g. rotation exports) and coalesce vs full jobs.
			Logger.Info("Releasing {0} deferred dirty-metadata job(s) onto the queue", held.Count);
			foreach (var job in held)
				EnqueueDirtyImagesMetadataJob(job);
		}

		public bool HasDeferredDirtyMetadataExports
		{
			get
			{
				lock (locker)
				{
					return deferredDirtyMetadataJobs.Count > 0;
				}
			}
		}

		public bool HasQueuedOrDeferredDirtyMetadataJob()
		{
			lock (locker)
			{
				// Held jobs count as well, so this is true during deferral even when the queues
				// have no such job.
				if (deferredDirtyMetadataJobs.Count > 0)
					return true;

				return jobQueues.Any(q => q.OfType<UpdateDirtyImagesMetadataJob>().Any());
			}
		}

		private void EnqueueDirtyImagesMetadataJob(UpdateDirtyImagesMetadataJob job)
		{
			lock (locker)
			{
				if (deferDirtyMetadataExports)
				{
					deferredDirtyMetadataJobs.Add(job);
					Logger.Info("Held dirty-metadata job during folder scan (held count={0})", deferredDirtyMetadataJobs.Count);
					return;
				}

				// Pending dirty-metadata jobs are collected from every priority, so a full-catalog
				// job queued at any level blocks another one.
				var pending = jobQueues.SelectMany(q => q.OfType<UpdateDirtyImagesMetadataJob>()).ToList();
				bool hasPendingFull = pending.Any(j => j.IsFullCatalogJob);

				if (job.IsFullCatalogJob)
				{
					if (hasPendingFull)
					{
						Logger.Info("Skip enqueue of full dirty-metadata job; one is already queued");
						return;
					}

					Logger.Debug($"Enqueuing job of type {job.GetType()}. Priority: {job.Priority}");
					EnqueueJobCore(job);
					return;
				}

				// Targeted jobs only merge with targeted jobs in the queue of their own priority.
				var priorityIndex = (int)job.Priority;
				var queue = jobQueues[priorityIndex];
				var pendingTargeted = queue.OfType<UpdateDirtyImagesMetadataJob>()
					.Where(j => !j.IsFullCatalogJob)
					.ToList();

				// Example: a new job with ids {1,2} and a queued targeted job with {2,3} give
				// merged = {1,2,3}, queued as one job.
				HashSet<long> merged = new HashSet<long>(job.ImageIds);
				foreach (var existing in pendingTargeted)
				{
					foreach (var id in existing.ImageIds)
						merged.Add(id);
				}

				// When earlier targeted jobs exist, the queue is rebuilt without them, keeping the
				// order of everything else, and the merged job goes to the tail, behind jobs that
				// were queued after them.
				if (pendingTargeted.Count > 0)
				{
					// Keeps every job that is not a dirty-metadata job, and every full-catalog
					// one.
					var others = queue.Where(j => j is not UpdateDirtyImagesMetadataJob dj || dj.IsFullCatalogJob).ToList();
					queue.Clear();
					foreach (var other in others)
						queue.Enqueue(other);

					Logger.Info("Coalesced targeted dirty-metadata job into one follow-up ({0} id(s), priority {1})",
						merged.Count, job.Priority);
				}

				// On this path a new job is always built, even when nothing was merged, so the job
				// passed in is never itself queued and JobEnqueued reports the new one.
				var merged_job = new UpdateDirtyImagesMetadataJob(merged.ToArray(), job.Priority);
				Logger.Debug($"Enqueuing job of type {merged_job.GetType()}. Priority: {merged_job.Priority}");
				EnqueueJobCore(merged_job);
			}
		}

		/// <summary>
		/// Every caller in this class holds locker, so JobEnqueued handlers run while the lock is
		/// held.
		/// </summary>
		private void EnqueueJobCore(IJob job)
		{
			var queueId = (int)job.Priority;
			jobQueues[queueId].Enqueue(job);
			JobEnqueued?.Invoke(this, new JobEnqueuedEventArgs(job));
		}

		/// <summary>
		/// Enqueue a job of any given time but only one of that time can be queued at any one time
		/// If there exists a job in the queue of that time, then no more jobs of this type will be scheduled
		/// </summary>
		/// <param name="job"></param>
		public void EnqueueSingleInstance(IJob job)
        {
			if (job == null) throw new ArgumentNullException(nameof(job));

			// Dirty-metadata jobs follow their merge and skip rules instead of the one-per-type
			// check below.
			if (job is UpdateDirtyImagesMetadataJob)
			{
				EnqueueJob(job);
				return;
			}

			lock (locker)
            {
				// Matches on the exact runtime type across all priorities, so a queued subclass
				// instance does not block its base type.
				var existingJobs = this.jobQueues.SelectMany(q => q)
					.Where(j => j.GetType().Equals(job.GetType()));

				if (existingJobs.Any())
                {
					Logger.Info("Skip enqueue of job of type " + job.GetType().Name + " as there was already a job of that type in the queue");
				}
				else
                {
					this.EnqueueJobCore(job);
				}
            }
        }

		public bool CheckEnqueuedFolderScanJob(long libraryId)
		{
			if (libraryId == 0) throw new ArgumentNullException(nameof(libraryId));

            // Reads the queues under the lock.
			List<FolderScanJob> scanJobs;
			lock (locker)
			{
				// The list is a snapshot; the queues can change as soon as the lock is released.
				scanJobs = this.jobQueues.SelectMany(q => q)
						.Where(j => j is FolderScanJob)
						.Select(j => (FolderScanJob)j)
						.Where(j => j.LibraryId == libraryId)
						.ToList();
			}

			if (scanJobs.Any())
				return true;
			else
				return false;
		}
	}
}
