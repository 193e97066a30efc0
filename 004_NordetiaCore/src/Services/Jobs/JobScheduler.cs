/*
 * Turns stored ScheduledJob rows into in-memory jobs on the shared IJobQueue, and creates and
 * deletes those rows. ShouldAttemptToScheduleJobs limits how often ScheduleJobs runs, and
 * ScheduleJobs walks every row, maps each due row's JobType to a job class and enqueues it. Three
 * file-maintenance types are enqueued only when the license manager reports
 * ExecuteFileMaintenanceJobs as supported. CheckScheduleLibraryJob adds a LibraryScan row for a
 * library only when none exists, and the Create methods add one row of each type with its first
 * run time. ScheduleJobs and CheckScheduleLibraryJob share a lock, so they do not overlap with
 * each other.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs
{
	/// <summary>
	/// Handles scheduling of user library and system maintenance processes
	/// </summary>
    public class JobScheduler : DataAwareServiceBase, IJobScheduler
	{
		private const int SCHEDULE_INTERVAL_SECONDS = 120;

		private DateTime lastScheduleCheckTime;
		private IScheduledJobService scheduledJobService;
		private IJobQueue jobQueue;
		private ILicenseManagerService licenseManagerService;

		private object locker = new object();

		public JobScheduler(IDbContextScopeFactory dbContextScopeFactory, 
			IJobQueue jobQueue,
			IScheduledJobService scheduledJobService, ILicenseManagerService licenseManagerService)
			: base(dbContextScopeFactory, nameof(JobScheduler))
		{
			this.scheduledJobService = scheduledJobService;
			this.licenseManagerService = licenseManagerService;

			// DateTime.MinValue makes the first ShouldAttemptToScheduleJobs call return true.
			this.lastScheduleCheckTime = DateTime.MinValue;
			this.jobQueue = jobQueue;
		}

		public bool ShouldAttemptToScheduleJobs()
		{
			// Example: a run at 10:00:00 makes this false until 10:02:00 and true from then on.
			return lastScheduleCheckTime.AddSeconds(SCHEDULE_INTERVAL_SECONDS) <= DateTime.Now;
		}

		public void ScheduleJobs()
		{
			Logger.Trace("ScheduleJobs() Begin");

			// The time is stamped before the lock and before any work, so the next run waits the
			// full interval even if this one throws.
			this.lastScheduleCheckTime = DateTime.Now;

			lock (locker)
			{
				using (DbContextScopeFactory.Create())
				{
					var jobs = this.scheduledJobService.GetQueryable();
					foreach (var job in jobs)
					{
						// A row with no next time counts as due. This method does not change
						// NextScheduledExecuteTime, so a row stays due on later runs unless
						// something else updates it.
						if (job.NextScheduledExecuteTime == null || job.NextScheduledExecuteTime.Value <= DateTime.Now)
						{
							Logger.Debug("Enqueuing Job with Id {0}", job.Id);

							IJob queueJob = null;
							switch (job.JobType)
							{
								case JobType.UpgradeFaceTemplates:
									Logger.Debug("Creating new Upgrade Face Templates job from Id {0}", job.Id);
									queueJob = new UpgradeFaceTemplatesJob(job.Id);
									break;
								case JobType.UpdateSavedForLaterPersonId:
									Logger.Debug("Creating new Update SFL PersonId job from Id {0}", job.Id);
									queueJob = new UpdateSavedForLaterPersonIdJob(job.Id);
									break;
								case JobType.LibraryScan:
									// LibraryScan, JalroliaImport and GoogleTakeoutImport need
									// this feature; when it is missing queueJob stays null and the
									// row is skipped for this run.
									if (licenseManagerService.IsFeatureSupported(SupportedFeature.ExecuteFileMaintenanceJobs))
									{
										Logger.Debug("Creating new Library Scan job from Id {0}", job.Id);
										queueJob = new ScheduledLibraryScanJob(job.Id);
									}
									else
										Logger.Info("Skipping execution for LibraryScan Job as the feature is not currently enabled");
									break;
								case JobType.JalroliaImport:
									if (licenseManagerService.IsFeatureSupported(SupportedFeature.ExecuteFileMaintenanceJobs))
									{
										Logger.Debug("Creating new Jalrolia Import job from Id {0}", job.Id);
										queueJob = new JalroliaImportJob(job.Id);
									}
									else
										Logger.Info("Skipping execution of JalroliaImport Job as the feature is not currently enabled");
									break;
								case JobType.GoogleTakeoutImport:
									if (licenseManagerService.IsFeatureSupported(SupportedFeature.ExecuteFileMaintenanceJobs))
									{
										Logger.Debug("Creating new Google Takeout Import job from Id {0}", job.Id);
										queueJob = new GoogleTakeoutImportJob(job.Id);
									}
									else
										Logger.Info("Skipping execution of GoogleTakeoutImport Job as the feature is not currently enabled");
									break;
								case JobType.UpdateCheck:
									Logger.Debug("Creating new Update Check job from Id {0}", job.Id);
									queueJob = new UpdateCheckJob(job.Id);
									break;
								case JobType.SystemMaintenance:
									Logger.Debug("Creating new System Maintenance job from Id {0}", job.Id);
									queueJob = new SystemMaintenanceJob(job.Id);
									break;
								case JobType.ScheduledEventHandling:
									Logger.Debug("Creating new Scheduled Event Handling job from Id {0}", job.Id);
									queueJob = new ScheduledEventHandlerJob(job.Id);
									break;
								// An unknown type is only logged and nothing is queued.
								default:
									Logger.Warn("Unsupported job type {0}", job.JobType);
									break;
							}

							// EnqueueJob does not check for a queued job of the same type, so each
							// due run adds another.
							if (queueJob != null)
								this.jobQueue.EnqueueJob(queueJob);
						}
					}
				}
			}
		}

		/// <summary>
		/// Check if a file scan has been scheduled for a given Library - and if not then schedule the job
		/// </summary>
		/// <param name="library"></param>
		/// <param name="nextScheduledExecutionTime"></param>
		public bool CheckScheduleLibraryJob(Library library, DateTime nextScheduledExecutionTime)
		{
			if (library == null) throw new ArgumentNullException(nameof(library));

			Logger.Debug("ScheduleLibraryJob({0}) ExecutionTime=>{1}", library.Id, nextScheduledExecutionTime);

			bool scheduledJob = false;

			lock (locker)
			{
				using (var dbScope = DbContextScopeFactory.Create())
				{
					// The lookup is blocked on with Result, inside the lock and the write scope.
					var scheduledJobItem = scheduledJobService.FindJobForLibraryAndJobType(library.Id, JobType.LibraryScan).Result;
					if (scheduledJobItem == null)
					{
						var jobData = new ScanLibraryJobData()
						{
							LibraryId = library.Id
						};

						scheduledJobItem = new ScheduledJob()
						{
							JobType = JobType.LibraryScan,
							LibraryId = library.Id,
							Name = library.Path,
							JobData = Newtonsoft.Json.JsonConvert.SerializeObject(jobData),
							NextScheduledExecuteTime = nextScheduledExecutionTime
						};

						// Waited on because await is not allowed inside a lock; the row is saved by
						// dbScope.SaveChanges below rather than by AddAsync.
						scheduledJobService.AddAsync(scheduledJobItem, false).GetAwaiter().GetResult();
						scheduledJob = true;
					}

					// SaveChanges runs even when nothing was added; scheduledJob reports only
					// whether a new row was created.
					dbScope.SaveChanges();
				}
			}

			return scheduledJob;
		}

		public async Task CancelAllJobsForLibrary(Library library)
		{
			// A null library throws NullReferenceException here, since it is not checked.
			Logger.Debug("CancelAllJobsForLibrary(Id={0})", library.Id);

			using (var dbContextScope = DbContextScopeFactory.Create())
			{
				var jobs = await scheduledJobService.FindJobsForLibrary(library.Id);
				foreach (var job in jobs)
					await scheduledJobService.DeleteAsync(job, false);

				// One save after the loop covers every deletion.
				await dbContextScope.SaveChangesAsync();
			}
		}

		public async Task<ScheduledJob> CreateJalroliaImportJob(Library library)
		{
			JalroliaImportJobData jobData = new JalroliaImportJobData()
			{
				LibraryId = library.Id
			};

			var job = new ScheduledJob()
			{
				JobType = JobType.JalroliaImport,
				LibraryId = library.Id,
				Name = library.Path,
				JobData = Newtonsoft.Json.JsonConvert.SerializeObject(jobData),
				NextScheduledExecuteTime = DateTime.Now
			};
			// The row is due at once, so the next ScheduleJobs run picks it up.
			await scheduledJobService.AddAsync(job, true);
			return job;
		}

		public async Task<ScheduledJob> CreateGoogleTakeoutImportJob(Library library)
		{
			GoogleTakeoutImportJobData jobData = new GoogleTakeoutImportJobData()
			{
				LibraryId = library.Id
			};

			var job = new ScheduledJob()
			{
				JobType = JobType.GoogleTakeoutImport,
				LibraryId = library.Id,
				Name = library.Path,
				JobData = Newtonsoft.Json.JsonConvert.SerializeObject(jobData),
				NextScheduledExecuteTime = DateTime.Now
			};

			await scheduledJobService.AddAsync(job, true);
			return job;
		}

		public async Task<ScheduledJob> CreateUpdateCheckJob()
		{
			var job = new ScheduledJob()
			{
				JobType = JobType.UpdateCheck,
				Name = "Check for client app updates",
				NextScheduledExecuteTime = DateTime.Now.AddDays(1)
			};

			await scheduledJobService.AddAsync(job, true);
			return job;
		}

		public async Task<ScheduledJob> CreateSystemMaintenanceJob()
		{
			var job = new ScheduledJob()
			{
				JobType = JobType.SystemMaintenance,
				Name = "System Maintanenance",
				NextScheduledExecuteTime = DateTime.Now
			};

			await scheduledJobService.AddAsync(job, true);
			return job;
		}

		public async Task<ScheduledJob> CreateScheduledEventsJob()
		{
			var job = new ScheduledJob()
			{
				JobType = JobType.ScheduledEventHandling,
				Name = "Scheduled Event Handling",
				NextScheduledExecuteTime = DateTime.Now.AddMinutes(2)
			};

			await scheduledJobService.AddAsync(job, true);
			return job;
		}

		public async Task<ScheduledJob> CreateUpgradeFaceTemplatesJob(string versionKey)
		{
			var job = new ScheduledJob()
			{
				JobType = JobType.UpgradeFaceTemplates,
				Name = versionKey,
				JobData = Newtonsoft.Json.JsonConvert.SerializeObject(new List<UpgradeFaceTemplatesJobData>()),
				NextScheduledExecuteTime = DateTime.Now.AddSeconds(-60)
			};

			using (var dbScope = DbContextScopeFactory.Create())
			{
				scheduledJobService.Add(job);
				await dbScope.SaveChangesAsync();
			}

			return job;
		}

		public async Task<ScheduledJob> CreateUpdateSavedForLaterPersonIdJob()
		{
			var job = new ScheduledJob()
			{
				JobType = JobType.UpdateSavedForLaterPersonId,
				Name = "Update Saved For Later PersonId",
				JobData = "[]",
				NextScheduledExecuteTime = DateTime.Now.AddSeconds(-60)
			};

			// Add is followed by an explicit save in this method's own scope, unlike the
			// AddAsync(..., true) calls above.
			using (var dbScope = DbContextScopeFactory.Create())
			{
				scheduledJobService.Add(job);
				await dbScope.SaveChangesAsync();
			}

			return job;
		}
	}
}
