/*
 * Runs one-time application upgrades, each guarded by an UpgradeSetting row whose key marks it as
 * handled. UpgradeApplication drives the startup sequence: it adjusts the face locate setting and
 * pushes the matching threshold to the face recognition API, queues a face cluster rebuild,
 * applies three settings migrations, then queues a settings job and a keyword cleanup job. The
 * public face template and saved-for-later checks are not called from UpgradeApplication. They
 * write a PERFORMINGUPGRADE or SUCCESS row through a shared helper, pause the background job
 * manager, schedule or enqueue their work, and restart the manager in a finally block. Settings
 * changes and their key rows are saved in the same DbContextScope.
 */
using App.Resources2;
using EntityFrameworkCore.DbContextScope;
using FaceClusterMaintenance;
using MvvmCross;
using OrphanedKeywordCleanup;
using System;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Jobs.Process;
using Nordetia.Core.Services.Jobs.Upgrade;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Sdk;
using Nordetia.Repository.Models;
using Nordetia.Windows.Sdk;
using UpgradeJobs;

namespace Nordetia.Core.Services
{
    public class ApplicationUpgradeService : DataAwareServiceBase, IApplicationUpgradeService
    {
        public const string UPDATE_SAVEFORLATER_PERSONID_OCT2023 = "UPDATE_SAVEFORLATER_PERSONID_OCT2023";
        public const string FIX_MISMATCHED_FACE_TEMPLATES_MAY2024 = "FIX_MISMATCHED_FACE_TEMPLATES_MAY2024";
        public const string UPGRADE_FACE_TEMPLATES_SDK_DEC2021 = "UPGRADE_FACE_TEMPLATES_SDK_DEC2021";
        public const string UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023 = "UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023";
        /// <summary>
        /// Alias for the newest face template upgrade key; pointing it at another constant moves
        /// every use of the alias to a different upgrade record.
        /// </summary>
        public const string LATEST_UPGRADE_FACE_TEMPLATES_SDK = UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023;
        /// <summary>
        /// Compared with the SDK config's DefaultTemplateVersion when no faces exist: a lower
        /// version is raised to this value, and an equal or higher one is left as is.
        /// </summary>
        public const int LATEST_UPGRADE_FACE_TEMPLATES_SDK_VERSION = 24;
        private readonly IPlatformServices _platformServices;
        private readonly ILibraryService _libraryService;
        private readonly IUpgradeSettingsService _upgradeSettingsService;
        private readonly ISettingsService _settingsService;
        private readonly IPeopleService _peopleService;
        private readonly IDialogService _dialogService;
        private readonly IFaceRecognitionApi _faceRecognitionApi;
        private readonly IJobQueue _jobQueue;
        private readonly IImageFileService _imageFileService;
        private readonly ISdkConfigHandlerService _sdkConfigHandlerService;
        private readonly IApplicationManagerService _applicationManagerService;

        /// <summary>
        /// Set only in IsFaceTemplateUpgradeNeeded, which rereads the config file each time before
        /// using it.
        /// </summary>
        private LowLevelConfigModel _lowLevelConfig;

        /// <summary>
        /// Updates the face locate setting if necessary and runs the pending upgrades.
        /// </summary>
        public async Task UpgradeApplication()
        {
            // Unlike the later setting upgrades, this key row is added whether or not the setting
            // changed, so a value already at 40 or above is kept and never checked again.
            const string key = "UPGRADE_APPLICATION_FACE_LOCATE_SETTING";
            Logger.Trace("Entering UpgradeApplication");

            // Stored on every row this run adds, recording the build that applied each upgrade.
            var buildNumber = _platformServices.GetApplicationBuildNumber();
            Logger.Debug("Build number: {0}", buildNumber);
            using (var scope = DbContextScopeFactory.Create())
            {
                var upgradeSetting = await _upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    var settings = _settingsService.GetSettings();
                    // Example: a stored 35 becomes 40 and the API receives 40 / 10.0 = 4.0; a
                    // stored 45 is kept and only the key row is written.
                    if (settings.FaceLocateSetting < 40)
                    {
                        Logger.Info("Updating 4.5.7 build number upgrades.");
                        settings.FaceLocateSetting = 40; // 4.0
                        await _settingsService.UpdateSettings(settings);
                        // The settings store keeps ten times the value the API takes, so the
                        // running recognizer is updated to match the saved setting.
                        await _faceRecognitionApi.SetThreshold(settings.FaceLocateSetting / (float)10.0);
                    }

                    upgradeSetting = new UpgradeSetting { Key = key, Value = Constants.SUCCESS, BuildNumber = buildNumber };
                    _upgradeSettingsService.Add(upgradeSetting);
                }

                // Commits the settings update and the new key row together; when the key already
                // existed, this method has nothing pending in the scope.
                await scope.SaveChangesAsync();
            }

            await QueueRebuildFaceClustersJob();
            // Runs after the block above, so on a first run a value raised to 40 already fails its
            // below-39 test and only its key row is added.
            await UpgradeApplication457(buildNumber);
            await UpgradeApplication455(buildNumber);
            await UpgradeApplication456(buildNumber);
            await QueueUpgradeSettingJob();
            await QueueOrphanedKeywordCleanupJob();

            Logger.Trace("Leaving UpgradeApplication");
        }

        /// <summary>
        /// Queues a job to rebuild the face clusters if it has not run yet.
        /// </summary>
        /// <returns></returns>
        private async Task QueueRebuildFaceClustersJob()
        {
            // Nothing in this method writes this key, so the job is enqueued on every call until a
            // row with this key exists.
            const string key = "REBUILD_FACE_CLUSTERS";
            Logger.Trace("Entering QueueRebuildFaceClustersJob");

            // A read-only scope suffices because the method only looks up the key and never saves.
            using (var scope = DbContextScopeFactory.CreateReadOnly())
            {
                var upgrade = await _upgradeSettingsService.FindAsync(key);
                if (upgrade == null)
                {
                    Logger.Info($"Running {key}");
                    _jobQueue.EnqueueJob(new RebuildFaceClustersJob());
                }
            }

            Logger.Trace("Leaving QueueRebuildFaceClustersJob");
        }

        /// <summary>
        /// Updates face quality thresholds if necesary.
        /// </summary>
        /// <param name="buildNumber"></param>
        /// <returns></returns>
        private async Task UpgradeApplication455(int buildNumber)
        {
            const string key = "UPGRADE_APPLICATION_455_FACE_QUALITY_DEC2022";
            Logger.Trace("Entering UpgradeApplication455");

            using (var scope = DbContextScopeFactory.Create())
            {
                var upgradeSetting = await _upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    Logger.Info($"Updating 4.5.5 build number upgrades. Do not use SaveForLater at less than {9.5f}.");
                    var settings = _settingsService.GetSettings();
                    // Overwritten with 9.5 whatever the current value, lowering a higher score as
                    // well as raising a lower one; the key row then keeps this from running again.
                    settings.MinimumSuggestionFaceQualityScore = 9.5f;
                    await _settingsService.UpdateSettings(settings);

                    upgradeSetting = new UpgradeSetting { Key = key, Value = Constants.SUCCESS, BuildNumber = buildNumber };
                    _upgradeSettingsService.Add(upgradeSetting);

                    // The save sits inside the if, so a call where the key already exists opens a
                    // writable scope but commits nothing.
                    await scope.SaveChangesAsync();
                }
            }

            Logger.Trace("Leaving UpgradeApplication455");
        }

        /// <summary>
        /// Updates face quality thresholds if necesary.
        /// </summary>
        /// <param name="buildNumber"></param>
        /// <returns></returns>
        private async Task UpgradeApplication456(int buildNumber)
        {
            const string key = "UPGRADE_APPLICATION_456_FACE_QUALITY_DEC2022";
            Logger.Trace("Entering UpgradeApplication456");

            using (var scope = DbContextScopeFactory.Create())
            {
                var upgradeSetting = await _upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    Logger.Info($"Updating 4.5.6 build number upgrades. Do not use face submit at less than {7f}.");
                    var settings = _settingsService.GetSettings();
                    // Set to 7 regardless of the stored score, in the same way as the suggestion
                    // score in UpgradeApplication455.
                    settings.MinimumSubmitFaceQualityScore = 7f;
                    await _settingsService.UpdateSettings(settings);

                    upgradeSetting = new UpgradeSetting { Key = key, Value = Constants.SUCCESS, BuildNumber = buildNumber };
                    _upgradeSettingsService.Add(upgradeSetting);

                    await scope.SaveChangesAsync();
                }
            }

            Logger.Trace("Leaving UpgradeApplication456");
        }

        /// <summary>
        /// Queues the upgrade settings job if it has not run yet.
        /// </summary>
        /// <returns></returns>
        private async Task QueueUpgradeSettingJob()
        {
            // As with the rebuild job, the key is only read here, so the job is queued again on
            // each call until some row with this key exists.
            const string key = "UPGRADE_SETTING_JOB";
            Logger.Trace("Entering QueueUpgradeSettingJob");

            using (var scope = DbContextScopeFactory.CreateReadOnly())
            {
                var upgrade = await _upgradeSettingsService.FindAsync(key);
                if (upgrade == null)
                {
                    Logger.Info($"Running {key}");
                    _jobQueue.EnqueueJob(new UpgradeSettingJob());
                }
            }

            Logger.Trace("Leaving QueueUpgradeSettingJob");
        }

        /// <summary>
        /// Updates face locate threshold if necesary.
        /// </summary>
        /// <param name="buildNumber"></param>
        /// <returns></returns>
        private async Task UpgradeApplication457(int buildNumber)
        {
            const string key = "UPGRADE_APPLICATION_457_FACE_LOCATE_THRESHOLD_APR2023";
            Logger.Trace("Entering UpgradeApplication457");

            using (var scope = DbContextScopeFactory.Create())
            {
                var upgradeSetting = await _upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    var settings = _settingsService.GetSettings();
                    // Only raises: a stored 36 becomes 39 and the API threshold 3.9; a stored 40
                    // is left as is, and the key row is still added.
                    if (settings.FaceLocateSetting < 39)
                    {
                        Logger.Info($"Updating 4.5.7 build number upgrades. FaceLocateSetting to {39}.");
                        settings.FaceLocateSetting = 39; // 3.9
                        await _settingsService.UpdateSettings(settings);
                        await _faceRecognitionApi.SetThreshold(settings.FaceLocateSetting / (float)10.0);
                    }

                    upgradeSetting = new UpgradeSetting { Key = key, Value = Constants.SUCCESS, BuildNumber = buildNumber };
                    _upgradeSettingsService.Add(upgradeSetting);

                    await scope.SaveChangesAsync();
                }
            }

            Logger.Trace("Leaving UpgradeApplication457");
        }

        /// <summary>
        /// Returns true when faces exist and the face template upgrade for the given key has not been recorded yet.
        /// Without faces the upgrade is recorded as done and the template version is raised.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsFaceTemplateUpgradeNeeded(string versionKey)
        {
            // Any existing row for the key, SUCCESS or PERFORMINGUPGRADE, makes the answer false,
            // so a key left at PERFORMINGUPGRADE is not reported as needed by this method.
            var upgradeSetting = await _upgradeSettingsService.GetUpgradeSettingWithKey(versionKey);
            if (upgradeSetting == null)
            {
                // With faces present the method returns before writing anything, leaving the key
                // unrecorded.
                if (NordetiaDataProvider.Faces.Any())
                {
                    return true;
                }

                Logger.Info($"Detected face template upgrade option {versionKey}. Updating.");
                // SUCCESS is committed before the config and process steps, so if they throw, the
                // key still reads as done on the next call.
                UpgradeApplicationSetFaceTemplateUpgradeStatus(versionKey, Constants.SUCCESS);

                _lowLevelConfig = _sdkConfigHandlerService.ReadFile();
                var currentVersion = _lowLevelConfig.Detection.DefaultTemplateVersion;
                // Example: a default version of 23 is raised to 24 and the SDK processes
                // restarted; a version already at 24 or higher skips both the write and the
                // restart.
                if (currentVersion < LATEST_UPGRADE_FACE_TEMPLATES_SDK_VERSION)
                {
                    Logger.Info($"Changing current template version {currentVersion} to {LATEST_UPGRADE_FACE_TEMPLATES_SDK_VERSION}.");
                    _lowLevelConfig.Detection.DefaultTemplateVersion = LATEST_UPGRADE_FACE_TEMPLATES_SDK_VERSION;
                    _sdkConfigHandlerService.WriteFile(_lowLevelConfig, _sdkConfigHandlerService.PathToUserLowLevelConfig);
                    // The restart follows the write to the user low-level config path, so the
                    // processes start after the file holds the new version; stop, startup and
                    // monitoring run in that order.
                    await _applicationManagerService.StopSdkProcesses();
                    await _applicationManagerService.StartupSdkProcesses();
                    await _applicationManagerService.StartMonitoringSdkProcesses();
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Updates the FaceTemplates field (not null) if necessary.
        /// </summary>
        public async Task<bool> CheckUpgradeFaceTemplates(string versionKey)
        {
            // Committed before background jobs stop, so the key already reads PERFORMINGUPGRADE
            // while scheduling runs, and IsFaceTemplateUpgradeNeeded returns false for it from
            // then on.
            UpgradeApplicationSetFaceTemplateUpgradeStatus(versionKey, Constants.PERFORMINGUPGRADE);

            var backgroundJobManagerService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();
            // Stop runs on a pool thread and is awaited; the loop below then waits until IsStopped
            // reports true, checking every five seconds with no upper limit.
            await Task.Run(async () => { await backgroundJobManagerService.Stop(); });
            try
            {
                await Task.Run(async () =>
                {
                    while (!backgroundJobManagerService.IsStopped())
                    {
                        await Task.Delay(5 * 1000);
                    }
                });

                Logger.Trace($"UpgradeFaceTemplates: {versionKey} - Performing the upgrade;");
                Logger.Info("Scheduling the face template upgrade job.");

                var jobScheduler = Mvx.IoCProvider.Resolve<IJobScheduler>();
                // The job is created and scheduled while background jobs are stopped; the SUCCESS
                // row is not written by this method.
                await jobScheduler.CreateUpgradeFaceTemplatesJob(versionKey);
                jobScheduler.ScheduleJobs();

                Logger.Trace($"UpgradeFaceTemplates: {versionKey} - Scheduled;");
            }
            finally
            {
                // Runs even if resolving or scheduling throws, so background jobs are always
                // restarted once Stop was requested.
                backgroundJobManagerService.Start();
            }

            // Returns true on every path that does not throw.
            return true;
        }

        /// <summary>
        /// Enqueues a repair for face templates whose version differs from a target chosen from the
        /// API's version distribution. A missing key gets a PERFORMINGUPGRADE row and the check
        /// continues; a key already at PERFORMINGUPGRADE continues without adding another row; only
        /// SUCCESS stops it. This method never writes SUCCESS.
        /// </summary>
        public async Task CheckMultipleFaceTemplatesDetected()
        {
            const string key = FIX_MISMATCHED_FACE_TEMPLATES_MAY2024;

            var upgradeSetting = await _upgradeSettingsService.GetUpgradeSettingWithKey(key);
            if (upgradeSetting == null)
            {
                UpgradeApplicationSetFaceTemplateUpgradeStatus(key, Constants.PERFORMINGUPGRADE);
            }
            else if (upgradeSetting.Value == Constants.SUCCESS)
            {
                return;
            }

            var faceTemplateDistribution = await _faceRecognitionApi.GetTemplateDistribution();
            // With an empty distribution nothing is stopped or enqueued, and the key keeps its
            // PERFORMINGUPGRADE value.
            if (faceTemplateDistribution.Distribution.Count() > 0)
            {
                var faceTemplateVersionDistributions = faceTemplateDistribution.GetFaceTemplateDistributions();
                var defaultTargetTemplateVersion = FixMismatchedFaceTemplatesProcess.DetermineTargetTemplateVersion(faceTemplateVersionDistributions);
                // Example: with a target of 24 and a distribution of 10 templates at version 23
                // and 90 at 24, the repair count is 10.
                var faceTemplatesToRepair = faceTemplateVersionDistributions.Where(x => x.TemplateVersion != defaultTargetTemplateVersion).Sum(x => x.Count);
                if (faceTemplatesToRepair > 0)
                {
                    // Only this alert depends on the repair count; when it is zero, the job below
                    // is still enqueued with the target version.
                    _dialogService.AlertDialog(StringResources.ApplicationUpgradeService_FixMismatchedFaceTemplate);
                }

                var backgroundJobManagerService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();
                await Task.Run(async () => { await backgroundJobManagerService.Stop(); });
                try
                {
                    await Task.Run(async () =>
                    {
                        while (!backgroundJobManagerService.IsStopped())
                        {
                            await Task.Delay(5 * 1000);
                        }
                    });

                    Logger.Trace($"CheckMultipleFaceTemplatesDetected -  Enqueing the FixMulitpleFaceTemplatesJob job");
                    Logger.Info("Repairing mismatched face templates.");
                    var job = new FixMismatchedFaceTemplatesJob(defaultTargetTemplateVersion);
                    // Enqueued while background jobs are stopped, after the same five-second
                    // IsStopped polling as in CheckUpgradeFaceTemplates.
                    _jobQueue.EnqueueSingleInstance(job);
                    Logger.Trace($"CheckMultipleFaceTemplatesDetected - Enqueued the FixMulitpleFaceTemplatesJob job");
                }
                finally
                {
                    // Restarts background jobs whether or not the enqueue throws.
                    backgroundJobManagerService.Start();
                }
            }
        }

        /// <summary>
        /// Queues a job to update dependent tables with the new SavedForLaterPersonId.
        /// </summary>
        /// <returns></returns>
        public async Task CheckUpdateSavedForLaterPersonId()
        {
            const string key = UPDATE_SAVEFORLATER_PERSONID_OCT2023;

            // Any existing row ends the check, so the job is scheduled only when this method has
            // not yet added a row for the key.
            var upgrade = await _upgradeSettingsService.GetUpgradeSettingWithKey(key);
            if (upgrade == null)
            {
                // Without faces, SUCCESS is recorded at once and no background jobs are stopped.
                if (!NordetiaDataProvider.Faces.Any())
                {
                    Logger.Info($"No faces found, {key} is not needed.");
                    UpgradeApplicationSetFaceTemplateUpgradeStatus(key, Constants.SUCCESS);
                    return;
                }

                Logger.Debug($"Stopping background jobs for {key}.");
                UpgradeApplicationSetFaceTemplateUpgradeStatus(key, Constants.PERFORMINGUPGRADE);

                var backgroundJobManagerService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();
                // Unlike the face template paths, this one does not poll IsStopped; scheduling
                // starts as soon as Stop completes.
                await Task.Run(async () => { await backgroundJobManagerService.Stop(); });
                try
                {
                    Logger.Trace("Entering UpgradeApplication_UpdateSavedForLaterPersonId");
                    Logger.Info($"Running {key}");

                    var jobScheduler = Mvx.IoCProvider.Resolve<IJobScheduler>();
                    await jobScheduler.CreateUpdateSavedForLaterPersonIdJob();
                    jobScheduler.ScheduleJobs();

                    Logger.Trace("Leaving UpgradeApplication_UpdateSavedForLaterPersonId");
                }
                finally
                {
                    // Restarts background jobs even if creating or scheduling the job throws.
                    backgroundJobManagerService.Start();
                }
            }
        }

        /// <summary>
        /// Queues the orphaned keyword cleanup job if it has not run yet.
        /// </summary>
        /// <returns></returns>
        private async Task QueueOrphanedKeywordCleanupJob()
        {
            // The key is only read here, so the cleanup job is enqueued on each call until a row
            // with this key exists.
            const string key = "ORPHANED_KEYWORD_CLEANUP";
            Logger.Trace("Entering QueueOrphanedKeywordCleanupJob");

            using (var scope = DbContextScopeFactory.CreateReadOnly())
            {
                var upgrade = await _upgradeSettingsService.FindAsync(key);
                if (upgrade == null)
                {
                    Logger.Info($"Running {key}");
                    _jobQueue.EnqueueJob(new OrphanedKeywordCleanupJob());
                }
            }

            Logger.Trace("Leaving QueueOrphanedKeywordCleanupJob");
        }

        /// <summary>
        /// Adds a new row for the key rather than updating one. The save finishes before the method
        /// returns, and any exception here is thrown to the caller.
        /// </summary>
        private void UpgradeApplicationSetFaceTemplateUpgradeStatus(string key, string status)
        {
            using (var scope = DbContextScopeFactory.Create())
            {
                // The build number is read at call time, so the row records the build that set
                // this status.
                var upgradeSetting = new UpgradeSetting { Key = key, Value = status, BuildNumber = _platformServices.GetApplicationBuildNumber() };
                _upgradeSettingsService.Add(upgradeSetting);

                // The save is synchronous, so each caller shown has the status row committed
                // before it goes on to stop background jobs or touch the SDK config.
                scope.SaveChanges();
            }
        }
    }
}
