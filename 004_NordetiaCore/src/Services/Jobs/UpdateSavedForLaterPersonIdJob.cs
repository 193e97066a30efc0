/*
 * Removes the person link from saved-for-later faces that are not deleted and still point to a
 * person, then asks the face recognition service to delete those faces that have an external id.
 * While the job runs, the application is locked under a named lock and sleep is prevented; the
 * finally block restores both. An upgrade setting gates the work: with no setting, or with the
 * value "Scheduled", the update runs, and a finished or skipped run writes "Completed". After a
 * successful run, the job deletes its own scheduled-job record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross;
using Nordetia.Repository.Models;
using NLog;
using Zejji.Entity;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Jobs
{
    public class UpdateSavedForLaterPersonIdJob : PersistentJob<long[]>, IJob
    {
        private readonly IDbContextScopeFactory dbContextScopeFactory;
        private readonly IUpgradeSettingsService upgradeSettingsService;
        private readonly IPlatformServices platformServices;
        private readonly IApplicationManagerService applicationManagerService;
        private readonly IUserNotificationService userNotificationService;
        private IFaceService faceService;
        private IPeopleService peopleService;
        private INordetiaDataProviderService nordetiaDataProviderService;
        private IEntityChangeTracker entityChangeTracker;
        private IScheduledJobService scheduledJobService;
        private IFaceRecognitionService faceRecognitionService;

        public override JobPriority Priority => JobPriority.VeryHigh;

        /// <summary>
        /// The base receives the scheduled job id and the class name; MarkJobCompletedSuccessfully
        /// later uses ScheduledJobId to find and delete this job's record.
        /// </summary>
        public UpdateSavedForLaterPersonIdJob(long scheduledJobId) : base(scheduledJobId, nameof(UpdateSavedForLaterPersonIdJob))
        {
            this.dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            this.upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
            this.platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
            this.faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            this.peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            this.applicationManagerService = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
            this.nordetiaDataProviderService = Mvx.IoCProvider.Resolve<INordetiaDataProviderService>();
            this.entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            this.scheduledJobService = Mvx.IoCProvider.Resolve<IScheduledJobService>();
            this.userNotificationService = Mvx.IoCProvider.Resolve<IUserNotificationService>();
            this.faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
        }

        public override async Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
        {
            logger.Debug("Execute() Begin.");
            // The lock is taken before the gate check, so even a skipped run holds it briefly; the
            // finally block unlocks it on every path, including the early return and the rethrow.
            this.applicationManagerService.LockApplication("UPDATE_SAVEFORLATER_PERSONID");
            var updateCompleted = false;
            try
            {
                if (await ShouldRunUpdate())
                {
                    this.platformServices.PreventSleep();
                    // The token is checked only here, so a run that gets past this point finishes
                    // the face update. A cancelled run leaves updateCompleted false, so the
                    // setting is not changed and the gate still allows the update on a later run.
                    if (!token.IsCancellationRequested)
                    {
                        using (var dbContextScope = this.dbContextScopeFactory.Create())
                        {
                            // All matching faces are loaded at once, and their edits are committed
                            // together by the single save after the loop.
                            var savedForLaterFaces = await faceService.GetQueryable()
                                                                 .Where(f => f.SavedForLater && f.PersonId.HasValue && !f.Deleted)
                                                                 .ToArrayAsync();

                            if (savedForLaterFaces.Any())
                            {
                                logger.Debug($"Total SFL faces to remove PersonId: {savedForLaterFaces.Length}");

                                var externalFacesToDelete = new List<string>();
                                
                                foreach (var face in savedForLaterFaces)
                                {
                                    face.SuggestionCandidate = false;
                                    if (face.PersonId != null)
                                    {
                                        // If the person is not found, it is not tracked, but the
                                        // face's PersonId is still cleared below.
                                        var person = peopleService.Find(face.PersonId);
                                        if(person != null)
                                        {
                                            // Each affected person is recorded as modified and its
                                            // id as orphaned, so the change tracker can publish
                                            // both after the save.
                                            entityChangeTracker.AddModifiedPerson(person);
                                            entityChangeTracker.AddOrphanedPersonId(person.Id);
                                        }
                                        face.PersonId = null;
                                    }
                                    await faceService.UpdateAsync(face, false);
                                    entityChangeTracker.AddModifiedFace(face);
                                    
                                    // Faces whose ExternalId is null or empty are only unlinked
                                    // locally and are not sent for deletion.
                                    if (!string.IsNullOrEmpty(face.ExternalId))
                                    {
                                        externalFacesToDelete.Add(face.ExternalId);
                                    }
                                }
                                logger.Debug($"Removed all PersonIds from {savedForLaterFaces.Length} Saved For Later faces...");

                                await dbContextScope.SaveChangesAsync();

                                // Publishing comes after the save, so the data provider is told
                                // about changes that are already committed.
                                await this.entityChangeTracker.PublishChangesToDataProvider();

                                if (externalFacesToDelete.Count > 0)
                                {
                                    // Distinct drops repeated ids: faces with the external ids
                                    // "a", "a" and "b" send two ids for deletion.
                                    await this.faceRecognitionService.DeleteFaces(externalFacesToDelete.Distinct().ToArray());
                                }
                            }
                        }
                        // This is also reached when no faces match, so an empty result still marks
                        // the update completed.
                        updateCompleted = true;
                    }
                    else
                    {
                        logger.Info("The task was cancelled!. Exiting..");
                    }
                }
                else
                {
                    // Any value other than "Scheduled" skips the work; the finally block still
                    // runs and writes the setting as "Completed".
                    updateCompleted = true;
                    return;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"Unexpected error Updating SFL PersonId!");
                // The error is rethrown after logging; the setting is not marked "Completed",
                // so a failed run is retried through this setting.
                throw;
            }
            finally
            {
                logger.Debug("Update Saved For Later PersonId job completed.");
                // The setting is saved only when the run was not cancelled and did not fail,
                // before sleep and the app lock are restored.
                if (updateCompleted)
                {
                    await SaveUpdateSetting();
                }

                this.platformServices.RestoreSleep();
                this.applicationManagerService.UnlockApplication();
            }
            
            logger.Debug("Execute() End");
        }

        /// <summary>
        /// The setting is read in a read-only scope. A missing setting returns true, "Scheduled"
        /// returns true, and any other value, such as "Completed", returns false.
        /// </summary>
        private async Task<bool> ShouldRunUpdate()
        {
            using (dbContextScopeFactory.CreateReadOnly())
            {
                var updateSetting = await this.upgradeSettingsService.FindAsync("UPDATE_SAVEFORLATER_PERSONID_OCT2023");
                if (updateSetting != null)
                {
                    return updateSetting.Value == "Scheduled";
                }
            }
            return true;
        }

        /// <summary>
        /// Adds the gate setting or updates it to "Completed": a new row gets the current build
        /// number, while an existing row only has its value changed and keeps its build number.
        /// </summary>
        private async Task SaveUpdateSetting()
        {
            using (var dbContextScope = this.dbContextScopeFactory.Create())
            {
                var updateSetting = await this.upgradeSettingsService.FindAsync("UPDATE_SAVEFORLATER_PERSONID_OCT2023");
                if (updateSetting == null)
                {
                    updateSetting = new UpgradeSetting
                    {
                        Key = "UPDATE_SAVEFORLATER_PERSONID_OCT2023",
                        Value = "Completed",
                        BuildNumber = this.platformServices.GetApplicationBuildNumber()
                    };

                    this.upgradeSettingsService.Add(updateSetting);
                }
                else
                {
                    updateSetting.Value = "Completed";
                    this.upgradeSettingsService.Update(updateSetting);
                }
                await dbContextScope.SaveChangesAsync();
            }
        }

        public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
        {
            // Returns the current time whether or not the last attempt succeeded.
            return DateTime.Now;
        }

        protected override void MarkJobCompletedSuccessfully(DateTime completionTime, DateTime? nextScheduledExecuteTime)
        {
            base.MarkJobCompletedSuccessfully(completionTime, nextScheduledExecuteTime);
            // After the base bookkeeping, a new scope deletes this job's ScheduledJob row, found
            // by ScheduledJobId, and waits for the delete to finish; if no row is found, the save
            // still runs.
            using (var dbContextScope = this.dbContextScopeFactory.Create())
            {
                var job = scheduledJobService.Find(ScheduledJobId);
                if(job != null) scheduledJobService.DeleteAsync(job, false).Wait();
                dbContextScope.SaveChanges();
            }
        }

    }
}
