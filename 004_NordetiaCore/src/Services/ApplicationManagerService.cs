/*
 * Coordinates the application's lifecycle: it prepares the databases, configures the environment
 * on first run, starts the required services in a fixed order, schedules background jobs and shuts
 * everything down. InitializeDatabase migrates the main and thumbnail databases in separate
 * scopes, clears cached context options, and only then seeds data and applies the preferred
 * language. ConfigureEnvironment sets isFirstTimeRunning, and StartupRequiredServices later reads
 * it to decide whether to create a default library, so ConfigureEnvironment must run first for
 * that to take effect. ScheduleJobs saves its scheduled-job changes before it starts the
 * background worker. Workspace state and the initialized flag are kept in memory on the instance,
 * and UI lock changes are published through the messenger.
 */
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Plugin.Messenger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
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
using Microsoft.EntityFrameworkCore;
using Zejji.Entity;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Global application manager service - handles starting, running and stopping of core application level services and tasks.
    /// </summary>
    public class ApplicationManagerService : ServiceBase, IApplicationManagerService
    {
        /// <summary>
        /// A settable flag for callers; this class keeps its false default and never reads or
        /// changes it.
        /// </summary>
        public bool IsRunningFaceTemplateProcess { get; set; } = false;

        /// <summary>
        /// Creates the ambient database scopes used for the migrations, the seeding and the batched
        /// scheduled-job commit in ScheduleJobs.
        /// </summary>
        private readonly IDbContextScopeFactory dbContextScopeFactory;
        private readonly IBackgroundJobManagerService backgroundJobManagerService;
        private readonly ILibraryMonitorService libraryMonitorService;
        private readonly ILibraryService libraryService;
        private readonly ILicenseManagerService licenseManagerService;
        private readonly INordetiaDataProviderService dataProviderService;
        private readonly IArApiConfigService arApiConfigService;
        private readonly IFaceDetectionApi faceDetectionApi;
        private readonly IFaceRecognitionApi faceRecognitionApi;
        private readonly IFaceRecognitionService faceRecognitionService;
        private readonly IPlatformServices platformServiceManager;
        private readonly INordetiaImageService nordetiaImageService;
        private readonly IJobQueue jobQueue;
        private readonly IJobScheduler jobScheduler;
        private readonly IRecentlyUsedPeopleService recentlyUsedPeopleService;
        private readonly IPopularPeopleService popularPeopleService;
        private readonly IScheduledJobService scheduledJobService;
        private readonly IFaceLocateSdkManager faceLocateSdkManager;
        private readonly IInstallationRecordApi installationRecordApi;
        private readonly IAppExecutionParametersService appExecutionParametersService;
        private readonly IMvxMessenger mvxMessenger;

        /// <summary>
        /// Left null by the constructor and filled lazily by the DashboardCommandManager property
        /// on first access.
        /// </summary>
        private ICommandManagerService dashboardCommandManager;

        /// <summary>
        /// Set only by ConfigureEnvironment when no installed flag is found.
        /// StartupRequiredServices reads it when deciding whether to create the default library.
        /// </summary>
        private bool isFirstTimeRunning = false;
        /// <summary>
        /// Stays false until SetInitialized is called; nothing in this class sets it back.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Per-workspace state kept in memory for the life of this service, with at most one entry
        /// per workspace type.
        /// </summary>
        private Dictionary<Type, object> workspaceState;

        /// <summary>
        /// Fired when the application finishes processing a command
        /// </summary>
        public event EventHandler<CommandProcessingStatus> CommandProcessingStatus;

        /// <summary>
        /// Raised by RaiseEntityChangesPublished with a new, empty EventArgs.
        /// </summary>
        public event EventHandler EntityChangesPublished;

        public ICommandManagerService DashboardCommandManager
        {
            get
            {
                // The container is asked only while the cached field is null, so later reads
                // return the same instance.
                if (dashboardCommandManager == null)
                    dashboardCommandManager = Mvx.IoCProvider.Resolve<ICommandManagerService>();
                return dashboardCommandManager;
            }
        }


        public ApplicationManagerService(
            IDbContextScopeFactory dbContextScopeFactory, 
            IBackgroundJobManagerService backgroundJobManagerService,
            ILibraryService libraryService,
            ILibraryMonitorService libraryMonitorService,
            ILicenseManagerService licenseManagerService,
            IArApiConfigService arApiConfigService,
            INordetiaDataProviderService dataProviderService,
            IFaceDetectionApi faceDetectionApi,
            IFaceRecognitionApi faceRecognitionApi,
            IFaceRecognitionService faceRecognitionService,
            IPlatformServices platformServiceManager, 
            INordetiaImageService nordetiaImageService, 
            IJobQueue jobQueue, 
            IJobScheduler jobScheduler, 
            IRecentlyUsedPeopleService recentlyUsedPeopleService,
            IPopularPeopleService popularPeopleService,
            IScheduledJobService scheduledJobService,
            IFaceLocateSdkManager faceLocateSdkManager,
            IInstallationRecordApi installationRecordApi,
            IAppExecutionParametersService appExecutionParametersService,
            IMvxMessenger mvxMessenger
        ) : base("ApplicationManagerService")
        {
            // The constructor only stores the injected collaborators and creates an empty
            // workspace state dictionary; no service is started here.
            this.dbContextScopeFactory = dbContextScopeFactory;
            this.backgroundJobManagerService = backgroundJobManagerService;
            this.libraryMonitorService = libraryMonitorService;
            this.libraryService = libraryService;
            this.licenseManagerService = licenseManagerService;
            this.arApiConfigService = arApiConfigService;
            this.dataProviderService = dataProviderService;
            this.faceDetectionApi = faceDetectionApi;
            this.faceRecognitionApi = faceRecognitionApi;
            this.faceRecognitionService = faceRecognitionService;
            this.platformServiceManager = platformServiceManager;
            this.nordetiaImageService = nordetiaImageService;
            this.jobQueue = jobQueue;
            this.jobScheduler = jobScheduler;
            this.recentlyUsedPeopleService = recentlyUsedPeopleService;
            this.popularPeopleService = popularPeopleService;
            this.scheduledJobService = scheduledJobService;
            this.faceLocateSdkManager = faceLocateSdkManager;
            this.installationRecordApi = installationRecordApi;
            this.appExecutionParametersService = appExecutionParametersService;
            this.workspaceState = new Dictionary<Type, object>();
            this.mvxMessenger = mvxMessenger;

            new ApplicationLockUIMessage(this, false, null);
        }

        /// <summary>
        /// Method to import any pre-created seed/default values.
        /// </summary>
        public void InitializeDatabase()
        {
            Logger.Debug("InitializeDatabase() Begin");

            // The cast to the concrete DbContextFactory is needed for the folder path and cache
            // clearing used below. An "as" cast gives null if another factory type is registered,
            // and the next line would then throw.
            var dbContextFactory = Mvx.IoCProvider.Resolve<Zejji.Entity.IDbContextFactory>() as DbContextFactory;
            dbContextFactory.EnsureDatabaseFilesAreWritable();

            // Rename old thumbs DB to ttpthumbs.db
            var newThumbDatabaseFile = Path.Combine(dbContextFactory.DbFolderPath, "ttpthumbs.db");
            var oldThumbDatabaseFile = Path.Combine(dbContextFactory.DbFolderPath, "thumbs.db");

            // The copy happens only when the new file is missing and the old one exists, so a
            // start that finds both files leaves them alone. Copying before deleting means a
            // failed copy throws before the old file is removed.
            if (!File.Exists(newThumbDatabaseFile))
            {
                if (File.Exists(oldThumbDatabaseFile))
                {
                    Logger.Info("Renaming thumbs.db to {0}...", "ttpthumbs.db");
                    File.Copy(oldThumbDatabaseFile, newThumbDatabaseFile);
                    File.Delete(oldThumbDatabaseFile);
                }
            }

            // ForceCreateNew gives the NORDETIA migration its own scope and context, so it does not
            // join any ambient scope.
            using (var dbContextScope = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                // Get the contexts
                var nordetiaDataContext = dbContextScope.DbContexts.Get<NordetiaDataContext>();

                // Apply any pending migrations instead of just deleting and recreating the database
                // This preserves data while ensuring the schema is up to date
                var pendingMigrations = nordetiaDataContext.Database.GetPendingMigrations().ToList();
                
                // Migrations are only applied when some are pending. This avoids taking the
                // exclusive SQLite lock on nordetia.db on a normal start.
                if (pendingMigrations.Any())
                {
                    Logger.Info("Pending NORDETIA migrations to apply ({0}): {1}", 
                        pendingMigrations.Count, 
                        string.Join(", ", pendingMigrations));
                    Logger.Info("Applying NORDETIA migrations (needs an exclusive lock on nordetia.db).");

                    var migrationWatch = Stopwatch.StartNew();
                    nordetiaDataContext.ApplyPendingMigrations();
                    Logger.Info("Applied NORDETIA migrations in {0} ms",
                        migrationWatch.ElapsedMilliseconds);
                }
                else
                {
                    Logger.Info("No pending NORDETIA migrations found - all migrations already applied");
                    Logger.Info("Skipping NORDETIA Database.Migrate() (no schema changes). Migrate() takes an exclusive SQLite lock even when there is nothing to apply.");
                }

                // Applied migrations are read in both branches, so the log always shows the
                // current total after any migration above.
                var appliedMigrations = nordetiaDataContext.Database.GetAppliedMigrations().ToList();

                Logger.Info("Total applied NORDETIA migrations: {0}", appliedMigrations.Count);
                
                // Log recent migrations (last 5) for debugging
                if (appliedMigrations.Count > 5)
                {
                    var recentMigrations = appliedMigrations.Skip(appliedMigrations.Count - 5).ToList();
                    Logger.Info("Last 5 applied NORDETIA migrations: {0}", string.Join(", ", recentMigrations));
                }
                else
                {
                    Logger.Info("All applied NORDETIA migrations: {0}", string.Join(", ", appliedMigrations));
                }
            }

            // The thumbs database is migrated in a separate scope from nordetia.db, so each migration
            // holds a lock only on its own file.
            using (var dbContextScope = dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
            {
                // Get the contexts
                var thumbsDataContext = dbContextScope.DbContexts.Get<ThumbsDataContext>();

                // Apply any pending migrations instead of just deleting and recreating the database
                // This preserves data while ensuring the schema is up to date
                var pendingMigrations = thumbsDataContext.Database.GetPendingMigrations().ToList();
                
                // As with nordetia.db, the migration is skipped when nothing is pending, so no
                // exclusive lock is taken on ttpthumbs.db.
                if (pendingMigrations.Any())
                {
                    Logger.Info("Pending thumbs migrations to apply ({0}): {1}", 
                        pendingMigrations.Count, 
                        string.Join(", ", pendingMigrations));
                    Logger.Info("Applying thumbs migrations (needs an exclusive lock on ttpthumbs.db).");

                    var migrationWatch = Stopwatch.StartNew();
                    thumbsDataContext.ApplyPendingMigrations();
                    Logger.Info("Applied thumbs migrations in {0} ms",
                        migrationWatch.ElapsedMilliseconds);
                }
                else
                {
                    Logger.Info("No pending thumbs migrations found - all migrations already applied");
                    Logger.Info("Skipping thumbs Database.Migrate() (no schema changes).");
                }

                // Only the count is logged for the thumbnail database, not the migration names.
                var appliedThumbsMigrations = thumbsDataContext.Database.GetAppliedMigrations().ToList();
                Logger.Info("Total applied thumbs migrations: {0}", appliedThumbsMigrations.Count);
            }

            // Clear cached DbContextOptions to ensure migrations are reflected in subsequent contexts
            // This is critical - cached options don't update after migrations are applied,
            // which would cause PendingModelChangesWarning exceptions
            Logger.Debug("Clearing cached DbContextOptions after migrations...");
            // This must follow both migration scopes and precede the seeding scope, so that the
            // seeding context is built from options that reflect the migrated schema.
            dbContextFactory.ClearCachedOptions();

            // This scope is opened only after both databases are migrated and the options cache is
            // cleared, so the seed generator works against the current schema.
            using (var dbContextScope = dbContextScopeFactory.Create(DbContextScopeOption.JoinExisting))
            {
                // Get the contexts
                var nordetiaDataContext = dbContextScope.DbContexts.Get<NordetiaDataContext>();

                // No SaveChanges call is made in this block, so any saving of seed data is left to
                // the generator itself.
                SeedDataGenerator.GenerateSeedData(nordetiaDataContext);                

                // Init the language to the user preference.
                var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
                // The four settings below are logged only for diagnosis; Language is the only one
                // acted on here.
                var appPreferences = settingsService.GetSettings();            

                Logger.Info("Setting - FaceSDKThreshold: {0}", appPreferences.FaceLocateSetting);
                Logger.Info("Setting - CpuThrottlingFactor: {0}", appPreferences.CpuThrottlingFactor);
                Logger.Info("Setting - RunNordetiaOnStartup: {0}", appPreferences.RunNordetiaOnSystemStartup);
                Logger.Info("Setting - WriteNordetiaMetadata: {0}", appPreferences.ExportImageMetadata);

                // A null or empty language keeps whatever culture the process already has.
                if (!String.IsNullOrEmpty(appPreferences.Language))
                {
                    try
                    {
                        // An unknown culture name makes this constructor throw before any culture
                        // is assigned, so the catch only logs and the previous culture stays in
                        // place.
                        var culture = new CultureInfo(appPreferences.Language);

                        // Set threading culture
                        Thread.CurrentThread.CurrentCulture = culture;
                        Thread.CurrentThread.CurrentUICulture = culture;

                        // Force future threads to use culture
                        CultureInfo.DefaultThreadCurrentCulture = culture;
                        CultureInfo.DefaultThreadCurrentUICulture = culture;

                        Logger.Info("Applied user preferred language from settings: {0}", appPreferences.Language);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to apply user preferred language: {0}", appPreferences.Language);
                    }
                }
            }

            Logger.Debug("InitializeDatabase() Completed");
        }

        public async Task ConfigureEnvironment()
        {
            // Runs the per-start environment checks: first-run handling, the run-on-startup
            // preference, a default backup record and first-run scheduled events.
            Logger.Debug("ConfigureEnvironment() Begin");

            var osName = platformServiceManager.GetOSFriendlyName();
            Logger.Info("Operating System Name: {0}", osName);

            // The installed flag is set before the installation is recorded. If RecordInstallation
            // throws, the flag stays set, isFirstTimeRunning stays true, and the rest of this
            // method is skipped.
            if (!platformServiceManager.AppInstalledFlagExists())
            {
                Logger.Debug("NORDETIA running for the first time..");
                isFirstTimeRunning = true;

                // Let the Operating System know that we've installed the software on this system before.
                platformServiceManager.SetAppInstalledFlag();

                // The build number is sent as text together with the campaign parameters kept by
                // the execution-parameters service.
                var version = platformServiceManager.GetApplicationBuildNumber();
                await installationRecordApi.RecordInstallation(version.ToString(), appExecutionParametersService.CampaignParameters);

                Logger.Debug("Done configuring NORDETIA First time execution");
            }

            var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            var settings = settingsService.GetSettings();
            // This runs on every start, so the run-on-startup registration follows the stored
            // setting even when that setting was changed elsewhere.
            appExecutionParametersService.SetRunOnStartup(settings.RunNordetiaOnSystemStartup);

            var systemSettingsService = Mvx.IoCProvider.Resolve<ISystemSettingsService>();
            var lastSystemBackupParameters = systemSettingsService.GetLastSystemBackupDateTime();
            // Defaults are written only when no backup time has been stored; an existing backup
            // record is left untouched.
            if (!lastSystemBackupParameters.HasValue)
            {
                // Set the default backup location and time when none has been stored yet.
                systemSettingsService.SetLastSystemBackupParameters(platformServiceManager.GetKnownFolderPath(KnownFolder.Desktop), DateTime.Now);
            }

            // Run specific events scheduling
            var scheduledEventsService = Mvx.IoCProvider.Resolve<IScheduledEventsService>();
            // Awaited on every start, not only on the first run, after the backup defaults are in
            // place.
            await scheduledEventsService.SetupFirstRunEvents();

            Logger.Debug("ConfigureEnvironment() End");
        }


        /// <summary>
        /// Save the default library to DB.
        /// This is run the first time the application is ever opened.
        /// After the first time this call is opened all subsequent additions will be from the Monitored folder.
        /// </summary>
        private async Task CreateDefaultLibrary()
        {
            // Any failure, whether creating the folder or registering the library, is logged and
            // swallowed, so startup continues without a default library.
            try
            {
                // The default library folder lives under the user's Pictures known folder and is
                // created before it is registered if it does not exist yet.
                var defaultLibraryPath = Path.Combine(platformServiceManager.GetKnownFolderPath(KnownFolder.MyPictures), "PhotoAlbums");
                if (!Directory.Exists(defaultLibraryPath))
                {
                    Directory.CreateDirectory(defaultLibraryPath);
                }

                await libraryService.AddLibrary(defaultLibraryPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error creating default library");
            }            
        }

        public async Task InitializeDataStore()
        {
            // Delegates to the data provider; ShutdownApplication later resets this same provider.
            await dataProviderService.Initialize();
        }

        public async Task ShutdownApplication()
        {
            // Shutdown order: platform services, then the awaited background job manager, face
            // recognition, the recognition API and the SDK services, and the data provider reset
            // last. Nothing here catches exceptions, so a throwing step stops every later step.
            Logger.Debug("Shutdown Application");

            platformServiceManager.StopPlatformServices();            
            await backgroundJobManagerService.Stop();
            faceRecognitionService.Shutdown();
            await faceRecognitionApi.Close();
            faceLocateSdkManager.ShutdownServices();

            dataProviderService.Reset();

            Logger.Debug("Application Shutdown successfully");
        }

        public async Task StartupRequiredServices()
        {
            // Order matters: diagnostics, then the face APIs, the upgrade, libraries, monitoring
            // and platform services, then the people services. If ConfigureArApi throws, startup
            // stops before any library work.
            Logger.Debug("StartupRequiredServices() Begin");

            // Run diagnostics first to identify any ExifTool issues early
            await RunExifToolDiagnostics();

            // Throws InvalidOperationException when the recognition API cannot be initialized
            // within its attempts, and nothing here catches it.
            await ConfigureArApi();

            var appUpgradeService = Mvx.IoCProvider.Resolve<IApplicationUpgradeService>();
            await appUpgradeService.UpgradeApplication();
           
            await libraryService.Initialize();
            // The library service is initialized before the count is read. A default library is
            // added only on a first run that finds no library, so a first run that already has one
            // skips it.
            if (isFirstTimeRunning && libraryService.GetLibrariesCount() <= 0)
            {
                await CreateDefaultLibrary();
            }

            // Monitoring starts after the possible default library is added, so that library is
            // monitored too.
            await libraryMonitorService.StartMonitoringAllLibraries();
            platformServiceManager.StartPlatformServices();

            // The people services initialize last, after library monitoring and platform services
            // are running.
            await recentlyUsedPeopleService.Initialize();
            await popularPeopleService.Initialize();

            Logger.Debug("StartupRequiredServices() Completed");
        }

        private async Task ConfigureArApi()
        {
            // Values from the execution parameters override the built-in local addresses; a null
            // value falls back to the default.
            string detCvApiUrl = appExecutionParametersService.DetCvApiUrl ?? "http://127.0.0.1:8812";
            string recPcaApiUrl = appExecutionParametersService.RecPcaApiUrl ?? "http://127.0.0.1:8813";

            // A stored configuration is reused as is; a new user id and key are generated only
            // when none exists yet.
            var apiConfig = await arApiConfigService.GetArApiConfig();
            if (apiConfig == null)
            {
                Logger.Debug("Generating new API Configuration parameters");
                apiConfig = await arApiConfigService.GenerateConfiguration();
            }
            // The third argument is true only when the detection address equals the built-in
            // default, either because no override was given or because the override matches it.
            faceDetectionApi.Initialize(detCvApiUrl, apiConfig.UserId, detCvApiUrl == "http://127.0.0.1:8812");

            // Initialize the face recognition api - wait until it's done or timeout after a few seconds
            var initialized = false;
            // Up to 20 attempts with a 500 ms pause after each failure, so about 10 seconds of
            // waiting plus call time before giving up.
            var numAttempts = 0;

            while (numAttempts < 20 && !initialized)
            {
                try
                {
                    // If the user does not yet exist, this call will create it.
                    // Required for the user database and collection to be initialized
                    var userCreated = await faceRecognitionApi.Initialize(recPcaApiUrl, apiConfig.UserId, apiConfig.ApiKey);

                    // Set the default threshold when initializing.
                    // Note - this works because the new user won't have a threshold yet.  This is only needed to give it a
                    // sensible value at first run to prevent bad face tags and appearing when you first try NORDETIA.
                    var settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
                    var settings = settingsService.GetSettings();
                    // The threshold is sent only when Initialize reports a newly created user, so
                    // an existing user's threshold is never overwritten here.
                    if (userCreated)
                    {
                        // Divide by ten to convert the setting to the api's threshold scale
                        var nordetiaThreshold = settings.FaceLocateSetting / 10.0f;
                        // Example: a FaceLocateSetting of 6 is sent as a threshold of 0.6f.
                        await faceRecognitionApi.SetThreshold(nordetiaThreshold);
                    }

                    initialized = true;
                }
                catch (Exception)
                {
                    // Any exception in the block, including one from SetThreshold or the settings
                    // lookup, counts as a failed attempt, and the next attempt calls Initialize
                    // again.
                    await Task.Delay(500);
                }
                numAttempts++;
            }

            // When every attempt fails, startup is aborted here, and faceRecognitionService is
            // initialized only after the API answered.
            if (!initialized)
                throw new InvalidOperationException("Unable to initialize face recognition api");

            faceRecognitionService.Initialize();
        }

        /// <summary>
        /// Queues recovery work for state left by earlier runs and refreshes the scheduled jobs in
        /// a single commit. The background worker is started only after that commit returns.
        /// </summary>
        public async Task ScheduleJobs()
        {
            // Images still marked Removed at startup are treated as left over from an earlier
            // run, and trigger a cleanup job.
            var publishingImages = await nordetiaImageService.GetImagesWithStatus(Repository.Models.NordetiaImageStatus.Removed);
            // Any image still in Removed status queues one cleanup job; the images themselves are
            // not passed to it.
            if (publishingImages.Any())
            {
                // Delete any processing images left behind from a previous execution
                Logger.Debug("Enqueuing LibraryCleanup Job");
                jobQueue.EnqueueJob(new LibraryCleanupJob());
            }

            var metadataDirtyImagesCount = await nordetiaImageService.GetMetadataDirtyImagesCount();
            // Only a positive count of metadata-dirty images queues the update job, and it runs at
            // low priority.
            if (metadataDirtyImagesCount > 0)
            {
                Logger.Debug("Enqueuing Dirty Image Update Job");
                jobQueue.EnqueueJob(new UpdateDirtyImagesMetadataJob(JobPriority.Low));
            }

            var pendingProcessingLibraryIds = await nordetiaImageService.GetLibraryIdsWithPendingProcessing();
            foreach (var pendingLibraryId in pendingProcessingLibraryIds)
            {
                // Prefer the Library's currently registered path over the path captured at image
                // creation time, so libraries that have moved (or whose location changed since
                // the original scan) still get found.
                var pendingLibrary = libraryService.GetLibrary(pendingLibraryId);
                // Libraries that no longer exist, have a blank path or whose folder is missing on
                // disk are skipped without a log entry.
                if (pendingLibrary == null
                    || string.IsNullOrWhiteSpace(pendingLibrary.Path)
                    || !Directory.Exists(pendingLibrary.Path))
                {
                    continue;
                }

                Logger.Info("Enqueuing pending face-processing resume for '{0}'", pendingLibrary.Path);
                // One resume request is queued for each library that passes the checks above,
                // using the library's current path.
                jobQueue.EnqueuePendingProcessingResume(pendingLibraryId, pendingLibrary.Path);
            }

            // If no update check job has been scheduled in the DB, schedule one
            var existingUpdateCheckJobs = await scheduledJobService.FindJobsByJobType(JobType.UpdateCheck);
            // All four lookups finish before the scope below is created, so they run outside it.
            var existingLicenseExpiryReminderJobs = await scheduledJobService.FindJobsByJobType(JobType.LicenseExpiryReminder);
            var existingSystemMaintenanceJobs = await scheduledJobService.FindJobsByJobType(JobType.SystemMaintenance);
            var existingScheduledEventHandlerJobs = await scheduledJobService.FindJobsByJobType(JobType.ScheduledEventHandling);

            // The deletions and new jobs made inside this scope are saved by the single
            // SaveChangesAsync call at its end.
            using (var dbContext = dbContextScopeFactory.Create())
            {
                // Delete any jobs to run now - we don't need multiples here.
                while (existingUpdateCheckJobs.Any())
                {
                    // With immediateCommit set to false, each delete is held in this scope and
                    // written together with the new jobs in the single save below.
                    await scheduledJobService.DeleteAsync(existingUpdateCheckJobs.First(), immediateCommit: false);
                    // Dropping the first element on each pass empties the list, so each existing
                    // job is deleted exactly once.
                    existingUpdateCheckJobs.RemoveAt(0);
                }

                // Delete any jobs to run now - we don't need multiples here.
                while (existingLicenseExpiryReminderJobs.Any())
                {
                    await scheduledJobService.DeleteAsync(existingLicenseExpiryReminderJobs.First(), immediateCommit: false);
                    existingLicenseExpiryReminderJobs.RemoveAt(0);
                }

                // An update check job is created on every start, taking the place of those deleted
                // above.
                var updateCheckJob = await jobScheduler.CreateUpdateCheckJob();

                // Maintenance and scheduled-event jobs are created only when none exist, so their
                // existing schedules are kept.
                if (!existingSystemMaintenanceJobs.Any()) await jobScheduler.CreateSystemMaintenanceJob();
                if (!existingScheduledEventHandlerJobs.Any()) await jobScheduler.CreateScheduledEventsJob();

                // Save all the changes to the DB, retrying while the database is busy,
                // before backgroundJobManagerService.Start().
                await SqliteBusyRetry.RunAsync(() => dbContext.SaveChangesAsync(), Logger, "ScheduleJobs", 5);
            }

            // If the save throws out of the retry helper, this point is not reached and the
            // background worker is not started.
            Logger.Debug("Scheduled-job commit finished. Starting background worker.");
            // Start the background worker to process any jobs in the queue that we have created
            // Should happen always but just need to ensure order of commit and dispatch.

            backgroundJobManagerService.Start();
        }

        /// <summary>
        /// Raise a XamCommand status changed event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="status"></param>
        public void RaiseCommandProcessingStatusChanged(object sender, CommandProcessingStatus status)
        {
            // The null-conditional call does nothing when there are no subscribers.
            CommandProcessingStatus?.Invoke(sender, status);
        }

        public void RaiseEntityChangesPublished(object sender)
        {
            // Each raise passes a new, empty EventArgs to the subscribers.
            EntityChangesPublished?.Invoke(sender, new EventArgs());
        }

        public Task StartupSdkProcesses()
        {
            // Runs synchronously and returns an already completed task, so awaiting callers
            // continue at once.
            faceLocateSdkManager.StartServices();

            return Task.CompletedTask;
        }
        public Task StopSdkProcesses()
        {
            // The same SDK shutdown that ShutdownApplication performs, available on its own.
            faceLocateSdkManager.ShutdownServices();

            return Task.CompletedTask;
        }

        public object GetWorkspaceState(Type workspaceType)
        {
            // An unknown type returns null, so callers cannot tell a missing entry from a stored
            // null state.
            if (workspaceState.ContainsKey(workspaceType))
                return workspaceState[workspaceType];

            return null;
        }
        public void SaveWorkspaceState(Type workspaceType, object state)
        {
            // Saving again for the same type replaces the earlier state rather than adding a
            // second entry.
            if (workspaceState.ContainsKey(workspaceType))
                workspaceState[workspaceType] = state;
            else
                workspaceState.Add(workspaceType, state);
        }

        public Task StartMonitoringSdkProcesses()
        {
            // Like the other SDK calls, this completes synchronously before the task is returned.
            faceLocateSdkManager.StartMonitoringServices();

            return Task.CompletedTask;
        }

        /// <summary>
        /// A one-way flag: nothing here clears it once it is set.
        /// </summary>
        public void SetInitialized() => isInitialized = true;

        public bool IsInitialized() => isInitialized;


        public void UnlockApplication()
        {
            // Unlocking publishes the message with a null eventId.
            SetLockStatus(false);
        }

        public void LockApplication(string eventId)
        {
            // The eventId is carried in the lock message so listeners receive it along with the
            // lock request.
            SetLockStatus(true, eventId);
        }

        private Task SetLockStatus(bool shouldLockUi, string eventId = null)
        {
            // Publish the message - View listens independently.
            mvxMessenger.Publish
                (new ApplicationLockUIMessage(this, shouldLockUi, eventId));

            // The message is published before returning, so the returned task carries no pending
            // work and the callers above ignore it.
            return Task.CompletedTask;
        }

        // Shows the ExifTool diagnostic warning through the dialog service,
        // using localized texts from the tray resources when they are available.
        private void ShowExifToolDiagnosticWarning(string diagnosticMessage)
        {
            // Every failure, including a missing dialog service or a reflection error, is logged
            // and swallowed, so a failure to show the warning never stops startup.
            try
            {
                var dialogService = MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Platform.IDialogService>();

                if (dialogService == null)
                {
                    Logger.Warn("DialogService not available - cannot show ExifTool diagnostic warning");
                    return;
                }

                // Type.GetType with an assembly-qualified name gives null when the tray assembly
                // is not loaded or cannot be found, and the built-in English texts are then used.
                var resourcesType = Type.GetType("Nordetia.Windows.Tray.Properties.Resources, NORDETIA.Windows.Tray");
                var warningTitle = "ExifTool Diagnostic Warning";
                var helpText = "Click here for help";
                var helpMessage = "Tag That Photo may not be able to read or write photo metadata correctly.\n\nThis is usually caused by firewall or antivirus software blocking ExifTool.";

                if (resourcesType != null)
                {
                    // Each text is looked up on its own as a public static property. A missing
                    // property, or a value that is null or not a string, keeps the default for
                    // that text.
                    var titleProperty = resourcesType.GetProperty("ExifTool_DiagnosticWarningTitle", BindingFlags.Public | BindingFlags.Static);
                    var helpTextProperty = resourcesType.GetProperty("ExifTool_DiagnosticClickHereForHelp", BindingFlags.Public | BindingFlags.Static);
                    var helpMessageProperty = resourcesType.GetProperty("ExifTool_DiagnosticWarningMessage", BindingFlags.Public | BindingFlags.Static);

                    if (titleProperty != null)
                        warningTitle = titleProperty.GetValue(null) as string ?? warningTitle;
                    if (helpTextProperty != null)
                        helpText = helpTextProperty.GetValue(null) as string ?? helpText;
                    if (helpMessageProperty != null)
                        helpMessage = helpMessageProperty.GetValue(null) as string ?? helpMessage;
                }

                // Resource texts may hold escape sequences as literal backslash characters. The
                // two-pair form is replaced first so that its trailing newline part is not turned
                // into a lone break.
                helpMessage = helpMessage.Replace("\\r\\n", Environment.NewLine).Replace("\\n", Environment.NewLine);                

                // The callback opens the help page and reports whether that worked; launch errors
                // are logged inside it and give false.
                Func<object, bool> openHelpLink = _ =>
                {
                    try
                    {
                        this.platformServiceManager.LaunchExternalUrl("https://userguide.example/index.html");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to open ExifTool diagnostic help link");
                        return false;
                    }
                };

                // The help address is passed directly and is also opened by the callback.
                dialogService.DispatchAlertDialog(
                    diagnosticMessage,
                    warningTitle,
                    "https://userguide.example/index.html",
                    helpText,
                    helpMessage,
                    openHelpLink);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error showing ExifTool diagnostic warning dialog");
            }
        }

        private async Task RunExifToolDiagnostics()
        {
            // The diagnostic service is reached entirely by reflection. Each missing piece logs a
            // warning and returns, and any exception is logged, so startup continues in every
            // case.
            try
            {
                Logger.Info("=============================================");
                Logger.Info("Running ExifTool diagnostics...");

                // Use reflection to access the diagnostic service from the Tray project
                var diagnosticServiceType = Type.GetType("Nordetia.Windows.Tray.Services.Imaging.ExifToolDiagnosticService, NORDETIA.Windows.Tray");

                if (diagnosticServiceType == null)
                {
                    Logger.Warn("ExifToolDiagnosticService type not found - skipping diagnostics");
                    return;
                }

                // IoCConstruct builds the instance and fills its constructor dependencies from the
                // container.
                var diagnosticService = MvvmCross.Mvx.IoCProvider.IoCConstruct(diagnosticServiceType);
                if (diagnosticService == null)
                {
                    Logger.Warn("Failed to create ExifToolDiagnosticService instance - skipping diagnostics");
                    return;
                }

                // Call RunDiagnosticsAsync method using reflection
                var runDiagnosticsMethod = diagnosticServiceType.GetMethod("RunDiagnosticsAsync");
                if (runDiagnosticsMethod == null)
                {
                    Logger.Warn("RunDiagnosticsAsync method not found - skipping diagnostics");
                    return;
                }

                // The method is invoked with no arguments; a return value that is not a Task ends
                // diagnostics here.
                var resultTask = runDiagnosticsMethod.Invoke(diagnosticService, null) as Task;
                if (resultTask == null)
                {
                    Logger.Warn("Failed to invoke RunDiagnosticsAsync - skipping diagnostics");
                    return;
                }

                // Wait for the task to complete
                await resultTask.ConfigureAwait(false);

                // Get the result from the task
                var resultProperty = resultTask.GetType().GetProperty("Result");
                // Only a generic Task<T> has a Result property, so a plain Task return ends
                // diagnostics here.
                if (resultProperty == null)
                {
                    Logger.Warn("Failed to get Result property from diagnostic task");
                    return;
                }

                // Reading Result after the await does not block, because the task has already
                // completed.
                var result = resultProperty.GetValue(resultTask);
                if (result == null)
                {
                    Logger.Warn("Diagnostic result was null");
                    return;
                }

                // Access properties from the result using reflection
                var resultType = result.GetType();
                var successProp = resultType.GetProperty("Success");
                var exifToolAccessibleProp = resultType.GetProperty("ExifToolAccessible");
                var singleProcessProp = resultType.GetProperty("SingleProcessModeWorks");
                var batchModeProp = resultType.GetProperty("BatchModeWorks");
                var metadataOpsProp = resultType.GetProperty("MetadataOperationsWork");
                var errorMessageProp = resultType.GetProperty("ErrorMessage");

                // A missing property or a null value counts as false. A value of another type
                // makes the cast throw, and the outer catch logs that exception.
                var success = (bool)(successProp?.GetValue(result) ?? false);
                var exifToolAccessible = (bool)(exifToolAccessibleProp?.GetValue(result) ?? false);
                var singleProcessWorks = (bool)(singleProcessProp?.GetValue(result) ?? false);
                var batchModeWorks = (bool)(batchModeProp?.GetValue(result) ?? false);
                var metadataOpsWork = (bool)(metadataOpsProp?.GetValue(result) ?? false);
                var errorMessage = errorMessageProp?.GetValue(result) as string;

                // Only Success decides the branch; the other flags are logged only when it is
                // false.
                if (success)
                {
                    Logger.Info($"✓ ExifTool diagnostics PASSED - all tests successful");
                }
                else
                {
                    Logger.Error($"✗ ExifTool diagnostics FAILED");
                    Logger.Error($"  This will cause metadata operations to fail!");
                    Logger.Error($"  Details:");
                    Logger.Error($"    - ExifTool accessible: {exifToolAccessible}");
                    Logger.Error($"    - Single-process mode: {singleProcessWorks}");
                    Logger.Error($"    - Batch mode (named pipes): {batchModeWorks}");
                    Logger.Error($"    - Metadata operations: {metadataOpsWork}");
                    if (!string.IsNullOrEmpty(errorMessage))
                        Logger.Error($"    - Error: {errorMessage}");

                    // Get the user-friendly message
                    var getUserFriendlyMessageMethod = diagnosticServiceType.GetMethod("GetUserFriendlyMessage");
                    // Fallback text for when the service has no GetUserFriendlyMessage method or
                    // that method returns null.
                    var userMessage = "ExifTool diagnostic test failed. Please check the log for details.";
                    if (getUserFriendlyMessageMethod != null)
                    {
                        // The whole result object is passed as the method's single argument.
                        var messageResult = getUserFriendlyMessageMethod.Invoke(diagnosticService, new[] { result });
                        if (messageResult != null)
                            userMessage = messageResult.ToString();
                    }

                    Logger.Error($"  User-friendly diagnostic message:");
                    // Splitting on both line-break forms and skipping blank lines logs each line
                    // of the message as its own entry.
                    foreach (var line in userMessage.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                            Logger.Error($"    {line}");
                    }

                    // Show the diagnostic warning dialog directly.
                    ShowExifToolDiagnosticWarning(userMessage);
                }

                // The closing separator is logged for both outcomes, but not when an early return
                // or an exception ends diagnostics.
                Logger.Info("=============================================");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception running ExifTool diagnostics");
            }
        }
    }
}
