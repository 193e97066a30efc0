/*
 * Turns stored ScheduledJob rows into runnable job objects on the job queue, and creates or
 * deletes those rows. ScheduleJobs walks every scheduled job whose next execute time is unset or
 * already past, builds the job class that matches its JobType and enqueues it. Library scan and
 * Jalrolia import jobs are built only when the license manager reports that file maintenance jobs
 * are supported. ShouldAttemptToScheduleJobs throttles that walk to once per 120 seconds, using
 * the time ScheduleJobs records. ScheduleJobs and CheckScheduleLibraryJob hold the same lock, so
 * they never run at the same time. The Create methods fill in a row's type, name, job data and
 * first due time, then add it through the scheduled job service.
 */
using System;
using System.Collections.Generic;
using Nordetia.Repository.Models;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using EntityFrameworkCore.DbContextScope;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Licensing;
using LibraryJobData;
using LibraryScanJobs;
using ScheduledEventJobs;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// Reads and writes rows through the inherited DbContextScopeFactory and Logger, and hands
    /// built jobs to _jobQueue.
    /// </summary>
    public class JobScheduler : DataAwareServiceBase, IJobScheduler
    {
        /// <summary>
        /// Written at the start of each ScheduleJobs call; ShouldAttemptToScheduleJobs measures the
        /// 120-second wait from it.
        /// </summary>
        private DateTime _lastScheduleAttempt;

        /// <summary>
        /// Held by both ScheduleJobs and CheckScheduleLibraryJob, so a library scan row can't be
        /// looked up or added while the scheduled job table is being walked.
        /// </summary>
        private readonly object _scheduleQueueLock;

        private readonly IScheduledJobService _scheduledJobService;

        private readonly IJobQueue _jobQueue;

        private readonly ILicenseManagerService _licenseManagerService;

        /// <summary>
        /// Determines whether we should attempt to schedule jobs
        /// </summary>
        /// <returns></returns>
        public bool ShouldAttemptToScheduleJobs()
        {
            // Uses local time with an inclusive bound: if the last attempt was at 10:00:00, this
            // returns false until exactly 10:02:00 and true from then on.
            return _lastScheduleAttempt.AddSeconds(120) <= DateTime.Now;
        }

        /// <summary>
        /// Schedules new jobs that need to be put on a queue to be ran.
        /// </summary>
        public void ScheduleJobs()
        {
            this.Logger.Debug("Attempting to schedule jobs.");

            // Stamped before taking the lock and before any work, so the 120-second wait runs even
            // when the scan below throws or has to wait for the lock.
            _lastScheduleAttempt = DateTime.Now;

            lock (_scheduleQueueLock)
            {
                IJob job;

                // Joins an ambient scope when there is one; the scan only reads rows, so no save
                // is made here.
                using (this.DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
                {
                    var queuedTasks = _scheduledJobService.GetQueryable();

                    foreach (ScheduledJob scheduledJob in queuedTasks)
                    {
                        // A null time means the job is due now. Nothing in this method changes
                        // NextScheduledExecuteTime, so a due row stays due on later scans until
                        // its time is changed.
                        if (scheduledJob.NextScheduledExecuteTime == null || scheduledJob.NextScheduledExecuteTime <= DateTime.Now)
                        {
                            this.Logger.Debug("Scheduling new job for id {0}", scheduledJob.Id);

                            // Reset for each row so a job built for an earlier row is not enqueued
                            // again when this row produces none, such as for an unlicensed or
                            // unknown type.
                            job = null;
                            switch (scheduledJob.JobType)
                            {
                                case JobType.UpgradeFaceTemplates:
                                    this.Logger.Debug("Trying to create UpgradeFaceTemplatesJob with id {id}", scheduledJob.Id);
                                    job = new UpgradeFaceTemplatesJob(scheduledJob.Id);
                                    break;

                                case JobType.UpdateSavedForLaterPersonId:
                                    this.Logger.Debug("Trying to create UpdateSavedForLaterPersonIdJob with id {id}", scheduledJob.Id);
                                    job = new UpdateSavedForLaterPersonIdJob(scheduledJob.Id);
                                    break;

                                case JobType.LibraryScan:
                                    // When the feature is unsupported, nothing is enqueued and
                                    // only an info line is logged. The row is left due, so each
                                    // later scan checks the license again.
                                    if(this._licenseManagerService.IsFeatureSupported(SupportedFeature.ExecuteFileMaintenanceJobs))
                                    {
                                        this.Logger.Debug("Trying to create ScanLibraryJob with id {id}", scheduledJob.Id);
                                        job = new LibraryScanJob(scheduledJob.Id);
                                    }
                                    else
                                    {
                                        this.Logger.Info("Not launching ScanLibraryJob as it is not a supported feature");
                                    }
                                    break;

                                case JobType.JalroliaImport:
                                    if (this._licenseManagerService.IsFeatureSupported(SupportedFeature.ExecuteFileMaintenanceJobs))
                                    {
                                        this.Logger.Debug("Trying to create JalroliaImportJob with id {id}", scheduledJob.Id);
                                        job = new JalroliaImportJob(scheduledJob.Id);
                                    }
                                    else
                                    {
                                        this.Logger.Info("Not launching JalroliaImportJob as it is not a supported feature");
                                    }
                                    break;

                                case JobType.UpdateCheck:
                                    this.Logger.Debug("Trying to create UpdateCheckJob with id {id}", scheduledJob.Id);
                                    job = new UpdateCheckJob(scheduledJob.Id);
                                    break;

                                case JobType.SystemMaintenance:
                                    this.Logger.Debug("Trying to create SystemMaintenanceJob with id {id}", scheduledJob.Id);
                                    job = new SystemMaintenanceJob(scheduledJob.Id);
                                    break;
                                case JobType.ScheduledEventHandling:
                                    this.Logger.Debug("Trying to create ScheduledEventHandleJob with id {id}", scheduledJob.Id);
                                    job = new ScheduledEventsJob(scheduledJob.Id);
                                    break;

                                // Unknown job types leave job null, so they are logged and skipped
                                // rather than failing the whole scan.
                                default:
                                    this.Logger.Warn("Unhandled JobType {job_type}", scheduledJob.JobType);
                                    break;
                            }

                            // Only the rows that produced a job reach the queue. Enqueueing
                            // happens while the lock is still held.
                            if (job != null)
                            {
                                _jobQueue.EnqueueJob(job);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check for missing/past due library jobs and reschedule them.
        /// </summary>
        /// <param name="library">Library to check.</param>
        /// <param name="nextScheduledExecutionTime">The time the job should next run.</param>
        /// <returns>True if the scheduled job is new (needs scanning), false if an existing job is found.</returns>
        public bool CheckScheduleLibraryJob(Library library, DateTime nextScheduledExecutionTime)
        {
            if (library == null)
            {
                throw new ArgumentNullException(nameof(library));
            }

            // Stays false unless a new LibraryScan row is added below.
            bool newJob = false;
            this.Logger.Debug("CheckScheduleLibraryJob(library={library_id} ,nextScheduledExecutionTime={nextScheduledExecutionTime})", library.Id, nextScheduledExecutionTime);

            lock (_scheduleQueueLock)
            {
                using (var scope = this.DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
                {
                    // Runs inside the lock, so the result is waited for synchronously. Only a
                    // LibraryScan row for this library id counts; other job types for the library
                    // are ignored.
                    var scheduledJob = _scheduledJobService.FindJobForLibraryAndJobType(library.Id, JobType.LibraryScan).Result;

                    // Create new job as this library does not have one
                    if (scheduledJob == null)
                    {
                        // The library id is kept both on the row and inside the JSON job data. The
                        // row's Name is the library path.
                        var jobData = new LibraryJobState()
                        {
                            LibraryId = library.Id,
                        };

                        scheduledJob = new ScheduledJob()
                        {
                            JobType = JobType.LibraryScan,
                            LibraryId = library.Id,
                            Name = library.Path,
                            JobData = JsonConvert.SerializeObject(jobData),
                            NextScheduledExecuteTime = nextScheduledExecutionTime
                        };

                        // Blocks until the add completes, as await is not allowed inside a lock statement
                        _scheduledJobService.AddAsync(scheduledJob, false).GetAwaiter().GetResult();

                        newJob = true;
                    }

                    // Saves within the joined scope; the add above has completed before the save
                    // runs.
                    scope.SaveChanges();
                }
            }

            // For example, the first call for a library adds a row due at
            // nextScheduledExecutionTime and returns true. A later call finds that row, ignores
            // the new time, leaves the row unchanged and returns false.
            return newJob;
        }

        /// <summary>
        /// Cancel all jobs for a library.
        /// </summary>
        /// <param name="library">Library to cancel jobs for.</param>
        /// <returns>Task to monitor.</returns>
        public async Task CancelAllJobsForLibrary(Library library)
        {
            // Does not check for null, so a null library throws as soon as its Id is read. This
            // method does not take _scheduleQueueLock.
            this.Logger.Debug("CancelAllJobsForLibrary(library={library_id})", library.Id);

            using (var scope = this.DbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                // Library has a job, take it off the queue
                List<ScheduledJob> scheduledJobs = await _scheduledJobService.FindJobsForLibrary(library.Id);

                // Every row tied to the library is deleted, whatever its JobType. The deletes are
                // committed together by the single SaveChangesAsync after the loop. Jobs already
                // placed on _jobQueue are not touched here.
                foreach (ScheduledJob job in scheduledJobs)
                {
                    await _scheduledJobService.DeleteAsync(job, false);
                }

                await scope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Create a job to import Jalrolia data for the associated library.
        /// </summary>
        /// <param name="library">Library with Jalrolia data.</param>
        /// <returns>ScheduledJob to track Jalrolia import.</returns>
        public async Task<ScheduledJob> CreateJalroliaImportJob(Library library)
        {
            // The same JSON shape pattern as library scans: the library id sits both on the row
            // and in its job data.
            var jobData = new JalroliaImportJobData()
            {
                LibraryId = library.Id
            };

            // Due at once, so the next scan picks it up, but only while file maintenance jobs are
            // licensed.
            var scheduledJob = new ScheduledJob()
            {
                JobType = JobType.JalroliaImport,
                LibraryId = library.Id,
                Name = library.Path,
                JobData = JsonConvert.SerializeObject(jobData),
                NextScheduledExecuteTime = DateTime.Now
            };

            // Unlike the two Upgrade/UpdateSavedForLater creators below, this does not open its
            // own scope or save. It relies on AddAsync's default behaviour.
            await this._scheduledJobService.AddAsync(scheduledJob);

            return scheduledJob;
        }

        public async Task<ScheduledJob> CreateUpdateCheckJob()
        {
            // Carries no library id and no job data.
            var scheduledJob = new ScheduledJob()
            {
                JobType = JobType.UpdateCheck,
                Name = "Scheduled update check for Telerik Face Recognition Server",
                NextScheduledExecuteTime = DateTime.Now.AddDays(1),
            };

            await this._scheduledJobService.AddAsync(scheduledJob);

            return scheduledJob;
        }


        public async Task<ScheduledJob> CreateSystemMaintenanceJob()
        {
            // Due as soon as it is created, so the next allowed scan enqueues it.
            var scheduledJob = new ScheduledJob()
            {
                JobType = JobType.SystemMaintenance,
                Name = "System maintenance",
                NextScheduledExecuteTime = DateTime.Now,
            };

            await this._scheduledJobService.AddAsync(scheduledJob);

            return scheduledJob;
        }


        public async Task<ScheduledJob> CreateScheduledEventsJob()
        {
            var scheduledJob = new ScheduledJob()
            {
                JobType = JobType.ScheduledEventHandling,
                Name = "Scheduled event handling (birthday's and other repeating events)",
                NextScheduledExecuteTime = DateTime.Now.AddMinutes(2),
            };

            await this._scheduledJobService.AddAsync(scheduledJob);

            return scheduledJob;
        }

        public async Task<ScheduledJob> CreateUpgradeFaceTemplatesJob(string versionKey)
        {
            // versionKey is stored as the row's Name, and the job data starts as an empty JSON
            // array ("[]").
            var scheduledJob = new ScheduledJob()
            {
                JobType = JobType.UpgradeFaceTemplates,
                Name = versionKey,
                JobData = JsonConvert.SerializeObject(new List<UpgradeFaceTemplatesJobData>()),
                NextScheduledExecuteTime = DateTime.Now.AddSeconds(-60)
            };

            // Opens its own scope with the default option rather than joining an existing one. The
            // row is added and committed here before it is returned.
            using (var scope = this.DbContextScopeFactory.Create())
            {
                this._scheduledJobService.Add(scheduledJob);
                await scope.SaveChangesAsync();
            }
            
            return scheduledJob;
        }

        public async Task<ScheduledJob> CreateUpdateSavedForLaterPersonIdJob()
        {
            var scheduledJob = new ScheduledJob()
            {
                JobType = JobType.UpdateSavedForLaterPersonId,
                Name = "Internal job. Updates saved for later person_id values to match watchlist values.",
                JobData = "",
                NextScheduledExecuteTime = DateTime.Now.AddSeconds(-60)
            };

            // Commits the row in its own scope, just as CreateUpgradeFaceTemplatesJob does.
            using (var scope = this.DbContextScopeFactory.Create())
            {
                this._scheduledJobService.Add(scheduledJob);
                await scope.SaveChangesAsync();
            }

            return scheduledJob; 
        }

    }
}
