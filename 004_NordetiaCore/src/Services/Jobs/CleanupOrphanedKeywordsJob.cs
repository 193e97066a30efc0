/*
 * Runs a one-time cleanup that removes keywords the keyword service reports as orphaned, then
 * records that the cleanup finished. Every orphan is deleted inside one writable scope and saved
 * together with a single SaveChangesAsync. Each deletion is also registered with the change
 * tracker. Those tracked changes are published to the data provider only after that save returns.
 * A completion marker carrying the application build number is then written in a second scope. Any
 * exception is logged and not rethrown, and the task is always reported complete.
 */
using MvvmCross;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Zejji.Entity;
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository;

namespace Nordetia.Core.Services.Jobs;

internal class CleanupOrphanedKeywordsJob : BaseJob, IJob
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();

    private readonly IDbContextScopeFactory dbContextScopeFactory;
    private readonly IUpgradeSettingsService upgradeSettingsService;
    private readonly IKeywordService keywordService;
    private readonly IEntityChangeTracker changeTracker;
    private readonly IPlatformServices platformServices;

    public JobPriority Priority => JobPriority.VeryHigh;

    public CleanupOrphanedKeywordsJob()
    {
        dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
        upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
        keywordService = Mvx.IoCProvider.Resolve<IKeywordService>();
        changeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
        platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
    }

    public async Task Execute(CancellationToken token)
    {
        logger.Trace("Execute() Begin");

        // The id is taken before the try so the finally block can close the task even when the
        // cleanup throws.
        var taskId = TaskReportingService.GetTaskId();

        try
        {
            var orphanedKeywords = await keywordService.FindOrphaned();

            // Keywords are deleted one at a time through the keyword service, and each deletion is also
            // registered with the change tracker so markup embedded in files for the keyword is removed as well.
            using (var dbContextScope = dbContextScopeFactory.Create())
            {
                foreach (var keyword in orphanedKeywords)
                {
                    changeTracker.DeleteKeyword(keyword);
                    await keywordService.DeleteAsync(keyword, false);
                }

                await dbContextScope.SaveChangesAsync();
            }

            logger.Info($"Cleaned up {orphanedKeywords?.Count} orphaned keywords.");

            // This runs after the save. If the save throws, the tracked deletions are never
            // published.
            await changeTracker.PublishChangesToDataProvider();

            // The marker is reached only when lookup, deletion, save and publishing all succeed.
            // After any failure it is absent and the cleanup has not been recorded as done.
            using (var dbContextScope = dbContextScopeFactory.Create())
            {
                var upgradeSetting = new UpgradeSetting
                {
                    Key = $"ORPHANED_KEYWORDS_CLEANUP_OCT2023",
                    Value = "Completed",
                    BuildNumber = platformServices.GetApplicationBuildNumber()
                };

                upgradeSettingsService.Add(upgradeSetting);
                await dbContextScope.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed here, so Execute completes normally and the caller never
            // sees the failure.
            logger.Error(ex, "Error cleaning up orphaned keywords!");
        }
        finally
        {
            TaskReportingService.TaskCompleted(taskId);
        }

        logger.Trace("Execute() End");
    }
}
