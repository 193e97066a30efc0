/*
 * Calls SetSubject on the face-recognition API for each person whose IdentificationStatus casts to
 * 1, passing null as the first argument and the person's name as the second. It then records an
 * upgrade setting that marks the job as done. People are read in a read-only scope, and the
 * setting is saved in a separate writable scope. Progress goes to TaskReportingService under a
 * task id taken at the start, and that id is closed in finally whether or not the run throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Resources2;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;

namespace FaceClusterMaintenance
{
    internal class RebuildFaceClustersJob : BaseJob, IJob
    {
        static ILogger log = LogManager.GetCurrentClassLogger();

        private readonly IFaceRecognitionApi faceRecognitionService;
        private readonly IPeopleService peopleService;
        private readonly IDbContextScopeFactory dbContextScopeFactory;
        private readonly IUpgradeSettingsService upgradeSettingsService;
        private readonly IPlatformServices platformServices;

        public JobPriority Priority => JobPriority.VeryHigh;

        /// <summary>
        /// Dependencies come from the MvvmCross container, so the job has a parameterless
        /// constructor. Every interface must already be registered.
        /// </summary>
        public RebuildFaceClustersJob()
        {
            faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionApi>();
            peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
            platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        }

        public async Task Execute(CancellationToken token)
        {
            log.Trace("Start");

            var ourTaskId = TaskReportingService.GetTaskId();

            try
            {
                using (var scope = dbContextScopeFactory.CreateReadOnly())
                {
                    // The filtered people are loaded into a list first, so their total is known
                    // for progress reporting.
                    var dbPeople = await peopleService.GetQueryable().Where(x => (int)x.IdentificationStatus == 1).ToListAsync();
                    int count = 0;
                    foreach (Person person in dbPeople)
                    {
                        // Progress is reported before each person is handled. With 3 people the
                        // reports carry 0, 1 and 2.
                        TaskReportingService.ReportOngoingEvent(ourTaskId, StringResources.Task_RebuildFaceClusters, dbPeople.Count, count, StringResources.Task_Category_Maintenance);
                        // Errors are caught per person, so one failing API call is logged and the
                        // loop continues.
                        try
                        {
                            // People with a null or empty name are skipped but still counted.
                            if (!string.IsNullOrEmpty(person.Name))
                            {
                                log.Debug($"Found person with Name: {person.Name} and Id{person.Id}");
                                await faceRecognitionService.SetSubject(null, person.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex, $"FR API SetSubject threw an exception for ID:{person.Id}");
                        }

                        count++;
                    }
                }

                log.Info("Set {count} Person Names to deleted as FR Subjects.");

                // This step is reached only if the loop ends without an uncaught exception. A
                // failure here saves no setting and is logged by the outer catch.
                using (var scope = dbContextScopeFactory.Create())
                {
                    var newSetting = new UpgradeSetting
                    {
                        Key = "upgradejob_sync_person_names_with_fr_api",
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
                TaskReportingService.TaskCompleted(ourTaskId);
            }

            log.Trace("Completed");
        }
    }
}
