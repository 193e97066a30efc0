/*
 * Runs one-time data and settings migrations, each guarded by a string key stored through the
 * upgrade-settings service so it is skipped once its key exists. UpgradeApplication runs the
 * startup steps in a fixed order: it adjusts face-recognition thresholds and quality scores,
 * enqueues background jobs for cluster rebuild, scan dates and keyword cleanup, and adds SQLite
 * columns. The public Check and IsNeeded methods handle the heavier face-template work. They
 * record a Scheduled or Completed status through UpdateSettingAsync, pause the background job
 * manager, hand work to the job queue or scheduler, and restart the manager in a finally block.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using NLog.Config;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Jobs.Process;
using Nordetia.Core.Services.Jobs.Upgrade;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Sdk;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Takes DbContextScopeFactory and Logger from its data-aware base, and most steps open their
    /// own context scope so each migration is saved or read on its own.
    /// </summary>
    public class ApplicationUpgradeService : DataAwareServiceBase, IApplicationUpgradeService
    {
        private readonly IPlatformServices platformServices;
        private readonly ILibraryService libraryService;
        private readonly IUpgradeSettingsService upgradeSettingsService;
        private readonly ISettingsService settingsService;
        private readonly IPeopleService peopleService;
        private readonly IDialogService dialogService;
        private readonly IFaceRecognitionApi faceRecognitionApi;
        private readonly IJobQueue jobQueue;
        private readonly IImageFileService imageFileService;
        private readonly ISdkConfigHandlerService sdkConfigHandlerService;
        private readonly IApplicationManagerService applicationManagerService;
        /// <summary>
        /// Holds the SDK low-level configuration last read by IsFaceTemplateUpgradeNeeded, which is
        /// the only method that reads or writes it.
        /// </summary>
        private LowLevelConfigModel lowLevelConfigModel;
        /// <summary>
        /// Face-locate baseline on the settings' integer scale; the code divides by 10 before
        /// passing it to the recognition API, so 40 becomes a threshold of 4.0.
        /// </summary>
        private const int FACE_REC_INITIAL_VALUE = 40;

        /// <summary>
        /// Upgrade-setting keys used by the public check methods; the stored Value holds a Status
        /// name, Scheduled or Completed.
        /// </summary>
        public const string UPDATE_SAVEFORLATER_PERSONID_OCT2023 = "UPDATE_SAVEFORLATER_PERSONID_OCT2023";
        public const string FIX_MISMATCHED_FACE_TEMPLATES_MAY2024 = "FIX_MISMATCHED_FACE_TEMPLATES_MAY2024";
        public const string UPGRADE_FACE_TEMPLATES_SDK_DEC2021 = "UPGRADE_FACE_TEMPLATES_SDK_DEC2021";
        public const string UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023 = "UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023";
        /// <summary>
        /// Alias for the newest template-upgrade key, paired with the version number below that
        /// IsFaceTemplateUpgradeNeeded compares against the SDK configuration's default template
        /// version.
        /// </summary>
        public const string LATEST_UPGRADE_FACE_TEMPLATES_SDK = UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023;
        public const int LATEST_UPGRADE_FACE_TEMPLATES_SDK_VERSION = 24;

        public ApplicationUpgradeService(
            IDbContextScopeFactory dbContextScopeFactory, IPlatformServices platformServices,
            ILibraryService libraryService, IUpgradeSettingsService upgradeSettingsService,
            ISettingsService settingsService, IPeopleService peopleService, IDialogService dialogService, IFaceRecognitionApi faceRecognitionApi, IImageFileService imageFileService,
            IJobQueue jobQueue,IApplicationManagerService applicationManagerService,ISdkConfigHandlerService sdkConfigHandlerService)
            : base(dbContextScopeFactory, "ApplicationUpgradeService")
        {
            this.platformServices = platformServices;
            this.libraryService = libraryService;
            this.upgradeSettingsService = upgradeSettingsService;
            this.settingsService = settingsService;
            this.peopleService = peopleService;
            this.dialogService = dialogService;
            this.faceRecognitionApi = faceRecognitionApi;
            this.jobQueue = jobQueue;
            this.imageFileService = imageFileService;
            this.applicationManagerService = applicationManagerService;
            this.sdkConfigHandlerService = sdkConfigHandlerService;
        }

        /// <summary>
        /// Runs each startup migration in sequence, and every step looks up its own key, so a
        /// repeat call does work only for keys not yet stored. An exception from any step
        /// propagates and skips the steps after it.
        /// </summary>
        public async Task UpgradeApplication()
        {
            Logger.Trace("UpgradeApplication() Begin");
            
            var buildNumber = platformServices.GetApplicationBuildNumber();
            Logger.Debug("BuildNumber: {0}", buildNumber);

            // Set Face Recognition Threshold
            using (var contextScope = DbContextScopeFactory.Create())
            {
                // Raises a face-locate value below 40 to 40 and pushes 4.0 to the API, so a stored
                // 30 becomes 40. The key is recorded even when no change was needed, so this check
                // runs once.
                var key = "FaceRecognitionThresholdAdjustmentSDKJAN2020";
                var upgradeSetting = await upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    var settings = settingsService.GetSettings();
                    if (settings.FaceLocateSetting < FACE_REC_INITIAL_VALUE)
                    {
                        Logger.Info($"Default FaceLocateSetting Detected. Updating FaceLocate threshold to {FACE_REC_INITIAL_VALUE - 1}");
                        settings.FaceLocateSetting = FACE_REC_INITIAL_VALUE;
                        await settingsService.UpdateSettings(settings);
                        await this.faceRecognitionApi.SetThreshold(settings.FaceLocateSetting / 10.0f);
                    }
                    upgradeSetting = new UpgradeSetting() { Key = key, Value = "Yes", BuildNumber = buildNumber };
                    upgradeSettingsService.Add(upgradeSetting);
                }
                // Saves inside the scope on every run, including when the key already existed and
                // nothing was added.
                await contextScope.SaveChangesAsync();
            }

            await ScheduleRebuildFaceClusters();
            await SetFRInitialThreshold(buildNumber);
            await SetFRInitialQualityScore(buildNumber);
            await SetFRInitialSubmitToApiQualityScore(buildNumber);
            await ScheduleSetDefaultImageScanDate();
            await CleanupOrphanedKeywords();
            await EnsureDateDiscrepancyColumns();
            Logger.Trace("UpgradeApplication() End");
        }

        /// <summary>
        /// Opens only a read-only scope and never writes its key, so the rebuild job is enqueued on
        /// each call until the key exists.
        /// </summary>
        private async Task ScheduleRebuildFaceClusters()
        {
            Logger.Trace("ScheduleRebuildFaceClusters() Begin");

            using (DbContextScopeFactory.CreateReadOnly())
            {
                var key = "REBUILD_FACE_CLUSTERS_SDK_JAN2020";
                var upgradeSetting = await upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    Logger.Info("Scheduling job to rebuild face clusters");
                    jobQueue.EnqueueJob(new RebuildFaceClustersJob());
                }
            }

            Logger.Trace("ScheduleRebuildFaceClusters() End");
        }

        /// <summary>
        /// Follows the same pattern as the first threshold step but with a floor of 39: a stored 35
        /// becomes 39 and the API receives 3.9, while values of 39 or more are left alone. Changes
        /// are saved only when the key was missing.
        /// </summary>
        private async Task SetFRInitialThreshold(int buildNumber)
        {
            Logger.Trace("SetFRInitialThreshold() Begin");

            using (var contextScope = DbContextScopeFactory.Create())
            {
                var key = "FaceRecognitionInitialThreshold";
                var upgradeSetting = await upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    var settings = settingsService.GetSettings();
                    if (settings.FaceLocateSetting < FACE_REC_INITIAL_VALUE - 1)
                    {
                        Logger.Info($"Default FaceLocateSetting Detected. Updating FaceLocate threshold to {FACE_REC_INITIAL_VALUE - 1}");
                        settings.FaceLocateSetting = FACE_REC_INITIAL_VALUE - 1;
                        await settingsService.UpdateSettings(settings);
                        await this.faceRecognitionApi.SetThreshold(settings.FaceLocateSetting / 10.0f);
                    }
                    upgradeSetting = new UpgradeSetting() { Key = key, Value = "Yes", BuildNumber = buildNumber };
                    upgradeSettingsService.Add(upgradeSetting);
                    await contextScope.SaveChangesAsync();
                }
            }

            Logger.Trace("SetFRInitialThreshold() End");
        }

        /// <summary>
        /// On first run, sets the minimum suggestion quality score to 9.5 whatever its current
        /// value, then records the key.
        /// </summary>
        private async Task SetFRInitialQualityScore(int buildNumber)
        {
            Logger.Trace("SetFRInitialQualityScore() Begin");

            using (var contextScope = DbContextScopeFactory.Create())
            {
                var key = "FaceRecognitionInitialNewQualityScore";
                var upgradeSetting = await upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    float minimumFaceQualityScore = 9.5f;
                    Logger.Info($"Default MinimumSuggestionFaceQualityScore Detected. Updating MinimumSuggestionFaceQualityScore threshold to {minimumFaceQualityScore}");
                    var settings = settingsService.GetSettings();
                    settings.MinimumSuggestionFaceQualityScore = minimumFaceQualityScore;
                    await settingsService.UpdateSettings(settings);
                    upgradeSetting = new UpgradeSetting() { Key = key, Value = "Yes", BuildNumber = buildNumber };
                    upgradeSettingsService.Add(upgradeSetting);
                    await contextScope.SaveChangesAsync();
                }
            }

            Logger.Trace("SetFRInitialQualityScore() End");
        }

        /// <summary>
        /// Same first-run pattern for the minimum submit quality score, fixed at 7.
        /// </summary>
        private async Task SetFRInitialSubmitToApiQualityScore(int buildNumber)
        {
            Logger.Trace("SetFRInitialSubmitToApiQualityScore() Begin");

            using (var contextScope = DbContextScopeFactory.Create())
            {
                var key = "FaceRecognitionInitialSubmitToApiQualityScore";
                var upgradeSetting = await upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    float minimumFaceQualityScore = 7f;
                    Logger.Info($"Default MinimumSubmitFaceQualityScore Detected. Updating MinimumSubmitFaceQualityScore threshold to {minimumFaceQualityScore}");
                    var settings = settingsService.GetSettings();
                    settings.MinimumSubmitFaceQualityScore = minimumFaceQualityScore;
                    await settingsService.UpdateSettings(settings);
                    upgradeSetting = new UpgradeSetting() { Key = key, Value = "Yes", BuildNumber = buildNumber };
                    upgradeSettingsService.Add(upgradeSetting);
                    await contextScope.SaveChangesAsync();
                }
            }

            Logger.Trace("SetFRInitialSubmitToApiQualityScore() End");
        }

        /// <summary>
        /// Like ScheduleRebuildFaceClusters, it only enqueues and never records its key here.
        /// </summary>
        private async Task ScheduleSetDefaultImageScanDate()
        {
            Logger.Trace("ScheduleSetDefaultImageScanDate() Begin");

            using (DbContextScopeFactory.CreateReadOnly())
            {
                var key = "INIT_IMAGEFILELASTSCANDATE";
                var upgradeSetting = await upgradeSettingsService.FindAsync(key);
                if (upgradeSetting == null)
                {
                    Logger.Info("Scheduling job to set default image scan date");
                    jobQueue.EnqueueJob(new SetDefaultImageScanDateJob());
                }
            }

            Logger.Trace("ScheduleSetDefaultImageScanDate() End");
        }

        /// <summary>
        /// Returns true only when the key has no stored setting and the face set is non-empty,
        /// meaning a template upgrade must be scheduled. With no faces it marks the key Completed
        /// and reads the SDK config. If the default template version is below 24, it writes 24 to
        /// the user config path and restarts the SDK processes; for example, version 23 becomes 24
        /// and the method returns false. An existing setting of any status also returns false.
        /// </summary>
        public async Task<bool> IsFaceTemplateUpgradeNeeded(string versionKey)
        {
            var upgradeSetting = await upgradeSettingsService.GetUpgradeSettingWithKey(versionKey);
            if (upgradeSetting is null)
            {
                if (!NordetiaDataProvider.Faces.Any())
                {
                    Logger.Info("IsFaceTemplateUpgradeNeeded(" + versionKey + ") - No libraries, no settings upgrade required");
                    await UpdateSettingAsync(versionKey, Status.Completed.ToString());
                    lowLevelConfigModel = sdkConfigHandlerService.ReadFile();
                    var actualVersion = lowLevelConfigModel.Detection.DefaultTemplateVersion;
                    if (actualVersion < LATEST_UPGRADE_FACE_TEMPLATES_SDK_VERSION)
                    {
                        Logger.Info($"IsFaceTemplateUpgradeNeeded(From {actualVersion}) to {LATEST_UPGRADE_FACE_TEMPLATES_SDK_VERSION}");
                        lowLevelConfigModel.Detection.DefaultTemplateVersion = LATEST_UPGRADE_FACE_TEMPLATES_SDK_VERSION;
                        sdkConfigHandlerService.WriteFile(lowLevelConfigModel, sdkConfigHandlerService.PathToUserLowLevelConfig);

                        // Stop, start and monitor run in this order, after the config file has
                        // been written, so the restarted processes come up after the change.
                        await applicationManagerService.StopSdkProcesses();
                        await applicationManagerService.StartupSdkProcesses();
                        await applicationManagerService.StartMonitoringSdkProcesses();
                    }
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Marks the key Scheduled before any work, so a later IsFaceTemplateUpgradeNeeded finds a
        /// setting and returns false. The services are resolved from the MvvmCross container at
        /// call time instead of being injected through the constructor.
        /// </summary>
        public async Task<bool> CheckUpgradeFaceTemplates(string versionKey)
        {
            await UpdateSettingAsync(versionKey, Status.Scheduled.ToString());

            var bgJobManagerService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();

            // Stops the background job manager, then polls IsStopped every 5 seconds with no
            // timeout, so the job is created only after running jobs have halted. A manager that
            // never reports stopped blocks this call.
            await Task.Run(async () => await bgJobManagerService.Stop());

            try
            {
                await Task.Run(async () =>
                {
                    while (!bgJobManagerService.IsStopped())
                    {
                        await Task.Delay(5000);
                    }
                });
                Logger.Trace("UpgradeFaceTemplates(" + versionKey + ") Begin");

                Logger.Info("Scheduling job to upgrade face templates");
                var jobScheduler = Mvx.IoCProvider.Resolve<IJobScheduler>();
                await jobScheduler.CreateUpgradeFaceTemplatesJob(versionKey);
                jobScheduler.ScheduleJobs();

                Logger.Trace("UpgradeFaceTemplates(" + versionKey + ") End");
            }
            finally
            {
                // Restarts the manager even when job creation throws, so background processing
                // does not stay stopped.
                bgJobManagerService.Start();
            }
            // Returns true on every path that does not throw.
            return true;
        }

        /// <summary>
        /// A missing setting is set to Scheduled and the check goes on; Completed returns at once;
        /// any other stored value, such as Scheduled from an earlier run, repeats the check. This
        /// method sets Completed only when there is nothing to align.
        /// </summary>
        public async Task CheckMultipleFaceTemplatesDetected()
        {
            var checkSetting = await this.upgradeSettingsService.GetUpgradeSettingWithKey(ApplicationUpgradeService.FIX_MISMATCHED_FACE_TEMPLATES_MAY2024);
            if (checkSetting == null)
            {
                await UpdateSettingAsync(ApplicationUpgradeService.FIX_MISMATCHED_FACE_TEMPLATES_MAY2024, Status.Scheduled.ToString());
            }
            else if (checkSetting.Value == Status.Completed.ToString())
            {
                return;
            }

            var templateDistribution = await this.faceRecognitionApi.GetTemplateDistribution();

            // An empty distribution means no face templates exist, so the check completes with no
            // dialog and no job.
            if (templateDistribution.Distribution.Count() == 0)
            {
                Logger.Info("CheckMultipleFaceTemplatesDetected() - No faces in database, marking as completed");
                await UpdateSettingAsync(ApplicationUpgradeService.FIX_MISMATCHED_FACE_TEMPLATES_MAY2024, Status.Completed.ToString());
                return ;
            }

            var distributions = templateDistribution.GetFaceTemplateDistributions();
            // Counts faces whose template version differs from the chosen target. With 100 faces
            // on version 23, 5 on version 24 and a target of 24, the total is 100. Zero means all
            // faces already match.
            var targetVersion = FixMismatchedFaceTemplatesProcess.DetermineTargetTemplateVersion(distributions);
            var totalFacesToProcess = distributions
                .Where(x => x.TemplateVersion != targetVersion)
                .Sum(x => x.Count);

            if (totalFacesToProcess == 0)
            {
                Logger.Info("CheckMultipleFaceTemplatesDetected() - All faces on same template version, marking as completed");
                await UpdateSettingAsync(ApplicationUpgradeService.FIX_MISMATCHED_FACE_TEMPLATES_MAY2024, Status.Completed.ToString());
                return;
            }

            // Alerts the user, then queues the alignment job with the same stop, wait and restart
            // sequence as CheckUpgradeFaceTemplates.
            this.dialogService.AlertDialog(Nordetia.Core.Resources.Strings.ApplicationUpgradeService_FixMismatchedFaceTemplate);

            var bgJobManagerService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();

            await Task.Run(async () => await bgJobManagerService.Stop());

            try
            {
                await Task.Run(async () =>
                {
                    while (!bgJobManagerService.IsStopped())
                    {
                        await Task.Delay(5000);
                    }
                });
                Logger.Trace("CheckMultipleFaceTemplatesDetected() Begin");

                Logger.Info("Scheduling job to align the mismatched face templates");
                var job = new FixMismatchedFaceTemplatesJob(targetVersion);
                // Enqueues directly on the job queue with the computed target version, instead of
                // going through the job scheduler.
                jobQueue.EnqueueSingleInstance(job);

                Logger.Trace("CheckMultipleFaceTemplatesDetected() End");
            }
            finally
            {
                bgJobManagerService.Start();
            }
        }

        /// <summary>
        /// Runs only when the key has no setting, so a stored status of Scheduled or Completed
        /// skips it. With no faces it marks the key Completed; otherwise it marks it Scheduled,
        /// stops the background manager and creates the job through the scheduler.
        /// </summary>
        public async Task CheckUpdateSavedForLaterPersonId()
        {
            var upgradeSetting = await upgradeSettingsService.GetUpgradeSettingWithKey(ApplicationUpgradeService.UPDATE_SAVEFORLATER_PERSONID_OCT2023);
            if (upgradeSetting is null)
            {
                if (!NordetiaDataProvider.Faces.Any())
                {
                    Logger.Info("CheckUpdateSavedForLaterPersonId() - No libraries, no update required");
                    await UpdateSettingAsync(ApplicationUpgradeService.UPDATE_SAVEFORLATER_PERSONID_OCT2023, Status.Completed.ToString());
                    return;
                }
                Logger.Debug("Starting CheckUpdateSavedForLaterPersonId() Scheduling process..");
                await UpdateSettingAsync(ApplicationUpgradeService.UPDATE_SAVEFORLATER_PERSONID_OCT2023, Status.Scheduled.ToString());
                var bgJobManagerService = Mvx.IoCProvider.Resolve<IBackgroundJobManagerService>();

                // Unlike the template methods, this awaits Stop but does not poll IsStopped before
                // creating the job.
                await Task.Run(async () => await bgJobManagerService.Stop());

                try
                {
                    Logger.Trace("CheckUpdateSavedForLaterPersonId() Begin");

                    Logger.Info("Scheduling job to remove PersonId from SFL faces");
                    var jobScheduler = Mvx.IoCProvider.Resolve<IJobScheduler>();
                    await jobScheduler.CreateUpdateSavedForLaterPersonIdJob();
                    jobScheduler.ScheduleJobs();

                    Logger.Trace("CheckUpdateSavedForLaterPersonId() End");
                }
                finally
                {
                    // Restarts the manager even if job creation throws.
                    bgJobManagerService.Start();
                }
            }
        }

        /// <summary>
        /// Enqueues the cleanup job whenever the key is missing; as with the other enqueue steps,
        /// the key is not written here.
        /// </summary>
        private async Task CleanupOrphanedKeywords()
        {
            Logger.Trace("CleanupOrphanedKeywords() Begin");

            using (DbContextScopeFactory.CreateReadOnly())
            {
                var upgradeSetting = await upgradeSettingsService.FindAsync("ORPHANED_KEYWORDS_CLEANUP_OCT2023");
                if (upgradeSetting == null)
                {
                    Logger.Info("Cleaning up orphaned keywords");
                    jobQueue.EnqueueJob(new CleanupOrphanedKeywordsJob());
                }
            }

            Logger.Trace("CleanupOrphanedKeywords() End");
        }

        /// <summary>
        /// Because this is async void, the caller cannot await it or observe exceptions from
        /// UpdateSettingAsync.
        /// </summary>
        private async void UpdateSetting(string key, string status)
        {
            await UpdateSettingAsync(key, status);
        }

        /// <summary>
        /// Upserts the key in its own scope. An existing setting gets the new status and the
        /// current build number, otherwise a new one is added, and both paths save before
        /// returning. Callers rely on this to persist the status before they pause background jobs.
        /// </summary>
        private async Task UpdateSettingAsync(string key, string status)
        {
            using (var contextScope = DbContextScopeFactory.Create())
            {
                var existingSetting = await upgradeSettingsService.GetUpgradeSettingWithKey(key);
                if (existingSetting != null)
                {
                    existingSetting.Value = status;
                    existingSetting.BuildNumber = platformServices.GetApplicationBuildNumber();
                    upgradeSettingsService.Update(existingSetting);
                }
                else
                {
                    var updateSetting = new UpgradeSetting() { Key = key, Value = status, BuildNumber = platformServices.GetApplicationBuildNumber() };
                    upgradeSettingsService.Add(updateSetting);
                }
                await contextScope.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Stored by name through ToString, so renaming a member would stop existing stored values
        /// from matching the Completed checks.
        /// </summary>
        private enum Status
        {
            Scheduled,
            Completed
        }

        /// <summary>
        /// Marker key for the column migration; unlike the other keys, it is private.
        /// </summary>
        private const string DATE_DISCREPANCY_COLUMNS_ADDED_JAN2026 = "DATE_DISCREPANCY_COLUMNS_ADDED_JAN2026";

        /// <summary>
        /// Adds three image columns with raw SQLite ALTER TABLE statements, each in its own try, so
        /// a failure on one, such as an existing column, does not skip the rest. The marker is
        /// added after all three attempts whatever their outcome, so the statements are not retried
        /// on later runs.
        /// </summary>
        private async Task EnsureDateDiscrepancyColumns()
        {
            Logger.Trace("EnsureDateDiscrepancyColumns() Begin");

            using (var contextScope = DbContextScopeFactory.Create())
            {
                // The raw context comes from the same scope, so the column changes and the marker
                // save share it.
                var dbContext = contextScope.DbContexts.Get<Nordetia.Repository.NordetiaDataContext>();
                var upgradeSetting = await upgradeSettingsService.FindAsync(DATE_DISCREPANCY_COLUMNS_ADDED_JAN2026);
                if (upgradeSetting == null)
                {
                    // SQLite: ALTER TABLE ADD COLUMN for new columns
                    try
                    {
                        await dbContext.ExecuteSqlCommand(
                            "ALTER TABLE [NordetiaImage] ADD COLUMN [ImageDatePrecision] INTEGER NULL");
                    }
                    catch
                    {
                        // Column may already exist
                    }

                    try
                    {
                        // SQLite needs a non-null default to add a NOT NULL column, and existing
                        // rows get 0.
                        await dbContext.ExecuteSqlCommand(
                            "ALTER TABLE [NordetiaImage] ADD COLUMN [HasDateDiscrepancy] INTEGER NOT NULL DEFAULT 0");
                    }
                    catch
                    {
                        // Column may already exist
                    }

                    try
                    {
                        await dbContext.ExecuteSqlCommand(
                            "ALTER TABLE [NordetiaImage] ADD COLUMN [AlternateImageDate] TEXT NULL");
                    }
                    catch
                    {
                        // Column may already exist
                    }

                    upgradeSetting = new UpgradeSetting()
                    {
                        Key = DATE_DISCREPANCY_COLUMNS_ADDED_JAN2026,
                        Value = "Yes",
                        BuildNumber = platformServices.GetApplicationBuildNumber()
                    };
                    upgradeSettingsService.Add(upgradeSetting);
                    await contextScope.SaveChangesAsync();
                }
            }

            Logger.Trace("EnsureDateDiscrepancyColumns() End");
        }
    }
}
