/*
 * Sets a default last-scan date on image files through the image file service, then stores an
 * upgrade setting that marks this step as done, stamped with the current build number. The
 * services come from the MvvmCross container when the job is built. A task-reporting id is taken
 * at the start and reported complete in the finally block, on success and on error alike.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Repository.Models;
using NLog;
using Zejji.Entity;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Jobs
{
    internal class SetDefaultImageScanDateJob : BaseJob, IJob
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly IDbContextScopeFactory dbContextScopeFactory;
        private readonly IUpgradeSettingsService upgradeSettingsService;
        private readonly ILibraryService libraryService;
        private readonly IImageFileService imageFileService;
        private readonly IPlatformServices platformServices;

        public JobPriority Priority => JobPriority.VeryHigh;

        public SetDefaultImageScanDateJob()
        {
            this.dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            this.upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
            this.libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
            this.imageFileService = Mvx.IoCProvider.Resolve<IImageFileService>();
            this.platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        }

        public async Task Execute(CancellationToken token)
        {
            logger.Trace("Execute() Begin");
            var taskId = TaskReportingService.GetTaskId();
            try
            {
                // The setting is added only after this call returns; if it throws, the catch logs
                // the error and does not rethrow, so the run ends without the completion marker.
                await this.imageFileService.SetDefaultLastScanDate();
                logger.Info("Initialize image files completed.");

                using (var dbContextScope = this.dbContextScopeFactory.Create())
                {
                    // The key and the "Completed" value are fixed strings, and the build number
                    // records which build finished the step.
                    var upgradeSetting = new UpgradeSetting
                    {
                        Key = "INIT_IMAGEFILELASTSCANDATE",
                        Value = "Completed",
                        BuildNumber = this.platformServices.GetApplicationBuildNumber()
                    };

                    this.upgradeSettingsService.Add(upgradeSetting);
                    // The added setting is committed by this save on the scope; without it the
                    // marker would not reach the database.
                    await dbContextScope.SaveChangesAsync();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Unexpected error Initializing image file scan date!");
            }
            finally
            {
                // Reported in the finally block, so every run that took an id also reports it
                // complete, whether or not an error was logged.
                TaskReportingService.TaskCompleted(taskId);
            }
            logger.Trace("Execute() End");
        }
    }
}
