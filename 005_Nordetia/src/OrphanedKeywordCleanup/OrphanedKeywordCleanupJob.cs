/*
 * Finds orphaned keywords, removes each one from the entity change tracker and deletes it from the
 * database. It then publishes the tracked changes to the data provider and records an upgrade
 * setting that marks the job as done. The deletions run in one writable scope and are committed by
 * a single SaveChangesAsync after the loop. Any exception is logged, and the task id is closed in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace OrphanedKeywordCleanup
{
    internal class OrphanedKeywordCleanupJob : BaseJob, IJob
    {
        static ILogger log = LogManager.GetCurrentClassLogger();

        private readonly IDbContextScopeFactory dbContextScopeFactory;
        private readonly IUpgradeSettingsService upgradeSettingsService;
        private readonly IKeywordService keywordService;
        private readonly IEntityChangeTracker entityChangeTracker;
        private readonly IPlatformServices platformServices;

        public JobPriority Priority => JobPriority.VeryHigh;

        public OrphanedKeywordCleanupJob()
        {
            dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
            keywordService = Mvx.IoCProvider.Resolve<IKeywordService>();
            entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        }

        public async Task Execute(CancellationToken token)
        {
            log.Trace("Start");

            var ourTaskId = TaskReportingService.GetTaskId();

            try
            {
                // Orphans are fetched before the writable scope opens. An empty list still goes
                // through the save, publish and setting steps.
                List<Keyword> orphanedKeywords = await keywordService.FindOrphaned();

                using (var scope = dbContextScopeFactory.Create())
                {
                    foreach (var keyword in orphanedKeywords)
                    {
                        // Remove from the cache
                        entityChangeTracker.DeleteKeyword(keyword);

                        // Remove from database
                        await keywordService.DeleteAsync(keyword, false);
                    }

                    await scope.SaveChangesAsync();
                }

                log.Info($"Found {orphanedKeywords?.Count} orphaned keywords for deletion.");

                // Send these changes to the data provider
                await entityChangeTracker.PublishChangesToDataProvider();

                /////////////////////////////////////
                // Mark this process as being complete
                /////////////////////////////////////
                using (var scope = dbContextScopeFactory.Create())
                {
                    var newSetting = new UpgradeSetting
                    {
                        Key = "upgradejob_keywords",
                        Value = "true",
                        BuildNumber = platformServices.GetApplicationBuildNumber()
                    };
                    upgradeSettingsService.Add(newSetting);
                    await scope.SaveChangesAsync();
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Task was interrupted.");
            }
            finally
            {
                // This runs whether or not an exception was caught, so the reporting service
                // always sees the task end.
                TaskReportingService.TaskCompleted(ourTaskId);
            }

            log.Trace("Completed");
        }
    }
}
