/*
 * Runs the application's lifecycle: it moves a legacy database file to its current name and
 * applies migrations, configures the face detection and recognition APIs with retries, starts the
 * library, background job, platform and people services, schedules recurring jobs, and shuts those
 * services down again. ConfigureEnvironment is the only method that sets _firstRun, and
 * StartupRequiredServices reads it, so the temporary-storage library is added only when
 * ConfigureEnvironment has run first on the same instance. Per-workspace state is kept in a
 * dictionary keyed by workspace Type, and locking or unlocking the application is done by
 * publishing a messenger message rather than changing any state here.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Commands;
using Nordetia.Core.Messaging;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using static Nordetia.Core.Constants;

namespace Nordetia.Core.Services
{
    public class ApplicationManagerService : ServiceBase, IApplicationManagerService
    {
        #region Fields

        /// <summary>
        /// Used both for the read-only scope that migrates and seeds in InitializeDatabase and for
        /// the write scope that commits job changes in ScheduleJobs.
        /// </summary>
        private readonly IDbContextScopeFactory _dbContextScopeFactory;
        private readonly IBackgroundJobManagerService _backgroundJobManagerService;
        private readonly ILibraryMonitorService _libraryMonitorService;
        private readonly ILibraryService _libraryService;
        private readonly ILicenseManagerService _licenseManagerService;
        private readonly INordetiaDataProviderService _dataProviderService;
        private readonly IArApiConfigService _arApiConfigService;
        private readonly IFaceDetectionApi _faceDetectionApi;
        private readonly IFaceRecognitionApi _faceRecognitionApi;
        private readonly IFaceRecognitionService _faceRecognitionService;
        private readonly IPlatformServices _platformServices;
        private readonly INordetiaImageService _nordetiaImageService;
        private readonly IJobQueue _jobQueue;
        private readonly IJobScheduler _jobScheduler;
        private readonly IRecentlyUsedPeopleService _recentlyUsedPeopleService;
        private readonly IPopularPeopleService _popularPeopleService;
        private readonly IScheduledJobService _scheduledJobService;
        private readonly IFaceLocateSdkManager _faceLocateSdkManager;
        private readonly IInstallationRecordApi _installationRecordApi;
        private readonly IAppExecutionParametersService _executionParametersService;
        private readonly IMvxMessenger _mvxMessenger;
        /// <summary>
        /// Filled on first access to DashboardCommandManager; stays null until then.
        /// </summary>
        private ICommandManagerService _dashboardCommandManager;
        /// <summary>
        /// Holds at most one state object per workspace Type, stored as object, so callers cast the
        /// value returned by GetWorkspaceState.
        /// </summary>
        private Dictionary<Type, object> _workspaceState;

        #endregion

        #region Events

        public event EventHandler<CommandProcessingStatus> CommandProcessingStatus;
        public event EventHandler EntityChangesPublished;
        public bool IsRunningFaceTemplateProcess { get; set; } = false;

        #endregion

        #region Area Name Properties

        /// <summary>
        /// The ??= style expression resolves the command manager from the container on the first
        /// read and returns the cached instance on later reads.
        /// </summary>
        public ICommandManagerService DashboardCommandManager => _dashboardCommandManager ?? (_dashboardCommandManager = Mvx.IoCProvider.Resolve<ICommandManagerService>());

        #endregion

        #region Management Methods

        public void InitializeDatabase()
        {
            Logger.Debug(MethodBeginMessage());

            // DbFolderPath comes from the concrete DbContextFactory, so both file paths below sit
            // in the same folder.
            var dbContextFactory = Mvx.IoCProvider.Resolve<IDbContextFactory>() as DbContextFactory;
            var dbFile = System.IO.Path.Combine(dbContextFactory.DbFolderPath, InitialDbFileName);
            var legacyDbFile = System.IO.Path.Combine(dbContextFactory.DbFolderPath, LegacyDbFileName);
            // The legacy file is copied and then deleted only when the current file is missing; if
            // both files exist, the legacy one is left untouched.
            if (!System.IO.File.Exists(dbFile))
            {
                if (System.IO.File.Exists(legacyDbFile))
                {
                    Logger.Info("Legacy NORDETIADb.sqlite file was found. Copying it to {0}", InitialDbFileName);
                    System.IO.File.Copy(legacyDbFile, dbFile);
                    System.IO.File.Delete(legacyDbFile);
                }
            }
            using (var context = _dbContextScopeFactory.CreateReadOnly())
            {
                var dataContext = context.DbContexts.Get<NordetiaDataContext>();
                // Pending migrations are applied before seeding so the seed generator works
                // against the current schema.
                if (!dataContext.AllMigrationsApplied())
                {
                    dataContext.ApplyPendingMigrations();
                }

                // Seeding runs every time this method runs, not only after a migration.
                SeedDataGenerator.GenerateSeedData(context.DbContexts.Get<NordetiaDataContext>());

                // The thumbnails database has its own migration history and is brought up to date
                // separately from the main data context.
                var thumbDataContext = context.DbContexts.Get<ThumbsDataContext>();
                if (!thumbDataContext.AllMigrationsApplied())
                {
                    thumbDataContext.ApplyPendingMigrations();
                }
                // The settings are only logged here, which records the effective configuration at
                // each start.
                var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
                var settings = settingsService.GetSettings();
                Logger.Info( "FaceLocateSetting: {0}", settings.FaceLocateSetting);
                Logger.Info("CPU throttling: {0}", settings.CpuThrottlingFactor);
                Logger.Info("NORDETIA On Startup: {0}", settings.RunNordetiaOnSystemStartup);
                Logger.Info("ExportImageMetadata: {0}", settings.ExportImageMetadata);
              }
            Logger.Debug(MethodCompleteMessage());
        }

        private async Task ConfigureAppExecutionParameters()
        {
            // Values from the execution parameters override the defaults; a null value falls back
            // to the built-in URL.
            var detectionBaseUrl = _executionParametersService.DetCvApiUrl ?? DEFAULT_API_URL;
            var recognitionBaseUrl = _executionParametersService.RecPcaApiUrl ?? DEFAULT_AR_URL;

            // A configuration is generated only when none is stored, so apiConfig is non-null
            // before its UserId is read below.
            var apiConfig = await _arApiConfigService.GetArApiConfig();
            if (apiConfig is null)
            {
                Logger.Debug("No API Configuration found, generating a proper API configuration");
                apiConfig = await _arApiConfigService.GenerateConfiguration();
            }

            // The third argument is true only when no detection URL override was supplied, because
            // only then does the URL equal DEFAULT_API_URL.
            _faceDetectionApi.Initialize(detectionBaseUrl, apiConfig.UserId, detectionBaseUrl == DEFAULT_API_URL);

            var initialized = false;
            var maxRetryCount = 20;
            // Up to 20 attempts are made; any exception from Initialize, settings lookup or
            // SetThreshold counts as a failed attempt and waits 500 ms, so failures add up to 20 ×
            // 500 ms = 10 s of delay at most.
            for (int i=0; i<maxRetryCount && !initialized; i++)
            {
                try
                {
                    var isFaceRecServiceAvailable = await _faceRecognitionApi.Initialize(recognitionBaseUrl, apiConfig.UserId, apiConfig.ApiKey);

                    var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
                    var settings = settingsService.GetSettings();

                    // The threshold is sent only when the service reports itself available; an
                    // unavailable service still ends the loop as initialized.
                    if (isFaceRecServiceAvailable)
                    {
                        // The cast comes before the division, so the result keeps its fraction: a
                        // FaceLocateSetting of 7 gives a threshold of 0.7.
                        var threshold = (float)settings.FaceLocateSetting / 10;
                        await _faceRecognitionApi.SetThreshold(threshold);
                    }
                    initialized = true;
                    settingsService = null;
                    settings = null;
                }
                catch (Exception ex)
                {
                    await Task.Delay(500);
                }
            }
            // Reached after all 20 attempts have thrown; the exception propagates to the caller
            // and the recognition service is left uninitialized.
            if (!initialized)
            {
                throw new InvalidOperationException("Critical startup failure, could not connect with Facial Recognition Services");
            }
            _faceRecognitionService.Initialize();
        }

        public async Task InitializeDataStore()
        {
            await _dataProviderService.Initialize();
        }

        /// <summary>
        /// Platform services stop first and background jobs are awaited before recognition is shut
        /// down; logging is shut down last so the final debug message is still written.
        /// </summary>
        public async Task ShutdownApplication()
        {
            Logger.Debug(MethodBeginMessage());
            _platformServices.StopPlatformServices();
            await _backgroundJobManagerService.Stop();
            _faceRecognitionService.Shutdown();
            await _faceRecognitionApi.Close();

            _faceLocateSdkManager.ShutdownServices();
            _dataProviderService.Reset();
            Logger.Debug("Application fully shutdown");
            LogManager.Shutdown();
        }

        public async Task StartupRequiredServices()
        {
            Logger.Debug(MethodBeginMessage());

            // A failure to reach recognition services throws here, so upgrade, library setup and
            // every later service start are skipped.
            await ConfigureAppExecutionParameters();

            var applicationUpgradeService = Mvx.IoCProvider.Resolve<IApplicationUpgradeService>();
            // The upgrade completes before libraries are initialized, so library code runs against
            // upgraded data.
            await applicationUpgradeService.UpgradeApplication();

            await _libraryService.Initialize();

            // The temporary library is added only on a first run that has no libraries, for
            // example a fresh install with zero libraries configured.
            if (_firstRun && _libraryService.GetLibrariesCount() == 0)
            {
                await AddTempStorageLibrary();
            }
            _backgroundJobManagerService.Start();
            await _libraryMonitorService.StartMonitoringAllLibraries();
            _platformServices.StartPlatformServices();
            await _recentlyUsedPeopleService.Initialize();
            await _popularPeopleService.Initialize();
            Logger.Debug(MethodCompleteMessage());
        }

        /// <summary>
        /// Enqueues a cleanup job when any image has status Removed and a low-priority metadata job
        /// when the dirty count is above zero, then rebuilds the recurring scheduled jobs.
        /// </summary>
        public async Task ScheduleJobs()
        {
            var elementsToRemove = await _nordetiaImageService.GetImagesWithStatus(NordetiaImageStatus.Removed);
            if (elementsToRemove.Any())
            {
                Logger.Debug("LibraryCleanupJob enqueued on start up");
                _jobQueue.EnqueueJob(new LibraryCleanupJob());
            }

            var dirtyImagesCount = await _nordetiaImageService.GetMetadataDirtyImagesCount();
            if (dirtyImagesCount > 0)
            {
                Logger.Debug("UpdateDirtyImagesMetadataJob enqueued on start up");
                _jobQueue.EnqueueJob(new UpdateDirtyImagesMetadataJob(JobPriority.Low));
            }

            //Fetch existing tasks
            var updateCheckJob = await _scheduledJobService.FindJobsByJobType(JobType.UpdateCheck);
            var licenseUpdateCheckJob = await _scheduledJobService.FindJobsByJobType(JobType.LicenseExpiryReminder);
            var maintenanceTasks = await _scheduledJobService.FindJobsByJobType(JobType.SystemMaintenance);
            var scheduledEvents = await _scheduledJobService.FindJobsByJobType(JobType.ScheduledEventHandling);

            // All deletions and creations below share this scope and are committed together by the
            // SaveChangesAsync call at its end.
            using (var scope = _dbContextScopeFactory.Create())
            {
                //One task at a time
                while (updateCheckJob.Any())
                {
                    // Each pass awaits the deletion of the first entry and then removes it from
                    // the list, so the loop ends once the list is empty and deletions run one
                    // after another.
                    await _scheduledJobService.DeleteAsync(updateCheckJob.First(), false);
                    updateCheckJob.RemoveAt(0);
                }
                while (licenseUpdateCheckJob.Any())
                {
                    await _scheduledJobService.DeleteAsync(licenseUpdateCheckJob.First(), false);
                    licenseUpdateCheckJob.RemoveAt(0);
                }
                // An update check job is recreated on every call after all existing ones are
                // deleted, which leaves exactly one per run of this method.
                var checkJob = await _jobScheduler.CreateUpdateCheckJob();
                // Maintenance and scheduled-event jobs are created only when none exist, so
                // repeated starts do not duplicate them.
                if (!maintenanceTasks.Any())
                {
                    await _jobScheduler.CreateSystemMaintenanceJob();
                }
                if (!scheduledEvents.Any())
                {
                    await _jobScheduler.CreateScheduledEventsJob();
                }
                await scope.SaveChangesAsync();
            }
        }

        #endregion

        #region Private Methods

        public async Task ConfigureEnvironment()
        {
            Logger.Debug(MethodBeginMessage());

            var osVersion = _platformServices.GetOSFriendlyName();

            Logger.Info("Starting NORDETIA application on {0} platform", osVersion);

            // The installed flag decides whether this is a first run; while it is absent, every
            // call performs the installation actions.
            if (!_platformServices.AppInstalledFlagExists())
            {
                Logger.Debug("Application installation actions will be performed.");
                _firstRun = true;

                var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
                var settings = settingsService.GetSettings();
                if (settings.RunNordetiaOnSystemStartup)
                {
                    // Run-on-startup is registered only when the setting is true; a false setting
                    // leaves the current registration as it is.
                    _executionParametersService.SetRunOnStartup(true);
                }

                // The flag is set before the installation is recorded, so if RecordInstallation
                // throws, the next start is not treated as a first run.
                _platformServices.SetAppInstalledFlag();
                var applicationBuildNumber = _platformServices.GetApplicationBuildNumber();
                await _installationRecordApi.RecordInstallation(applicationBuildNumber.ToString(), _executionParametersService.CampaignParameters);

                Logger.Debug(MethodCompleteMessage(additionalInfo: "First run actions performed"));
                settingsService = null;
                settings = null;
            }
            var systemSettingsService = Mvx.IoCProvider.Resolve<ISystemSettingsService>();
            // When no backup time has been recorded, the desktop folder and the current time
            // become the initial backup parameters.
            if (!systemSettingsService.GetLastSystemBackupDateTime().HasValue)
            {
                systemSettingsService.SetLastSystemBackupParameters(_platformServices.GetKnownFolderPath(KnownFolder.Desktop), DateTime.Now);
            }
            var scheduledEventsService = Mvx.IoCProvider.Resolve<IScheduledEventsService>();
            // Called on every run of this method, outside the first-run branch.
            await scheduledEventsService.SetupFirstRunEvents();
            Logger.Debug(MethodCompleteMessage());
        }

        private async Task AddTempStorageLibrary()
        {
            try
            {
                // The library folder is TemporaryFaces under the user's Pictures folder; an
                // existing folder is reused.
                var path = System.IO.Path.Combine(_platformServices.GetKnownFolderPath(KnownFolder.MyPictures), "TemporaryFaces"); ;
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                await _libraryService.AddLibrary(path);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so startup continues even if the folder or
                // library cannot be created.
                Logger.Error(ex, "Failed to add temporary storage library");
            }
        }

        #endregion

        #region IApplicationManager Members

        #region Workspace Management



        /// <summary>
        /// Raises the <see cref="E:CommandProcessingStatus" /> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="status">The status.</param>
        public void RaiseCommandProcessingStatusChanged(object sender, CommandProcessingStatus status)
        {
            // Copying the delegate to a local means a handler that unsubscribes between the null
            // check and the call cannot cause a null reference.
            EventHandler<CommandProcessingStatus> temp =
                CommandProcessingStatus;

            temp?.Invoke(sender, status);
        }

        /// <summary>
        /// Raises the <see cref="E:EntityChangesPublished" /> event.
        /// </summary>
        public void RaiseEntityChangesPublished(object sender)
        {
            EventHandler temp = EntityChangesPublished;
            // Same local-copy pattern as above; each raise passes a fresh EventArgs instance.
            temp?.Invoke(sender, new EventArgs());
        }

        #endregion

        #region Management Methods

        /// <summary>
        /// The SDK start is synchronous, and the method returns an already completed task.
        /// </summary>
        public Task StartupSdkProcesses()
        {
            _faceLocateSdkManager.StartServices();
            return Task.CompletedTask;
        }

        public Task StopSdkProcesses()
        {
            _faceLocateSdkManager.ShutdownServices();
            return Task.CompletedTask;
        }

        public object GetWorkspaceState(Type workspaceType)
        {
            // Returns null for a Type that was never saved, and also for one saved with a null
            // state.
            if (_workspaceState.ContainsKey(workspaceType))
            {
                return _workspaceState[workspaceType];
            }

            return null;
        }

        public void SaveWorkspaceState(Type workspaceType, object state)
        {
            // Inserts a new entry or overwrites the existing one, so each Type keeps only its
            // latest state.
            if (_workspaceState.ContainsKey(workspaceType))
            {
                _workspaceState[workspaceType] = state;
            }
            else
            {
                _workspaceState.Add(workspaceType, state);
            }
        }

        public Task StartMonitoringSdkProcesses()
        {
            _faceLocateSdkManager.StartMonitoringServices();
            return Task.CompletedTask;
        }

        #endregion

        private bool _initialized = false;
        private bool _firstRun = false;

        /// <summary>
        /// The flag is only ever set to true in this class; nothing here resets it.
        /// </summary>
        public void SetInitialized()
        {
            _initialized = true;
        }

        public bool IsInitialized()
        {
            return _initialized;
        }

        public void UnlockApplication()
        {
            LockOrUnlockApplication(false);
        }

        public void LockApplication(string eventId)
        {
            LockOrUnlockApplication(true, eventId);
        }

        /// <summary>
        /// Locking passes the caller's event id, and unlocking passes null; the UI side reacts to
        /// the published message, and the returned task is already complete.
        /// </summary>
        private Task LockOrUnlockApplication(bool lockApp, string eventId = null)
        {
            _mvxMessenger.Publish(new ApplicationLockUIMessage(this, lockApp, eventId));
            return Task.CompletedTask;
        }

        #endregion

    }
}
