/*
 * Once a day, deletes files that sit directly in the local data folder, match any of three name
 * patterns, and were last written before a cutoff fourteen days before today's midnight. The first
 * two patterns select log files and the third selects backup files. Each group is enumerated and
 * filtered the same way.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
	/// <summary>
	/// Payload type for persistent jobs that need no stored data, used here and by
	/// ScheduledEventHandlerJob.
	/// </summary>
	public class EmptyJobData { }

	public class SystemMaintenanceJob : PersistentJob<EmptyJobData>
	{
		private IPlatformServices platformServices;
		private IDirectoryEnumeratorService directoryEnumerator;

		public override JobPriority Priority => JobPriority.Normal;

		public SystemMaintenanceJob(long scheduledJobId) : base(scheduledJobId, "UpdateCheckJob")
		{
			this.platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
			this.directoryEnumerator = Mvx.IoCProvider.Resolve<IDirectoryEnumeratorService>();
		}

		public override Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
		{
			logger.Debug("SystemMaintenanceJob::ExecuteRecurringJob() Begin");
			// The cutoff is 14 days before today's midnight. Files last
			// written before it are deleted.
			var twoWeeksAgo = DateTime.Today.AddDays(-14);
			// Only the folder itself is searched; files in its subfolders are kept.
			var logFilesToDelete = directoryEnumerator.EnumerateFiles(platformServices.LocalDataFolder, "fb-recpca*.log", SearchOption.TopDirectoryOnly);
			foreach (var fileData in logFilesToDelete)
			{
				if (fileData.LastWriteTime < twoWeeksAgo)
				{
					logger.Debug("Deleting log file {0}", fileData.Path);
					IOUtilities.DeleteFile(fileData.Path, 5);
				}
			}
			logFilesToDelete = directoryEnumerator.EnumerateFiles(platformServices.LocalDataFolder, "fb-detcv*.log", SearchOption.TopDirectoryOnly);
			foreach (var fileData in logFilesToDelete)
			{
				if (fileData.LastWriteTime < twoWeeksAgo)
				{
					logger.Debug("Deleting log file {0}", fileData.Path);
					IOUtilities.DeleteFile(fileData.Path, 5);
				}
			}
			logFilesToDelete = directoryEnumerator.EnumerateFiles(platformServices.LocalDataFolder, "TagThatPhotoBackup_*.bak", SearchOption.TopDirectoryOnly);
			foreach (var fileData in logFilesToDelete)
			{
				if (fileData.LastWriteTime < twoWeeksAgo)
				{
					logger.Debug("Deleting file {0}", fileData.Path);
					IOUtilities.DeleteFile(fileData.Path, 5);
				}
			}
			logger.Debug("SystemMaintenanceJob::ExecuteRecurringJob() End");
			// All the work is synchronous, so an already completed task is returned instead of
			// marking the method async.
			return Task.CompletedTask;
		}

		/// <summary>
		/// The next run is one day from now regardless of the outcome.
		/// </summary>
		public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful) => DateTime.Now.AddDays(1);
	}

}
