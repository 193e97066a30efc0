/*
 * Runs a one-time rebuild of face clusters by re-registering every identified person with the face
 * recognition API. All identified people are loaded up front under a read-only scope. The loop
 * then reports progress for each person and calls SetSubject with that person's name, skipping
 * people with no name. A failure for one person is logged and the loop moves on. After the loop, a
 * completion marker with the application build number is saved in a writable scope. Errors in the
 * query or the marker are caught by an inner handler, and an outer finally always reports the task
 * complete.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;
using Zejji.Entity;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Microsoft.EntityFrameworkCore;

namespace Nordetia.Core.Services.Jobs;

internal class RebuildFaceClustersJob : BaseJob, IJob
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();

    private readonly IFaceRecognitionApi faceRecognitionApi;
    private readonly IPeopleService peopleService;
    private readonly IDbContextScopeFactory dbContextScopeFactory;
    private readonly IUpgradeSettingsService upgradeSettingsService;
    private readonly IPlatformServices platformServices;

    public JobPriority Priority => JobPriority.VeryHigh;

    public RebuildFaceClustersJob()
    {
        faceRecognitionApi = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
        peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
        dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
        upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
        platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
    }

    public async Task Execute(CancellationToken token)
    {
        logger.Trace("Execute() Begin");

        var taskId = TaskReportingService.GetTaskId();
        try
        {
            // The inner catch logs the error and swallows it. The outer try exists only so
            // TaskCompleted runs on every path.
            try
            {
                // The scope stays open for the query and the whole loop, including every face API
                // call.
                using (dbContextScopeFactory.CreateReadOnly())
                {
                    var people = await peopleService.GetQueryable().Where(p => p.IdentificationStatus == PersonIdentificationStatus.Identified).ToListAsync();

                    for (var pi = 0; pi < people.Count; pi++)
                    {
                        var person = people[pi];
                        try
                        {
                            // Progress is reported with the zero-based index before the person is
                            // processed. For example, with 10 people the first call reports 0 of
                            // 10 and the last reports 9 of 10.
                            TaskReportingService.ReportOngoingEvent(taskId, Resources.Strings.Task_RebuildFaceClusters, people.Count, pi, Resources.Strings.Task_Category_Other);

                            // People with a null or empty name are still counted in progress but
                            // never sent to the API.
                            if (!String.IsNullOrEmpty(person.Name))
                            {
                                logger.Debug("Rebuilding face clusters for Person '{0}'; Id: {1}", person.Name, person.Id);

                                await faceRecognitionApi.SetSubject(null, person.Name, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catching per person lets the rebuild continue. The completion marker
                            // is still written even when some people failed.
                            logger.Error(ex, $"Error rebuilding clusters for Person Id {person.Id}");
                        }
                    }
                }

                logger.Info("Rebuild of Face Clusters completed.");

                // A separate writable scope is needed because the earlier scope was read-only.
                using (var dbContextScope = dbContextScopeFactory.Create())
                {
                    var upgradeSetting = new UpgradeSetting
                    {
                        Key = $"REBUILD_FACE_CLUSTERS_SDK_JAN2020",
                        Value = "Completed",
                        BuildNumber = platformServices.GetApplicationBuildNumber()
                    };
                    upgradeSettingsService.Add(upgradeSetting);

                    await dbContextScope.SaveChangesAsync();
                }
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "Unexpected error Rebuilding Face Clusters!");
            }
        }
        finally
        {
            TaskReportingService.TaskCompleted(taskId);
        }

        logger.Trace("Execute() End");
    }
}
