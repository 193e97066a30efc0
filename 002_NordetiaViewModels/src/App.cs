/*
 * Sets up the application's dependency container and picks the first screen. Each service
 * interface is bound to its implementation in one of three ways: a singleton given as an instance
 * or a factory, a singleton that LazyConstructAndRegisterSingleton builds on the first Resolve, or
 * a RegisterType binding that builds a new instance on every Resolve. The lazy singletons and
 * per-resolve types look up their constructor dependencies only when they are first resolved. So a
 * registration may appear before or after the registrations it depends on. RegisterAppStart comes
 * last and chooses the view model the app opens with.
 */
using Nordetia.Core.Commands;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository;
using Zejji.Entity;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// MvvmCross application object; the framework calls Initialize during startup, before the
    /// app-start view model is shown.
    /// </summary>
    public class App : MvxApplication
    {
        public bool AppHasBeenInitialized { get; set; }

        public override void Initialize()
        {
            // Registered as a singleton, so every component that resolves IMvxMessenger gets the
            // same hub, and messages published by one component reach subscribers in another.
            Mvx.IoCProvider.RegisterSingleton<IMvxMessenger>(() => new MvxMessengerHub());

            //register the DbContextFactory used to create instances of DbContext
            Mvx.IoCProvider.RegisterSingleton<IDbContextFactory>(new DbContextFactory());

            //register the DbContextScopeFactory and AmbientDbContextLocator services
            //this allows simple management of DbContext instances and their lifecycles
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDbContextScopeFactory, DbContextScopeFactory>();

            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAmbientDbContextLocator, AmbientDbContextLocator>();

            // Data-provider and entity services are lazy singletons: each constructor runs on the
            // first Resolve, and all later consumers share that instance and any state it holds.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Nordetia.Core.Services.DataStore.INordetiaDataProviderService, Nordetia.Core.Services.DataStore.NordetiaDataProvider>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IKeywordService, Core.Services.Entities.KeywordService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.ILibraryService, Core.Services.Entities.LibraryService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IFileTypeRuleService, Core.Services.Entities.FileTypeRuleService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.INamePatternRuleService, Core.Services.Entities.NamePatternRuleService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.ILibraryFolderService, Core.Services.Entities.LibraryFolderService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.ILibraryService, Core.Services.Entities.LibraryService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.ILibraryPathMigrationService, Core.Services.Entities.LibraryPathMigrationService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.INordetiaImageService, Core.Services.Entities.NordetiaImageService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IImageFileService, Core.Services.Entities.ImageFileService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.INordetiaImageKeywordService, Core.Services.Entities.NordetiaImageKeywordService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IScheduledJobService, Core.Services.Entities.ScheduledJobService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IThumbnailService, Core.Services.Entities.ThumbnailService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IPeopleService, Core.Services.Entities.PeopleService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IPersonGroupService, Core.Services.Entities.PersonGroupService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.ISettingsService, Core.Services.Entities.SettingsService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IFaceService, Core.Services.Entities.FaceService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.ISuggestionService, Core.Services.Entities.SuggestionService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IArApiConfigService, Core.Services.Entities.ArApiConfigService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IRecentlyUsedPeopleService, Core.Services.Entities.RecentlyUsedPeopleService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IPopularPeopleService, Core.Services.Entities.PopularPeopleService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IUpgradeSettingsService, Core.Services.Entities.UpgradeSettingsService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.Interfaces.IFaceTemplateService, Core.Services.Entities.FaceTemplateService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Entities.IScheduledEventsService, Core.Services.Entities.ScheduledEventsService>();
            
            // Job scheduling, queueing and background management are singletons, so every consumer
            // resolves the same JobScheduler, JobQueue and BackgroundJobManager instance.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Jobs.IJobScheduler, Core.Services.Jobs.JobScheduler>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Jobs.IJobQueue, Core.Services.Jobs.JobQueue>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Jobs.IBackgroundJobManagerService, Core.Services.Jobs.BackgroundJobManager>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.ILibraryMonitorService, Core.Services.LibraryMonitorService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.IImageFileManagerService, Core.Services.ImageFileManagerService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Jobs.ITaskReportingService, Core.Services.Jobs.TaskReportingService>();

            // One LockedFilesList instance is handed to every resolver, while the file-processing
            // types registered just below are built afresh on each Resolve.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.FileProcessing.ILockedFilesList, Core.Services.FileProcessing.LockedFilesList>();

            // RegisterType bindings: each Resolve or constructor injection creates a new instance,
            // so two consumers never share one.
            Mvx.IoCProvider.RegisterType<Core.Services.FileProcessing.INordetiaImageFileProcessor, Core.Services.FileProcessing.NordetiaImageFileProcessor>();
            Mvx.IoCProvider.RegisterType<Core.Services.FileProcessing.INordetiaImageMetadataWriter, Core.Services.FileProcessing.NordetiaImageMetadataWriter>();
            Mvx.IoCProvider.RegisterType<Core.Services.IFaceReconciliationService, Core.Services.FaceReconciliationService>();
            Mvx.IoCProvider.RegisterType<Core.Services.Import.IJalroliaExportService, Core.Services.Import.JalroliaExportService>();
            Mvx.IoCProvider.RegisterType<Core.Services.FileProcessing.IEntityChangeTracker, Core.Services.FileProcessing.EntityChangeTracker>();
            Mvx.IoCProvider.RegisterType<Core.Services.Export.IPhotoExportService, Core.Services.Export.PhotoExportService>();
            Mvx.IoCProvider.RegisterType<Core.Services.Export.IPhotoHtmlReportService, Core.Services.Export.PhotoHtmlReportService>();
            Mvx.IoCProvider.RegisterType<Core.Services.Export.IPhotoHtmlSlideshowService, Core.Services.Export.PhotoHtmlSlideshowService>();

            // CommandManager is per-resolve, so each consumer that resolves ICommandManagerService
            // gets its own instance rather than a shared one.
            Mvx.IoCProvider.RegisterType<ICommandManagerService, CommandManager>();

            // A lazy singleton, so every view model that subscribes to its CommandProcessingStatus
            // event, as BatchTagViewModel does, attaches to the same instance.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.IApplicationManagerService, Core.Services.ApplicationManagerService>();


            //platform services



            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Platform.IFaceLocateSdkManager, Core.Services.Platform.FaceLocateSdkManager>();

            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Sdk.ISdkConfigHandlerService, Core.Services.Sdk.SdkConfigHandlerService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<INordetiaNavigationService, NordetiaNavigationService>();
            // The upgrade service is per-resolve, unlike the UpdateApi singleton registered below.
            Mvx.IoCProvider.RegisterType<Core.Services.IApplicationUpgradeService, Core.Services.ApplicationUpgradeService>();
            // The Core face detection and recognition API interfaces are bound to implementations
            // in the Nordetia.NorriNex.Services namespace, as lazily built singletons.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Api.IFaceDetectionApi, Nordetia.NorriNex.Services.FaceDetectionApi>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Api.IFaceRecognitionApi, Nordetia.NorriNex.Services.FaceRecognitionApi>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.ILocationApi, Core.Services.LocationApi>();

            Mvx.IoCProvider.RegisterType<Core.Services.Api.IInstallationRecordApi, Core.Services.Api.InstallationRecordApi>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Api.IUpdateApi, Core.Services.Api.UpdateApi>();
            // FaceDetectionService is created per resolve while FaceRecognitionService is a shared
            // singleton, so only the recognition service keeps instance state across callers.
            Mvx.IoCProvider.RegisterType<Core.Services.Api.IFaceDetectionService, Core.Services.Api.FaceDetectionService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.Services.Api.IFaceRecognitionService, Core.Services.Api.FaceRecognitionService>();
            Mvx.IoCProvider.RegisterType<Core.Services.Api.ILicenseActivationApi, Core.Services.Api.LicenseActivationApi>();


            Mvx.IoCProvider.RegisterType<Core.Services.Api.IOnboardingApi, Core.Services.Api.OnboardingApi>();
            Mvx.IoCProvider.RegisterType<Core.Services.Api.ISupportTicketApi, Core.Services.Api.SupportTicketApi>();


            Mvx.IoCProvider.RegisterType<Core.Services.IDiagnosticPackageService, Core.Services.DiagnosticPackageService>();
            Mvx.IoCProvider.RegisterType<Core.Services.ICloudCatalogBackupService, Core.Services.CloudCatalogBackupService>();
            Mvx.IoCProvider.RegisterType<Core.Services.ISupportRequestService, Core.Services.SupportRequestService>();

            Mvx.IoCProvider.RegisterType<Core.Services.DataStore.IDataBackupAndRestoreService, Core.Services.DataStore.DataBackupAndRestoreService>();
            // Single-type RegisterType binds the concrete class to itself. LicensingUtils can then
            // be resolved or injected by its class name and gets its constructor dependencies from
            // the container, with a new object each time.
            Mvx.IoCProvider.RegisterType<Core.Services.Licensing.LicensingUtils>();
            Mvx.IoCProvider.RegisterType<Core.Services.ISystemSettingsService, Core.Services.SystemSettingsService>();

            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<Core.ScheduledEvents.IScheduledEventHandlerFactory, Core.ScheduledEvents.ScheduledEventHandlerFactory>();
            Mvx.IoCProvider.RegisterType<Core.Services.Imaging.IImageFileUtilities, Core.Services.Imaging.ImageFileUtilities>();


            // Both job process classes are registered as themselves, so they are resolved by
            // concrete type and a fresh object is built on each resolve.
            Mvx.IoCProvider.RegisterType<Core.Services.Jobs.Process.RegenerateClustersAndSuggestionsProcess>();
            Mvx.IoCProvider.RegisterType<Core.Services.Jobs.Process.FixMismatchedFaceTemplatesProcess>();
            // Sets DashboardViewModel as the start view model; MvvmCross navigates to it once
            // startup completes, after this method has registered the services above.
            RegisterAppStart<DashboardViewModel>();
        }
    }
}
