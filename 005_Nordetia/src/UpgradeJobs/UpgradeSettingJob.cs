/*
 * Resets the image scan date to its default and then stores an upgrade setting stamped with the
 * app's build number, with Priority reporting VeryHigh to the job runner. Execute does these two
 * steps in order inside a nested try, logs any exception instead of rethrowing it, and marks the
 * task id taken from TaskReportingService completed in a finally block.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Jobs;
using NLog;
using Nordetia.Repository.Models;

namespace UpgradeJobs
{
    class UpgradeSettingJob : BaseJob, IJob
    {
		/// <summary>
		/// Shared by every instance and assigned once in the static constructor.
		/// </summary>
		private static ILogger Logger;

		private readonly IDbContextScopeFactory _dbContextScopeFactory;
		private readonly IUpgradeSettingsService _upgradeSettingsService;
		private readonly ILibraryService _libraryService;
		private readonly IImageFileService _imageFileService;
		private readonly IPlatformServices _platformServices;

		public JobPriority Priority
		{
			[ MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return JobPriority.VeryHigh;
			}
		}

		[ MethodImpl(MethodImplOptions.NoInlining)]
		public UpgradeSettingJob()
		{
			// The container must have these services registered before the job is constructed, or
			// resolution fails here.
			_dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
			_upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
			_libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
			_imageFileService = Mvx.IoCProvider.Resolve<IImageFileService>();
			_platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
		}

		[ MethodImpl(MethodImplOptions.NoInlining)]
		public async Task Execute(CancellationToken token)
		{
			Logger.Trace(StringTable.StringTable.GetResourceString(158520));
			int taskId = TaskReportingService.GetTaskId();
			try
			{
				try
				{
					// This runs first, so if it throws, no upgrade setting is added.
					await _imageFileService.SetDefaultLastScanDate();
					Logger.Info(StringTable.StringTable.GetResourceString(161610));
					// With JoinExisting, an already active ambient scope is reused, and the
					// changes are then persisted only when that outer scope saves.
					using (IDbContextScope scope = _dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
					{
						UpgradeSetting setting = new UpgradeSetting
						{
							Key = StringTable.StringTable.GetResourceString(151494),
							Value = StringTable.StringTable.GetResourceString(149528),
							BuildNumber = _platformServices.GetApplicationBuildNumber()
						};
						_upgradeSettingsService.Add(setting);
						await scope.SaveChangesAsync();
					}
				}
				catch (Exception ex)
				{
					// The error is swallowed, so callers of Execute see a normal completion even
					// when a step failed.
					Logger.Error(ex, StringTable.StringTable.GetResourceString(161680));
				}
			}
			finally
			{
				// Runs whether the steps succeeded or failed, so the reported task is never left
				// open.
				TaskReportingService.TaskCompleted(taskId);
			}
			Logger.Trace(StringTable.StringTable.GetResourceString(159202));
		}

		[ MethodImpl(MethodImplOptions.NoInlining)]
		static UpgradeSettingJob()
		{
			Logger = LogManager.GetCurrentClassLogger();
		}
    }
}
