/*
 * Runs a folder scan of one library, identified by the library id stored in the job data, every
 * seven days, and retries five minutes later after an unsuccessful attempt. The scan itself is
 * delegated to a FolderScanJob built from the library's id and path and the default face scan mode
 * in the settings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs
{
	/// <summary>
	/// Persisted payload for ScheduledLibraryScanJob; LibraryId selects the library to scan.
	/// </summary>
	class ScanLibraryJobData {
		public long LibraryId { get; set; }

		public ScanLibraryJobData() {
		}
	}

	class ScheduledLibraryScanJob : PersistentJob<ScanLibraryJobData> {

		/// <summary>
		/// 7 × 24 × 60 = 10080.
		/// </summary>
		private const int NUM_MINUTES_BETWEEN_EXECUTIONS = 10080; // 7 days
		private ILibraryService libraryService;
		private INordetiaImageService nordetiaImageService;
		private IDbContextScopeFactory dbContextScopeFactory;
		private IImageFileManagerService imageFileManagerService;
		private INordetiaImageFileProcessor nordetiaImageFileProcessor;
		private ISettingsService settingsService;
		private FolderScanJob folderScanJob;

		public override JobPriority Priority => JobPriority.Normal;

		public ScheduledLibraryScanJob(long scheduledJobId) : base(scheduledJobId, "ScheduledLibraryScanJob") {
			this.libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
            this.dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
			this.nordetiaImageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
			this.imageFileManagerService = Mvx.IoCProvider.Resolve<IImageFileManagerService>();
            this.nordetiaImageFileProcessor = Mvx.IoCProvider.Resolve<INordetiaImageFileProcessor>();
			this.settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
        }

		public async override Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
		{
			logger.Debug("ExecuteRecurringJob()");
			var library = this.libraryService.GetLibrary(JobData.LibraryId);
			// A missing library ends this run without marking the job completed.
			if (library == null)
			{
				logger.Warn("Unable to load a library for the given id {0}", JobData.LibraryId);
				return;
			}
            if (!library.EnableScheduledLibraryScan)
			{
				logger.Info($"EnableScheduledLibraryScan set to FALSE for library Id {library.Id} with path '{library.Path}'. Skipping execution");
				// Passing false schedules the next check five minutes out, so a library whose scan
				// is switched back on is picked up soon after.
				MarkJobCompletedSuccessfully(DateTime.Now, GetNextScheduledExecutionTime(false));
				return;
            }
            // The FolderScanJob is built once per instance and reused on later runs, so the path
            // and face scan mode captured here stay fixed for this instance.
            if (this.folderScanJob == null)
			{
				var faceScanMode = (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;
                folderScanJob = new FolderScanJob(library.Id, library.Path, false, JobPriority.Normal, faceScanMode, true);
			}
			await folderScanJob.Execute(token);
		}

		/// <summary>
		/// Success waits seven days; any other outcome retries after five minutes.
		/// </summary>
		public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful) {
			if(lastAttemptWasSuccessful)
				return DateTime.Now.AddMinutes(NUM_MINUTES_BETWEEN_EXECUTIONS);
			else
				return DateTime.Now.AddMinutes(5);
		}
	}
}
