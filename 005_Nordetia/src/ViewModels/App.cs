/*
 * Sets up the MvvmCross application. Initialize fills the IoC container with mappings from service
 * interfaces to implementations, then names the first view model to show. Three lifetimes are
 * used. RegisterSingleton stores one instance or one factory. LazyConstructAndRegisterSingleton
 * builds a single shared instance on first resolve. RegisterType builds a new instance on every
 * resolve. Constructor dependencies are resolved from the container only when a type is first
 * built, so the order of registrations here does not matter, provided all are in place before
 * anything is resolved.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Nordetia.Core.Commands;
using Nordetia.Core.ScheduledEvents;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.Export;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.NorriNex.Services;
using Nordetia.Core.Services.Sdk;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Licensing;
using System.IO;
using Nordetia.Core.Services.Jobs.Process;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// MvvmCross calls Initialize on this class during startup, before any view model is created.
    /// </summary>
    public class App : MvxApplication
    {
        /// <summary>
        /// Initialize never sets this flag, so it stays false until other code writes it.
        /// </summary>
        public bool AppHasBeenInitialized { get; set; }

        /// <summary>
        /// Registers every service, then the start view model, in one pass with no branching.
        /// </summary>
        public override void Initialize()
		{
			// The lambda defers creating the hub until the first resolve. After that, every
			// resolve returns the same hub, so publishers and subscribers share one message
			// channel.
			Mvx.IoCProvider.RegisterSingleton<IMvxMessenger>(() => new MvxMessengerHub());

			// Register the DbContextFactory
			Mvx.IoCProvider.RegisterSingleton<IDbContextFactory>(new DbContextFactory());

			// Registering DB Context Scope Factory
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDbContextScopeFactory, DbContextScopeFactory>();

			// Registering Ambient DBContext Locator
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAmbientDbContextLocator, AmbientDbContextLocator>();

			// Data Provider
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<INordetiaDataProviderService, NordetiaDataProvider>();

			// DB-related
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IKeywordService, KeywordService>();
			// Each lazily constructed singleton is built once, when first requested, and its
			// constructor arguments are resolved from the container at that moment. Any state
			// these services hold is therefore shared by every consumer.
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ILibraryService, LibraryService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFileTypeRuleService, FileTypeRuleService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<INamePatternRuleService, NamePatternRuleService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ILibraryFolderService, LibraryFolderService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ILibraryService, LibraryService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<INordetiaImageService, NordetiaImageService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IImageFileService, ImageFileService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<INordetiaImageKeywordService, NordetiaImageKeywordService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IScheduledJobService, ScheduledJobService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IThumbnailService, ThumbnailService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IPeopleService, PeopleService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISettingsService, SettingsService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFaceService, FaceService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISuggestionService, SuggestionService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IArApiConfigService, ArApiConfigService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IRecentlyUsedPeopleService, RecentlyUsedPeopleService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IPopularPeopleService, PopularPeopleService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IUpgradeSettingsService, UpgradeSettingsService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFaceTemplateService, FaceTemplateService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IScheduledEventsService, ScheduledEventsService>();

			// Background Job Processing
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IJobScheduler, JobScheduler>();
			// Scheduler, queue and manager are all singletons, so every component that resolves
			// IJobQueue works with one and the same queue instance.
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IJobQueue, JobQueue>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IBackgroundJobManagerService, BackgroundJobManager>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ILibraryMonitorService, LibraryMonitorService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IImageFileManagerService, ImageFileManagerService>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ITaskReportingService, TaskReportingService>();

			// File Monitoring
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ILockedFilesList, LockedFilesList>();

			// File Processing
			Mvx.IoCProvider.RegisterType<INordetiaImageFileProcessor, NordetiaImageFileProcessor>();
			// These file processing types are registered per resolve, so each consumer gets its
			// own instance and no state is shared between them.
			Mvx.IoCProvider.RegisterType<INordetiaImageMetadataWriter, NordetiaImageMetadataWriter>();
			Mvx.IoCProvider.RegisterType<IFaceReconciliationService, FaceReconciliationService>();

			// Import functionality
			Mvx.IoCProvider.RegisterType<IJalroliaExportService, JalroliaExportService>();
			// Per-resolve registration gives each importer a fresh change tracker rather than one
			// shared across imports.
			Mvx.IoCProvider.RegisterType<IEntityChangeTracker, EntityChangeTracker>();

			// Export functionality
			Mvx.IoCProvider.RegisterType<IPhotoExportService, PhotoExportService>();

			// Commands
			Mvx.IoCProvider.RegisterType<ICommandManagerService, CommandManager>();

			// Application Service
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IApplicationManagerService, ApplicationManagerService>();

			// FaceLocate SDK Manager
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFaceLocateSdkManager, FaceLocateSdkManager>();

			// Sdk Config Handler
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ISdkConfigHandlerService, SdkConfigHandlerService>();

			// The NORDETIA Main Window Navigation
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<INordetiaNavigationService, NordetiaNavigationService>();

			// The App Upgrade service
			Mvx.IoCProvider.RegisterType<IApplicationUpgradeService, ApplicationUpgradeService>();

			// REST APIs
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFaceDetectionApi, FaceDetectionApi>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFaceRecognitionApi, FaceRecognitionApi>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ILocationApi, LocationApi>();
			// Per-resolve and singleton registrations are mixed here. A singleton that takes a
			// per-resolve service in its constructor keeps that one instance for its whole
			// lifetime.
			Mvx.IoCProvider.RegisterType<IInstallationRecordApi, InstallationRecordApi>();
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IUpdateApi, UpdateApi>();
			Mvx.IoCProvider.RegisterType<IFaceDetectionService, FaceDetectionService>();
			// Unlike the per-resolve detection service above, the recognition service is a single
			// shared instance.
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IFaceRecognitionService, FaceRecognitionService>();
			Mvx.IoCProvider.RegisterType<ILicenseActivationApi, LicenseActivationApi>();
			Mvx.IoCProvider.RegisterType<IOnboardingApi, OnboardingApi>();
			Mvx.IoCProvider.RegisterType<ISupportRequestService, SupportRequestService>();

			// Data Backup and Restore
			Mvx.IoCProvider.RegisterType<IDataBackupAndRestoreService, DataBackupAndRestoreService>();

			// Licensing Service
			Mvx.IoCProvider.RegisterType<LicensingUtils>();

			// Settings Service
			Mvx.IoCProvider.RegisterType<ISystemSettingsService, SystemSettingsService>();

			// Scheduled Event Handler factory
			Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IScheduledEventHandlerFactory, ScheduledEventHandlerFactory>();

			// Registered per resolve, so each caller gets a new utilities instance.
			Mvx.IoCProvider.RegisterType<IImageFileUtilities, ImageFileUtilities>();

			// Process Implementations for JobQueue
			Mvx.IoCProvider.RegisterType<RegenerateClustersAndSuggestionsProcess>();
			// These processes are registered under their concrete types, so callers resolve them
			// by class name and receive a fresh object on each resolve.
			Mvx.IoCProvider.RegisterType<FixMismatchedFaceTemplatesProcess>();

            // Registered last, so every dependency the dashboard needs is already in the container
            // when MvvmCross navigates to it as the first screen.
            RegisterAppStart<DashboardViewModel>();
        }
    }
}
