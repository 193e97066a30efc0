/*
 * Drives the settings screen: most properties read and write one cached Settings object that
 * Initialize loads, so Initialize must run before any of them is bound. Each setter changes that
 * object, saves it by blocking on settingsService.UpdateSettings and raises change notifications,
 * and metadata setters also compare it against a snapshot taken at start to drive
 * SettingsHaveChanged. A list of library item view models, rebuilt from the library service, feeds
 * commands that scan, force-write metadata, edit rules, change paths, add or remove the selected
 * library through the job queue, scheduler and monitor services. A second area keeps the on-site
 * catalogue backup switch, its folder, its status line and its weekly scheduled event in step.
 * ViewAppearing and ViewDisappearing attach and detach library service events and recompute the
 * face template upgrade frame and backup status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using Nordetia.Core;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Sdk;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Dialogs;
using Nordetia.Repository.Enums;

using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.ViewModels.Resources;
using NLog;
using Zejji.Entity;
using LogLevel = NLog.LogLevel;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Manager for the settings internal frame
    /// </summary>
    public class SettingsViewModel : WorkspaceViewModel
    {
        /// <summary>
        /// Shared by every instance; used for scan, metadata and backup messages and for failures
        /// that are logged without a dialog.
        /// </summary>
        private static readonly NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private ISettingsService settingsService;
        private IMvxViewModelLoader mvxViewModelLoader;
        private IJobScheduler jobScheduler;
        private ILibraryService libraryService;
        private ILibraryMonitorService libraryMonitorService;
        private IDialogService dialogService;
        private INordetiaImageService nordetiaImageService;
        private IJobQueue jobQueue;
        private IBackgroundJobManagerService backgroundJobManagerService;
        private IAppExecutionParametersService appExecutionParametersService;
        private IFaceRecognitionApi faceRecognitionApi;
        private IApplicationUpgradeService applicationUpgradeService;
        private IImageFileService imageFileService;
        /// <summary>
        /// The single in-memory Settings instance loaded by Initialize; setters change it in place
        /// and pass the whole object to UpdateSettings, and the metadata snapshot is compared
        /// against it.
        /// </summary>
        private Settings settings;
        /// <summary>
        /// Read from the SDK config file in Initialize and changed and written back by
        /// UpdateSdkConfig during the face template upgrade.
        /// </summary>
        private LowLevelConfigModel lowLevelConfigModel;
        private readonly ILicenseManagerService licenseManagerService;
        private readonly IPlatformServices platformServices;
        private readonly IUpgradeSettingsService upgradeSettingsService;
        private readonly ISdkConfigHandlerService sdkConfigHandlerService;
        private readonly IApplicationManagerService applicationManagerService;
        private readonly IPlatformRegistryService platformRegistryService;
        private readonly ISystemSettingsService systemSettingsService;
        private readonly ICloudCatalogBackupService cloudCatalogBackupService;
        private readonly IScheduledEventsService scheduledEventsService;

        /// <summary>
        /// Inclusive bounds used by the MinFaceWidth, FaceThumbnailWidth, FaceRecognitionAccuracy
        /// and CpuThrottleFactor setters to clamp incoming values.
        /// </summary>
        public static int MinFaceWidthMin { get; } = 20;
        public static int MinFaceWidthMax { get; } = 220;
        public static int FaceThumbnailWidthMin { get; } = 50;
        public static int FaceThumbnailWidthMax { get; } = 150;
        public static int FaceRecognitionAccuracyMin { get; } = 30;
        public static int FaceRecognitionAccuracyMax { get; } = 50;
        public static int CpuMin { get; } = 1;
        public static int CpuMax { get; } = 10;
        /// <summary>
        /// Logging bounds come from SettingsService constants; LogLevelMin is also what
        /// LoggingLevelNumericValue reports when no level is stored.
        /// </summary>
        public static int LogLevelMin { get; } = SettingsService.LOG_LEVEL_MIN;
        public static int LogLevelMax { get; } = SettingsService.LOG_LEVEL_MAX;

        /// <summary>
        /// Only stores the injected services and sets the title; no settings, libraries or backup
        /// state are loaded here, which is left to Initialize.
        /// </summary>
        public SettingsViewModel(
            ISettingsService settingsService,
            IMvxViewModelLoader mvxViewModelLoader,
            IJobScheduler jobScheduler,
            ILibraryService libraryService,
            ILibraryMonitorService libraryMonitorService,
            IJobQueue jobQueue,
            IDialogService dialogService,
            INordetiaImageService nordetiaImageService,
            IBackgroundJobManagerService backgroundJobManagerService,
            IAppExecutionParametersService appExecutionParametersService,
            ILicenseManagerService licenseManagerService,
            IFaceRecognitionApi faceRecognitionApi,
            IPlatformServices platformServices,
            IPlatformRegistryService platformRegistryService,
            IUpgradeSettingsService upgradeSettingsService,
            IApplicationUpgradeService applicationUpgradeService,
            IApplicationManagerService applicationManagerService,
            ISdkConfigHandlerService sdkConfigHandlerService,
            IImageFileService imageFileService,
            ISystemSettingsService systemSettingsService,
            ICloudCatalogBackupService cloudCatalogBackupService,
            IScheduledEventsService scheduledEventsService)
        {
            this.settingsService = settingsService;
            this.mvxViewModelLoader = mvxViewModelLoader;
            this.jobScheduler = jobScheduler;
            this.libraryService = libraryService;
            this.libraryMonitorService = libraryMonitorService;
            this.dialogService = dialogService;
            this.nordetiaImageService = nordetiaImageService;
            this.jobQueue = jobQueue;
            this.backgroundJobManagerService = backgroundJobManagerService;
            // Chooses the common top navigation view model for this workspace; the field belongs
            // to the base class.
            topNavViewModelType = typeof(CommonTopNavViewModel);
            this.appExecutionParametersService = appExecutionParametersService;
            this.licenseManagerService = licenseManagerService;
            this.faceRecognitionApi = faceRecognitionApi;
            this.platformServices = platformServices;
            this.platformRegistryService = platformRegistryService;
            this.upgradeSettingsService = upgradeSettingsService;
            this.applicationUpgradeService = applicationUpgradeService;
            this.applicationManagerService = applicationManagerService;
            this.sdkConfigHandlerService = sdkConfigHandlerService;
            this.imageFileService = imageFileService;
            this.systemSettingsService = systemSettingsService;
            this.cloudCatalogBackupService = cloudCatalogBackupService;
            this.scheduledEventsService = scheduledEventsService;
            Title = Strings.Settings_Title;
        }

        #region Metadata properties

        /// <summary>
        /// Read-only flag indicating whether metadata export is supported by the license edition.
        /// </summary>
        public bool IsMetadataExportSupported => licenseManagerService.IsFeatureSupported(SupportedFeature.ExportMetadata);

        /// <summary>
        /// Counts by enumerating Libraries on each read, so it is refreshed by
        /// RaiseLibrarySelectionChanged rather than cached.
        /// </summary>
        public bool OneOrMoreLibrarySelected => Libraries.Count(l => l.Selected) >= 1;
        public bool OneLibrarySelected => Libraries.Count(l => l.Selected) == 1;

        /// <summary>
        /// True when exactly one library is selected and metadata export is supported by the license.
        /// </summary>
        public bool CanForceWriteMetadata => OneLibrarySelected && IsMetadataExportSupported;

        /// <summary>
        /// Reads false whenever ExportImageMetadata is false, which covers both the switch being
        /// off and the license lacking metadata export, even if the stored value is true.
        /// </summary>
        public bool ExportKeywords
        {
            get
            {
                return ExportImageMetadata && settings.ExportKeywords.Value;
            }
            set
            {
                // Compares with the stored nullable value, so a stored null counts as different
                // from both true and false and is replaced on the first write.
                if (settings.ExportKeywords != value)
                {
                    settings.ExportKeywords = value;
                    // Blocks until the save finishes; the change-state check that follows only
                    // looks at the in-memory object, which already holds the new value.
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(ExportKeywords));
                }
            }
        }

        /// <summary>
        /// Same gated read and persist-then-notify pattern as ExportKeywords, for the Microsoft
        /// face region flag.
        /// </summary>
        public bool ExportMicrosoftFaceRegions
        {
            get
            {
                return ExportImageMetadata && settings.ExportMicrosoftFaceRegions.Value;
            }
            set
            {
                if (settings.ExportMicrosoftFaceRegions != value)
                {
                    settings.ExportMicrosoftFaceRegions = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(ExportMicrosoftFaceRegions));
                }
            }
        }

        /// <summary>
        /// Same pattern as ExportKeywords, for the MWG face region flag; reads false while metadata
        /// export is off.
        /// </summary>
        public bool ExportMWGFaceRegions
        {
            get
            {
                return ExportImageMetadata && settings.ExportMWGFaceRegions.Value;
            }
            set
            {
                if (settings.ExportMWGFaceRegions != value)
                {
                    settings.ExportMWGFaceRegions = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(ExportMWGFaceRegions));
                }
            }
        }

        /// <summary>
        /// Same pattern as ExportKeywords, for the IPTC face region flag.
        /// </summary>
        public bool ExportIPTCFaceRegions
        {
            get
            {
                return ExportImageMetadata && settings.ExportIPTCFaceRegions.Value;
            }
            set
            {
                if (settings.ExportIPTCFaceRegions != value)
                {
                    settings.ExportIPTCFaceRegions = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(ExportIPTCFaceRegions));
                }
            }
        }

        /// <summary>
        /// Same pattern as ExportKeywords, for writing geo coordinates.
        /// </summary>
        public bool ExportGeoCoordinates
        {
            get
            {
                return ExportImageMetadata && settings.ExportGeoCoordinates.Value;
            }
            set
            {
                if (settings.ExportGeoCoordinates != value)
                {
                    settings.ExportGeoCoordinates = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(ExportGeoCoordinates));
                }
            }
        }

        /// <summary>
        /// Same pattern as ExportKeywords, for writing the date and time taken.
        /// </summary>
        public bool ExportDateTimeTaken
        {
            get
            {
                return ExportImageMetadata && settings.ExportDateTimeTaken.Value;
            }
            set
            {
                if (settings.ExportDateTimeTaken != value)
                {
                    settings.ExportDateTimeTaken = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(ExportDateTimeTaken));
                }
            }
        }

        /// <summary>
        /// Same pattern as ExportKeywords, for writing the title.
        /// </summary>
        public bool ExportTitle
        {
            get
            {
                return ExportImageMetadata && settings.ExportTitle.Value;
            }
            set
            {
                if (settings.ExportTitle != value)
                {
                    settings.ExportTitle = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(ExportTitle));
                }
            }
        }

        /// <summary>
        /// Same pattern as ExportKeywords, for writing the description; every one of these setters
        /// also updates SettingsHaveChanged.
        /// </summary>
        public bool ExportDescription
        {
            get
            {
                return ExportImageMetadata && settings.ExportDescription.Value;
            }
            set
            {
                if (settings.ExportDescription != value)
                {
                    settings.ExportDescription = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(ExportDescription));
                }
            }
        }

        /// <summary>
        /// Hides the metadata sub-options while export is off or unlicensed; it is refreshed
        /// through NotifyAllMetadataSettingsChanged.
        /// </summary>
        public Visibility MetadataSettingsVisibility => ExportImageMetadata ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Shown when the face count exceeds 100,000; it is re-raised in ViewAppearing so the count
        /// is read again each time the view appears.
        /// </summary>
        public bool ShowSuggestionAccuracyWarning => NordetiaDataProvider.Faces.Count > 100_000;

        public bool IsAddLibraryFeatureSupported => licenseManagerService.IsFeatureSupported(SupportedFeature.AddLibrary);

        // --------------------------------------------------------
        public bool IsFaceTemplateUpgradeFrameVisible => isFaceTemplateUpgradeFrameVisible;

        /// <summary>
        /// Holds the formatted estimate built in ViewAppearing; the setter raises a change every
        /// time, even for an equal string.
        /// </summary>
        private string upgradeFaceTemplateText;
        public string UpgradeFaceTemplateText
        {
            get
            {
                return upgradeFaceTemplateText;
            }
            set
            {
                upgradeFaceTemplateText = value;
                RaisePropertyChanged(nameof(UpgradeFaceTemplateText));
            }
        }

        /// <summary>
        /// Starts as placeholder text; AddLibrary only uses it as the picker's starting folder when
        /// it names an existing directory, and sets it to null after a library is added or
        /// scheduled.
        /// </summary>
        public string SelectedLibraryPathForAddition { get; private set; } = "Click here to select a path";

        /// <summary>
        /// An empty string means the last picked path passed validation; AddLibrary clears it
        /// before each pick.
        /// </summary>
        string selectedLibraryPathForAdditionValidationError;
        public string SelectedLibraryPathForAdditionValidationError
        {
            get => selectedLibraryPathForAdditionValidationError;
            private set => SetProperty(ref selectedLibraryPathForAdditionValidationError, value);
        }

        /// <summary>
        /// Bound to the view; BuildLibraryListItems and Initialize fill it, RemoveLibrary and
        /// ViewDisappearing empty it.
        /// </summary>
        public MvxObservableCollection<LibrarySettingsItemViewModel> Libraries { get; } = new MvxObservableCollection<LibrarySettingsItemViewModel>();

        #region Meta data settings

        /// <summary>
        /// Baseline of the metadata settings, taken once in Initialize and again after
        /// UpdateAllMetadata; ResetMetadataSettings copies it back into settings.
        /// </summary>
        MetadataSettingsSnapshot metadataSettingsSnapshot;

        bool settingsHaveChanged = false;
        /// <summary>
        /// The setter raises a change notification on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public bool SettingsHaveChanged
        {
            get => settingsHaveChanged;
            set
            {
                settingsHaveChanged = value;
                RaisePropertyChanged(nameof(SettingsHaveChanged));
            }
        }

        MvxCommand updateAllMetadataCommand;
        public MvxCommand UpdateAllMetadataCommand
        {
            // Commands are created on first read and reused afterwards; the async lambda runs
            // without the command waiting for it.
            get => updateAllMetadataCommand ??= new MvxCommand(async () => await UpdateAllMetadata());
        }

        MvxCommand resetMetadataSettingsCommand;
        public MvxCommand ResetMetadataSettingsCommand
        {
            // Restores the metadata settings that were in effect when the snapshot was last taken.
            get => resetMetadataSettingsCommand ??= new MvxCommand(async () => await ResetMetadataSettings());
        }

        #endregion

        #endregion

        MvxCommand removeLibraryCommand;
        public MvxCommand RemoveLibraryCommand
        {
            // Removes every selected library, not just one, after a confirmation dialog.
            get => removeLibraryCommand ??= new MvxCommand(async () => await RemoveLibrary());
        }

        MvxCommand addLibraryCommand;
        public MvxCommand AddLibraryCommand
        {
            get => addLibraryCommand ??= new MvxCommand(async () => await AddLibrary());
        }

        IMvxCommand openImportDialogCommand;
        public IMvxCommand OpenImportDialogCommand
        {
            // Opens the import parameters view; the navigation task is not awaited.
            get => openImportDialogCommand ??= new MvxCommand(() => NavigationService.Navigate<ImportSelectParametersViewModel>());
        }

        IMvxCommand setLibraryRulesCommand;
        public IMvxCommand SetLibraryRulesCommand
        {
            get => setLibraryRulesCommand ??= new MvxCommand(async () => await SetLibraryRules());
        }
        /// <summary>
        /// Acts on the first selected library only; with nothing selected it does nothing.
        /// </summary>
        private async Task SetLibraryRules()
        {
            LibrarySettingsItemViewModel selectedLibrary = Libraries.Where(l => l.Selected).FirstOrDefault();
            if (selectedLibrary != null)
            {
                await selectedLibrary.EditScanRules();
            }
        }

        IMvxCommand changeLibraryPathCommand;
        public IMvxCommand ChangeLibraryPathCommand
        {
            get => changeLibraryPathCommand ??= new MvxCommand(async () => await ChangeLibraryPath());
        }
        /// <summary>
        /// Changes the path of the first selected library and then rebuilds the whole list so each
        /// item is recreated from the library service with the new path.
        /// </summary>
        private async Task ChangeLibraryPath()
        {
            LibrarySettingsItemViewModel selectedLibrary = Libraries.Where(l => l.Selected).FirstOrDefault();
            if (selectedLibrary != null)
            {
                await selectedLibrary.ChangePath();
                BuildLibraryListItems();
            }
        }

        IMvxCommand scanForChangesCommand;
        public IMvxCommand ScanForChangesCommand
        {
            // Incremental scan: no folder picker and no confirmation, starting at the library
            // root.
            get => scanForChangesCommand ??= new MvxCommand(async () => await RunLibraryScanJob(forceRescan: false));
        }

        IMvxCommand forceRescanCommand;
        public IMvxCommand ForceRescanCommand
        {
            // Full rescan of a folder the user picks inside the library, after confirming the scan
            // settings.
            get => forceRescanCommand ??= new MvxCommand(async () => await RunLibraryScanJob(forceRescan: true));
        }

        IMvxCommand forceWriteMetadataCommand;
        public IMvxCommand ForceWriteMetadataCommand
        {
            // Flags images under a chosen folder for a full metadata rewrite and queues the job
            // that writes them.
            get => forceWriteMetadataCommand ??= new MvxCommand(async () => await RunLibraryForceWriteMetadataJob());
        }

        IMvxCommand upgradeFaceTemplateCommand;
        public IMvxCommand UpgradeFaceTemplateCommand
        {
            // UpgradeFaceTemplate is async void, so the command returns before the SDK restart and
            // upgrade check finish.
            get => upgradeFaceTemplateCommand ??= new MvxCommand(() => UpgradeFaceTemplate());
        }

        IMvxCommand regenerateFaceThumbnailsCommand;
        public IMvxCommand RegenerateFaceThumbnailsCommand
        {
            // Asks for confirmation before queuing the thumbnail regeneration job.
            get => regenerateFaceThumbnailsCommand ??= new MvxCommand(() => RegenerateFaceThumbnails());
        }

        /// <summary>
        /// Enqueues a folder scan for the single currently-selected library.
        /// A force rescan first asks for a folder inside the library and for confirmation of the
        /// scan settings; cancelling either step enqueues nothing.
        /// </summary>
        private async Task RunLibraryScanJob(bool forceRescan)
        {
            // With several libraries selected, the first one in list order is used.
            LibrarySettingsItemViewModel selectedLibrary =
                Libraries.FirstOrDefault(l => l.Selected);
            if (selectedLibrary == null)
                return;

            try
            {
                // Incremental scans cover the whole library from its root path.
                String folderToScan = selectedLibrary.Library.Path;

                // Force rescan: let the user pick a sub-folder of the library.
                // Cancelling the picker ends here without a job.
                if (forceRescan)
                {
                    // A null return means the picker was cancelled, which ends the method with no
                    // job.
                    folderToScan = PromptForFolderInLibrary(
                        selectedLibrary.Library,
                        Strings.Settings_ForceRescan_FolderPickerTitle);
                    if (folderToScan == null)
                        return;
                }

                // Force rescan: confirm the current scan settings. Cancel → log at Info and bail.
                // 'Scan for changes' is incremental and non-destructive, so it stays dialog-less.
                if (forceRescan && !ScanSettingsConfirmation.Confirm(dialogService, settingsService))
                {
                    logger.Info(
                        "User cancelled the force rescan settings confirmation.");
                    return;
                }

                // Reads the scan mode fresh from the settings service and casts the stored int, so
                // the value matches what was just confirmed.
                FaceScanMode faceScanMode =
                    (FaceScanMode)settingsService.GetSettings().DefaultFaceScanMode;
                // Arguments in order: library id, folder to scan, the force flag, high priority,
                // the face scan mode and a user-initiated flag set to true.
                jobQueue.EnqueueFolderScan(
                    selectedLibrary.Library.Id,
                    folderToScan,
                    forceRescan,
                    JobPriority.High,
                    faceScanMode,
                    isUserInitiated: true);

                logger.Info(
                    $"Enqueued {(forceRescan ? "force rescan" : "scan for changes")} " +
                    $"for '{folderToScan}'");
            }
            catch (Exception ex)
            {
                // Any failure while prompting or enqueuing is only logged; the user gets no
                // dialog.
                logger.Error(ex, "Failed to enqueue library scan job");
            }
        }

        /// <summary>
        /// Flags every image under a chosen folder of the selected library for a forced re-export of
        /// metadata (all dirty sections are set and the metadata version is bumped) and then enqueues an
        /// <see cref="UpdateDirtyImagesMetadataJob"/> for those images.
        ///
        /// Refuses when the license does not support metadata export, when the "Export Image Metadata"
        /// setting is off, or when a dirty-metadata job is already running or queued.
        /// Only the folder subtree the user selected is touched.
        /// </summary>
        private async Task RunLibraryForceWriteMetadataJob()
        {
            // Only the first selected library is used; nothing happens when none is selected.
            LibrarySettingsItemViewModel selectedLibrary =
                Libraries.FirstOrDefault(l => l.Selected);
            if (selectedLibrary == null)
                return;

            // Returns without a message when the license lacks metadata export;
            // CanForceWriteMetadata already keeps the command unavailable in that case.
            if (!IsMetadataExportSupported)
                return;

            // Checks the raw stored flag; a null settings object is treated the same as export
            // being off.
            if (settings == null || !settings.ExportImageMetadata)
            {
                dialogService.AlertDialog(
                    Strings.Settings_ForceWriteMetadataNotEnabled,
                    Strings.Settings_ForceWriteMetadataNotEnabled_Title);
                return;
            }

            // Refuses while a dirty-metadata job is running, queued or deferred, so two
            // force-write jobs never overlap.
            if (backgroundJobManagerService.CurrentlyExecutingJob is UpdateDirtyImagesMetadataJob ||
                jobQueue.HasQueuedOrDeferredDirtyMetadataJob())
            {
                dialogService.AlertDialog(Strings.Settings_ForceWriteInProgress);
                return;
            }

            try
            {
                // Null means the user cancelled the folder picker; nothing has been changed in the
                // database yet.
                String folderToWrite = PromptForFolderInLibrary(
                    selectedLibrary.Library,
                    Strings.Settings_ForceWriteMetadata_FolderPickerTitle);
                if (folderToWrite == null)
                    return;

                // The image lookup below takes a folder relative to the library root, so the
                // absolute folder chosen is converted against the library path.
                String relativeFolderPath = IOUtilities.MakeRelativePath(
                    folderToWrite,
                    selectedLibrary.Library.Path);

                // Collects only the ids of images that were actually flagged, which become the
                // job's input.
                List<Int64> nordetiaImageIds = new List<Int64>();
                // All image updates share one scope and are stored together by SaveChanges; an
                // exception before that leaves the database unchanged and no job queued.
                using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
                {
                    IEnumerable<ImageFile> imageFiles = nordetiaImageService.GetNordetiaImageFilesInFolder(
                        selectedLibrary.Library.Id,
                        relativeFolderPath,
                        includeSubFolders: true);

                    foreach (ImageFile imageFile in imageFiles)
                    {
                        // Files with no linked NordetiaImage are skipped and are not part of the job.
                        if (imageFile.NordetiaImage == null)
                            continue;

                        // Advance MetadataVersion past the processed version and mark every
                        // metadata section dirty so the next write covers everything.
                        imageFile.NordetiaImage.MetadataVersion = imageFile.NordetiaImage.MetadataProcessed + 1;
                        // Example: an image whose MetadataProcessed is 3 gets MetadataVersion 4,
                        // so it counts as pending even if its version already matched.
                        imageFile.NordetiaImage.DirtyMetadataSections = MetadataSections.All;
                        nordetiaImageIds.Add(imageFile.NordetiaImageId);
                        nordetiaImageService.Update(imageFile.NordetiaImage);
                    }

                    // Must be saved before the job is queued, otherwise the job could read images
                    // that are not yet flagged.
                    dbContextScope.SaveChanges();
                }

                // High priority so the user's request is written ahead of normal background work;
                // an empty folder still queues a job with zero ids.
                UpdateDirtyImagesMetadataJob job = new UpdateDirtyImagesMetadataJob(
                    nordetiaImageIds.ToArray(),
                    JobPriority.High);
                jobQueue.EnqueueJob(job);

                logger.Info(
                    $"Enqueued force metadata write for {nordetiaImageIds.Count} image(s) " +
                    $"in '{folderToWrite}'");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to enqueue force-metadata-write job");
            }
        }

        /// <summary>
        /// Asks the user for a folder inside the given library.
        /// Returns null when the user cancels.
        /// </summary>
        /// <returns></returns>
        private String PromptForFolderInLibrary(Library library, String title)
        {
            // Thin wrapper so both the rescan and force-write flows share one picker call.
            return dialogService.PromptForLibraryFolder(library, title);
        }

        #region General (1.6) settings

        public String MinFaceWidthPixels
        {
            get
            {
                // Formats the current minimum face width into the localised pixel label.
                return string.Format(Nordetia.ViewModels.Resources.Strings.Settings_MinFaceWidthPixelsFormat, MinFaceWidth);
            }
        }

        /// <summary>
        /// Setter clamps to MinFaceWidthMin..MinFaceWidthMax; for example 300 is stored as 220 and
        /// 5 as 20, and both change notifications fire so the label follows.
        /// </summary>
        public int MinFaceWidth
        {
            get
            {
                return settings.MinFaceWidthSetting;
            }
            set
            {
                // The comparison uses the raw value before clamping, so an out-of-range value that
                // clamps to the stored value is still saved and announced.
                if (settings.MinFaceWidthSetting != value)
                {
                    if (value < MinFaceWidthMin)
                        settings.MinFaceWidthSetting = MinFaceWidthMin;
                    else if (value > MinFaceWidthMax)
                        settings.MinFaceWidthSetting = MinFaceWidthMax;
                    else
                        settings.MinFaceWidthSetting = value;

                    settingsService.UpdateSettings(settings).Wait();
                    RaisePropertyChanged(nameof(MinFaceWidth));
                    RaisePropertyChanged(nameof(MinFaceWidthPixels));
                }
            }
        }

        public String FaceThumbnailWidthPercentage
        {
            get
            {
                // Appends a percent sign to the stored width, for example 80 becomes "80%".
                return FaceThumbnailWidth + "%";
            }
        }

        /// <summary>
        /// Recomputed by the FaceThumbnailWidth setter; 200 is only the value before any width
        /// change.
        /// </summary>
        public int FaceThumbnailHeight { get; set; } = 200;

        /// <summary>
        /// Setter clamps to 50..150 before saving, then updates the derived height and raises three
        /// notifications so grid thumbnails resize.
        /// </summary>
        public int FaceThumbnailWidth
        {
            get
            {
                return settings.FaceThumbnailWidthSetting;
            }
            set
            {
                if (settings.FaceThumbnailWidthSetting != value)
                {
                    if (value < FaceThumbnailWidthMin)
                        settings.FaceThumbnailWidthSetting = FaceThumbnailWidthMin;
                    else if (value > FaceThumbnailWidthMax)
                        settings.FaceThumbnailWidthSetting = FaceThumbnailWidthMax;
                    else
                        settings.FaceThumbnailWidthSetting = value;

                    settingsService.UpdateSettings(settings).Wait();

                    // The height is derived from the value passed in, for example a width of 100
                    // gives a height of 150.
                    FaceThumbnailHeight = value + 50;

                    // Changing thumbnail size requires updating all the grid thumbnails
                    RaisePropertyChanged(nameof(FaceThumbnailWidth));
                    RaisePropertyChanged(nameof(FaceThumbnailHeight));
                    RaisePropertyChanged(nameof(FaceThumbnailWidthPercentage));
                }
            }
        }

        /// <summary>
        /// Stored as an integer in 30..50 and passed to the recognition API divided by ten, so 35
        /// becomes a threshold of 3.5.
        /// </summary>
        public int FaceRecognitionAccuracy
        {
            get
            {
                return settings.FaceLocateSetting;
            }
            set
            {
                if (settings.FaceLocateSetting != value)
                {
                    if (value < FaceRecognitionAccuracyMin)
                        settings.FaceLocateSetting = FaceRecognitionAccuracyMin;
                    else if (value > FaceRecognitionAccuracyMax)
                        settings.FaceLocateSetting = FaceRecognitionAccuracyMax;
                    else
                        settings.FaceLocateSetting = value;

                    settingsService.UpdateSettings(settings).Wait();
                    // Uses the clamped stored value, so the API always gets a threshold between
                    // 3.0 and 5.0.
                    faceRecognitionApi.SetThreshold(settings.FaceLocateSetting / 10.0f);
                    RaisePropertyChanged(nameof(FaceRecognitionAccuracy));
                }
            }
        }

        #endregion

        #region New (2.0) settings

        /// <summary>
        /// Checkbox toggle - true maps to FaceScanMode.ExistingFacesOnly; false (unchecked) maps to FaceScanMode.AddNewFaces.
        /// Persisted as Settings.DefaultFaceScanMode.
        /// </summary>
        public bool UseExistingFacesOnlyScanMode
        {
            get
            {
                // Any stored mode other than ExistingFacesOnly reads as unchecked.
                return settings.DefaultFaceScanMode == (int)FaceScanMode.ExistingFacesOnly;
            }
            set
            {
                // Maps the checkbox to one of two modes; it only saves when the mapped mode
                // differs from the stored one.
                int newMode = value ? (int)FaceScanMode.ExistingFacesOnly : (int)FaceScanMode.AddNewFaces;
                if (settings.DefaultFaceScanMode != newMode)
                {
                    settings.DefaultFaceScanMode = newMode;
                    settingsService.UpdateSettings(settings).Wait();
                    RaisePropertyChanged(nameof(UseExistingFacesOnlyScanMode));
                }
            }
        }

        /// <summary>
        /// Clamped to CpuMin..CpuMax, so 0 becomes 1 and 12 becomes 10 before saving.
        /// </summary>
        public int CpuThrottleFactor
        {
            get
            {
                return settings.CpuThrottlingFactor;
            }
            set
            {
                if (settings.CpuThrottlingFactor != value)
                {
                    if (value < CpuMin)
                        settings.CpuThrottlingFactor = CpuMin;
                    else if (value > CpuMax)
                        settings.CpuThrottlingFactor = CpuMax;
                    else
                        settings.CpuThrottlingFactor = value;

                    settingsService.UpdateSettings(settings).Wait();
                    RaisePropertyChanged(nameof(CpuThrottleFactor));
                }
            }
        }
        #endregion

        #region The rest (2.0)
        /// <summary>
        /// The setter applies the startup choice through the execution parameters service before
        /// saving it to settings.
        /// </summary>
        public bool RunNordetiaOnStartup
        {
            get
            {
                return settings.RunNordetiaOnSystemStartup;
            }
            set
            {
                if (settings.RunNordetiaOnSystemStartup != value)
                {
                    settings.RunNordetiaOnSystemStartup = value;
                    appExecutionParametersService.SetRunOnStartup(settings.RunNordetiaOnSystemStartup);
                    settingsService.UpdateSettings(settings).Wait();
                    RaisePropertyChanged(nameof(RunNordetiaOnStartup));
                }
            }
        }
        /// <summary>
        /// Registry value name under the current user that holds "Dark" or "Light".
        /// </summary>
        private const string SELECTED_THEME_MODE_REGKEY = "THEME_MODE";
        /// <summary>
        /// The getter asks the platform for the preferred theme, so it reflects the registry value;
        /// the setter writes, notifies and applies the theme on every assignment, even when
        /// unchanged.
        /// </summary>
        public bool SetDarkMode
        {
            get
            {
                return platformServices.GetPreferredAppThemeMode() == AppTheme.Dark;
            }
            set
            {
                if (value) { platformRegistryService.WriteString(RegistryLocation.CurrentUser, SELECTED_THEME_MODE_REGKEY, "Dark"); }
                else { platformRegistryService.WriteString(RegistryLocation.CurrentUser, SELECTED_THEME_MODE_REGKEY, "Light"); }
                RaisePropertyChanged(nameof(SetDarkMode));
                platformServices.ApplyPreferredThemeMode();
            }
        }

        /// <summary>
        /// Language selection. Picking a new language stores it and offers to restart the
        /// application so that the change takes effect.
        /// When the user declines the restart the stored value is kept.
        /// </summary>
        public string SelectedLanguage
        {
            // A null or empty stored language is shown as the "Default" choice so it matches the
            // first entry of LanguageChoices.
            get => string.IsNullOrEmpty(settings.Language) ? "Default" : settings.Language;
            set
            {
                // "Default" sentinel → stored as null.
                string normalised = (value == "Default") ? null : value;
                // Saves and asks about a restart only when the normalised value differs, so
                // choosing the same language again shows no dialog.
                if (settings.Language != normalised)
                {
                    settings.Language = normalised;
                    settingsService.UpdateSettings(settings).Wait();

                    RaisePropertyChanged(nameof(SelectedLanguage));

                    // Both resources are looked up by key name with GetStringSafe rather than
                    // through generated properties.
                    string restartPrompt = Nordetia.ViewModels.Resources.Strings.ResourceManager.GetStringSafe("Settings_LanguageChange_RestartRequired");
                    string restartTitle = Nordetia.ViewModels.Resources.Strings.ResourceManager.GetStringSafe("Settings_LanguageChange_RestartRequired_Title");

                    // Answering No keeps the saved language, which takes effect at the next start.
                    DialogResult dialogResult = dialogService.ConfirmDialogYesNo(restartPrompt, restartTitle);
                    if (dialogResult == DialogResult.Yes)
                    {
                        platformServices.RestartSelf();
                    }
                }
            }
        }

        /// <summary>
        /// Options offered in the language dropdown. Names are deliberately in their own
        /// language (e.g. "Deutsch" not "German") so users can pick their language without
        /// needing to already be in a shared language.
        /// "Default" maps to the stored-null case.
        /// </summary>
        public List<KeyValuePair<string, string>> LanguageChoices { get; } = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>(Nordetia.ViewModels.Resources.Strings.Settings_Language_Default, "Default"),
            new KeyValuePair<string, string>(Nordetia.ViewModels.Resources.Strings.Settings_Language_EnglishUS, "en-US"),
            new KeyValuePair<string, string>("Deutsch", "de-DE"),
            new KeyValuePair<string, string>("Français", "fr-FR"),
            new KeyValuePair<string, string>("Español", "es-ES"),
            new KeyValuePair<string, string>("日本語", "ja-JP"),
            new KeyValuePair<string, string>("한국어", "ko-KR"),
            new KeyValuePair<string, string>("Tiếng Việt", "vi-VN")
        };

        /// <summary>
        /// Turning metadata export on asks for confirmation and then for the write mode
        /// (embedded or sidecar) before the setting is stored.
        /// </summary>
        public bool ExportImageMetadata
        {
            get
            {
                // True only when the stored switch is on and the license supports metadata export;
                // all sub-option getters depend on this.
                return settings.ExportImageMetadata && IsMetadataExportSupported;
            }
            set
            {
                // Compares with the raw stored flag, not the license-gated getter.
                if (settings.ExportImageMetadata != value)
                {
                    if (value)
                    {
                        // Turning the switch on needs a Yes; No returns before anything is stored.
                        if (this.dialogService.ConfirmDialogYesNo(
                                Nordetia.ViewModels.Resources.Strings.Settings_ExportImageMetadata_Prompt,
                                Nordetia.ViewModels.Resources.Strings.Settings_ExportImageMetadata_Prompt_Title) == DialogResult.No)
                            return;

                        // Mode must be chosen BEFORE the first write so the very first export
                        // lands in the user's preferred mode, avoiding a forced rewrite later.
                        DialogResult modeChoice = this.dialogService.ConfirmDialogYesNoCancel(
                            Nordetia.ViewModels.Resources.Strings.Settings_MetadataWriteMode_Prompt,
                            Nordetia.ViewModels.Resources.Strings.Settings_MetadataWriteMode_Title);
                        // Yes stores embedded mode (NonDestructiveMetadataMode false), No stores
                        // sidecar mode (true); Cancel or any other result returns without turning
                        // export on.
                        switch (modeChoice)
                        {
                            case DialogResult.Yes:    // Embedded
                                this.settings.NonDestructiveMetadataMode = false;
                                break;
                            case DialogResult.No:     // Sidecar
                                this.settings.NonDestructiveMetadataMode = true;
                                break;
                            default:                  // Cancel
                                return;
                        }
                    }

                    // Turning the switch off skips both dialogs and leaves the chosen write mode
                    // as stored.
                    settings.ExportImageMetadata = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    // Every sub-option getter is gated by this flag, so all of them, the
                    // visibility and CanForceWriteMetadata are re-announced.
                    NotifyAllMetadataSettingsChanged();
                }
            }
        }

        /// <summary>
        /// A plain bool in Settings, unlike the nullable export flags, but still gated by
        /// ExportImageMetadata when read.
        /// </summary>
        public bool ExportNamesAsKeywords
        {
            get
            {
                return ExportImageMetadata && settings.ExportNamesAsKeywords;
            }
            set
            {
                if (settings.ExportNamesAsKeywords != value)
                {
                    settings.ExportNamesAsKeywords = value;
                    settingsService.UpdateSettings(settings).Wait();
                    RaisePropertyChanged(nameof(ExportNamesAsKeywords));
                    UpdateMetadataSettingsChangedState();
                }
            }
        }

        /// <summary>
        /// True when metadata is written in sidecar mode rather than embedded in the image.
        /// An unset stored value counts as false.
        /// </summary>
        public bool NonDestructiveMetadataMode
        {
            get
            {
                // An unset stored value reads as embedded mode, and the whole property reads false
                // while export is off.
                return ExportImageMetadata && (settings.NonDestructiveMetadataMode ?? false);
            }
            set
            {
                // A stored null and false compare equal here, so setting false over null does not
                // save anything.
                if ((settings.NonDestructiveMetadataMode ?? false) != value)
                {
                    settings.NonDestructiveMetadataMode = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(NonDestructiveMetadataMode));
                }
            }
        }

        /// <summary>
        /// Which sidecar filename pattern is used. The stored value is nullable and
        /// an unset value counts as 0.
        /// </summary>
        public int SidecarNamingConvention
        {
            // Unset reads as 0, the Auto entry of SidecarNamingChoices.
            get => settings.SidecarNamingConvention ?? 0;
            set
            {
                if ((settings.SidecarNamingConvention ?? 0) != value)
                {
                    settings.SidecarNamingConvention = value;
                    settingsService.UpdateSettings(settings).Wait();
                    UpdateMetadataSettingsChangedState();
                    RaisePropertyChanged(nameof(SidecarNamingConvention));
                }
            }
        }

        /// <summary>
        /// Sidecar filename choices shown in the picker. Pair keys are localisable UI labels,
        /// values are the persisted <c>SidecarNamingConvention</c> integers.
        /// </summary>
        public List<KeyValuePair<string, int>> SidecarNamingChoices { get; } = new List<KeyValuePair<string, int>>
        {
            new KeyValuePair<string, int>(Nordetia.ViewModels.Resources.Strings.Settings_Metadata_SidecarNaming_Auto, 0),
            new KeyValuePair<string, int>(Nordetia.ViewModels.Resources.Strings.Settings_Metadata_SidecarNaming_Modern, 1),
            new KeyValuePair<string, int>(Nordetia.ViewModels.Resources.Strings.Settings_Metadata_SidecarNaming_Legacy, 2),
        };

        /// <summary>
        /// Shows LogLevelMin while no level is stored.
        /// </summary>
        public int LoggingLevelNumericValue
        {
            get => settings.LoggingLevel.HasValue ? settings.LoggingLevel.Value : LogLevelMin;
            set
            {
                // Nullable comparison: a stored null always differs from the incoming value, so
                // the first change is always applied.
                if (settings.LoggingLevel != value)
                {
                    settings.LoggingLevel = value;

                    // Every logging rule logs from the chosen level up to the highest level.
                    LogLevel newLevel = LogLevel.FromOrdinal(settings.LoggingLevel.Value);
                    // Changes every rule in the current NLog configuration, not only the rules
                    // that apply to this class.
                    foreach (NLog.Config.LoggingRule rule in LogManager.Configuration.LoggingRules)
                    {
                        // The maximum is Off, so each rule logs from the chosen level up through
                        // Fatal.
                        rule.SetLoggingLevels(newLevel, LogLevel.Off);
                    }
                    // Makes loggers that already exist pick up the changed rule levels.
                    LogManager.ReconfigExistingLoggers();

                    NLog.Logger levelLogger = LogManager.GetCurrentClassLogger();
                    // Written at Fatal so the message passes whatever level was just chosen.
                    levelLogger.Fatal("Log level set to " + newLevel.Name);

                    // The new level takes effect in NLog before it is saved.
                    settingsService.UpdateSettings(settings).Wait();
                    RaisePropertyChanged(nameof(LoggingLevelNumericValue));
                    RaisePropertyChanged(nameof(LoggingLevelTextValue));
                }
            }
        }

        public String LoggingLevelTextValue
        {
            // Converts the numeric level through NLog ordinals, for example 2 gives "Info" and 5
            // gives "Fatal".
            get => LogLevel.FromOrdinal(LoggingLevelNumericValue).ToString();
        }

        /// <summary>
        /// Stored as an int and saved unchanged; no range check is made here.
        /// </summary>
        public int FaceDetailsSortPreference
        {
            get => settings.FaceDetailsSortPreference;
            set
            {
                if (settings.FaceDetailsSortPreference != value)
                {
                    settings.FaceDetailsSortPreference = value;
                    settingsService.UpdateSettings(settings).Wait();
                    RaisePropertyChanged(nameof(FaceDetailsSortPreference));
                }
            }
        }

        /// <summary>
        /// Same handling as FaceDetailsSortPreference, for the photo details list.
        /// </summary>
        public int PhotoDetailsSortPreference
        {
            get => settings.PhotoDetailsSortPreference;
            set
            {
                if (settings.PhotoDetailsSortPreference != value)
                {
                    settings.PhotoDetailsSortPreference = value;
                    settingsService.UpdateSettings(settings).Wait();
                    RaisePropertyChanged(nameof(PhotoDetailsSortPreference));
                }
            }
        }

        #endregion

        #region Regenerate  (2.0)
        IMvxCommand regenerateClustersSuggestionsCommand;
        public IMvxCommand RegenerateClustersSuggestionsCommand
        {
            // Checks the face template upgrade state before asking to regenerate clusters and
            // suggestions.
            get => regenerateClustersSuggestionsCommand ??= new MvxCommand(() => RegenerateClustersAndSuggestions());
        }

        IMvxCommand resetNordetiaDataCommand;
        public IMvxCommand ResetNordetiaDataCommand
        {
            // Asks through a dialog view model before erasing all data and restarting.
            get => resetNordetiaDataCommand ??= new MvxCommand(async () => await ResetNordetiaData());
        }

        /// <summary>
        /// Confirms, then queues the job as a single instance so repeated clicks cannot queue
        /// duplicates.
        /// </summary>
        private void RegenerateFaceThumbnails()
        {
            if (dialogService.ConfirmDialogYesNo(
                Nordetia.ViewModels.Resources.Strings.Settings_RegenerateFaceThumbnailsPrompt,
                Nordetia.ViewModels.Resources.Strings.Settings_RegenerateFaceThumbnailsTitle) == DialogResult.No)
                return;

            jobQueue.EnqueueSingleInstance(new RegenerateThumbnailsJob(JobPriority.High));
        }

        private void RegenerateClustersAndSuggestions()
        {
            // Reclustering requires the face template upgrade to have completed;
            // tell the user instead of starting a job that cannot succeed.
            bool upgradeCompleted;
            // The upgrade record is read in a short read-only scope that is closed before any
            // dialog is shown.
            using (DbContextScopeFactory.CreateReadOnly())
            {
                UpgradeSetting upgradeSetting = upgradeSettingsService.Find("UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023");
                // Only the exact value "Completed" counts; a missing record or any other value
                // blocks reclustering.
                upgradeCompleted = upgradeSetting != null && upgradeSetting.Value == "Completed";
            }

            if (!upgradeCompleted)
            {
                dialogService.AlertDialog(Strings.Settings_RegenerateClusters_UpgradeJobNotRun);
                return;
            }

            if (dialogService.ConfirmDialogYesNo(
                    Strings.Settings_RegenerateClustersAndSuggestionsPrompt,
                    Strings.Settings_RegenerateClustersAndSuggestionsTitle) == DialogResult.No)
                return;

            // Single-instance enqueue, like thumbnail regeneration.
            jobQueue.EnqueueSingleInstance(new RegenerateClustersAndSuggestionsJob());
        }

        /// <summary>
        /// Delete all app data and clean up
        /// </summary>
        private async Task ResetNordetiaData()
        {
            // The dialog view model takes true and returns the user's decision; false leaves all
            // data in place.
            bool shouldDelete = await NavigationService.Navigate<ResetDataConfirmDialogViewModel, bool, bool>(true);
            if (shouldDelete)
            {
                // Runs the full data reset through the command manager before telling the user
                // that a restart follows.
                await CommandManager.Execute(new ResetAllDataCommand());
                dialogService.AlertDialog("Data reset completed. SolteNia will now shutdown and restart. Click Ok to continue.");
                // Restarts only after the alert is dismissed, since AlertDialog waits for the
                // user.
                platformServices.RestartSelf(); // No need to check upgrade, restart will just shutdown in any case
            }
        }
        #endregion

        #region Cloud catalog backup

        /// <summary>
        /// On-site catalogue backup is always offered in settings.
        /// </summary>
        public bool IsCloudCatalogBackupAvailable => true;

        /// <summary>
        /// Loaded from system settings in Initialize; the property setter changes it only through
        /// SetProperty.
        /// </summary>
        private bool cloudCatalogBackupEnabled;

        /// <summary>
        /// User's on/off switch. Turning this ON immediately writes a snapshot to the on-site
        /// backup folder, asking for a folder first when none is set.
        /// </summary>
        public bool CloudCatalogBackupEnabled
        {
            // Turning on with no folder first tries to reuse the last backup folder, then falls
            // back to a folder picker.
            get => cloudCatalogBackupEnabled;
            set
            {
                // Only enabling needs a folder; disabling never checks it.
                if (value && string.IsNullOrWhiteSpace(systemSettingsService.GetOnsiteCatalogBackupFolder()))
                {
                    // Enabling without a target is meaningless; force the picker and bail out if the user cancels.
                    if (!TryAssignDefaultOnsiteBackupFolder() && !TryChooseOnsiteBackupFolder())
                    {
                        // The field is still false here, so raising the change puts the checkbox
                        // back to off in the view.
                        RaisePropertyChanged(nameof(CloudCatalogBackupEnabled)); // re-sync checkbox
                        return;
                    }
                }

                // SetProperty returns true only when the value really changed, so repeated
                // assignments do not write snapshots again.
                if (SetProperty(ref cloudCatalogBackupEnabled, value))
                {
                    systemSettingsService.SetCloudCatalogBackupEnabled(value);
                    // The snapshot task is not awaited; it logs its own errors and refreshes the
                    // status when it finishes.
                    if (value)
                        WriteCloudCatalogSnapshotAsync();
                    else
                        RefreshCloudCatalogBackupStatus();
                }
            }
        }

        /// <summary>
        /// Set only by RefreshCloudCatalogBackupStatus, which fills in a day count or the off text.
        /// </summary>
        private string cloudCatalogBackupStatusText;
        public string CloudCatalogBackupStatusText
        {
            get => cloudCatalogBackupStatusText;
            set => SetProperty(ref cloudCatalogBackupStatusText, value);
        }

        /// <summary>
        /// Shows either the no-folder text or the chosen folder path, set by
        /// RefreshCloudCatalogBackupStatus.
        /// </summary>
        private string cloudCatalogBackupFolderText;
        public string CloudCatalogBackupFolderText
        {
            get => cloudCatalogBackupFolderText;
            set => SetProperty(ref cloudCatalogBackupFolderText, value);
        }

        IMvxCommand chooseCloudCatalogBackupFolderCommand;
        public IMvxCommand ChooseCloudCatalogBackupFolderCommand =>
            chooseCloudCatalogBackupFolderCommand ??= new MvxCommand(() =>
            {
                // A new folder with backup on writes a snapshot at once; a cancelled pick or
                // backup off only refreshes the folder and status text.
                if (TryChooseOnsiteBackupFolder() && CloudCatalogBackupEnabled)
                    WriteCloudCatalogSnapshotAsync();
                else
                    RefreshCloudCatalogBackupStatus();
            });

        IMvxCommand backupNordetiaDataCommand;
        public IMvxCommand BackupNordetiaDataCommand
        {
            // Opens the manual backup dialog; the actual backup runs in that view model.
            get => backupNordetiaDataCommand ??= new MvxCommand(async () => await BackupNordetiaData());
        }

        IMvxCommand restoreNordetiaDataCommand;
        public IMvxCommand RestoreNordetiaDataCommand
        {
            get => restoreNordetiaDataCommand ??= new MvxCommand(async () => await RestoreNordetiaDatabase());
        }

        /// <summary>
        /// Awaits navigation only; no settings are changed here.
        /// </summary>
        private async Task BackupNordetiaData()
        {
            await NavigationService.Navigate<DataBackupDialogViewModel>();
        }

        /// <summary>
        /// Opens the restore dialog; the restore itself is handled by that view model.
        /// </summary>
        private async Task RestoreNordetiaDatabase()
        {
            await NavigationService.Navigate<DataRestoreDialogViewModel>();
        }

        /// <summary>
        /// Writes a fresh catalogue snapshot to the chosen on-site folder and, when that succeeds,
        /// reschedules the weekly event seven days out. Used when the checkbox is enabled or a
        /// folder is chosen.
        /// </summary>
        private async Task WriteCloudCatalogSnapshotAsync()
        {
            // Any exception from the service is logged at Warn and swallowed, so callers that do
            // not await cannot see it.
            try
            {
                bool ok = await cloudCatalogBackupService.WriteCatalogSnapshotAsync();
                // The weekly event is moved out only when the service reports a successful write.
                if (ok)
                    RescheduleWeeklyBackupInSevenDays();
            }
            catch (Exception e)
            {
                // Defensive: never let a backup error escape.
                logger.Warn(e, "On-site catalog backup failed");
            }
            // Runs after success, failure or exception so the status line always reflects the
            // latest schedule.
            RefreshCloudCatalogBackupStatus();
        }

        /// <summary>
        /// If a snapshot was written today and the weekly event is missing, due today or overdue,
        /// push the event out by seven days so the weekly backup does not run again right away.
        /// </summary>
        private void EnsureWeeklyBackupIsNotDueTodayAfterRecentRun()
        {
            // Does nothing while backup is off, leaving the schedule as it is.
            if (!cloudCatalogBackupEnabled)
                return;
            DateTime? lastRun = systemSettingsService.GetLastCloudCatalogSnapshotUtc();
            // The last run is stored in UTC and compared as a local date, so only a snapshot
            // written on today's local date counts.
            if (!lastRun.HasValue || lastRun.Value.ToLocalTime().Date != DateTime.Today)
                return;
            DateTime? scheduleDate = null;
            try
            {
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    // Takes the first active backup event; no matching event, or a date today or
                    // earlier, leads to rescheduling below.
                    scheduleDate = scheduledEventsService.GetQueryable()
                        .Where(s => s.EventType == ScheduledEventType.CloudCatalogBackup && s.Active)
                        .Select(s => s.TriggerOnDate)
                        .FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "Unable to read weekly catalog backup schedule");
                // If the schedule cannot be read, it is left unchanged rather than guessed.
                return;
            }
            // Only a date that is still in the future leaves the schedule untouched.
            if (scheduleDate == null || scheduleDate.Value.Date <= DateTime.Today)
                RescheduleWeeklyBackupInSevenDays();
        }

        /// <summary>
        /// Moves the backup event to exactly seven days from now and marks it active; for example a
        /// run Monday at 10:00 becomes the following Monday at 10:00.
        /// </summary>
        private void RescheduleWeeklyBackupInSevenDays()
        {
            try
            {
                using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
                {
                    var scheduledEvent = scheduledEventsService.GetQueryable()
                        .FirstOrDefault(s => s.EventType == ScheduledEventType.CloudCatalogBackup);
                    // Without an existing event nothing is created; this method only moves one.
                    if (scheduledEvent == null)
                        return;   // no weekly event to reschedule
                    scheduledEvent.TriggerOnDate = DateTime.Now.AddDays(7);
                    scheduledEvent.Active = true;
                    scheduledEventsService.Update(scheduledEvent);
                    // Date and active flag are stored together in one scope; a failure is logged
                    // and leaves the old schedule.
                    dbContextScope.SaveChanges();
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "Unable to reschedule weekly catalog backup");
            }
        }

        /// <summary>
        /// Enabling on-site backup requires a folder before the service can write anything. If the last manual backup folder is already present and holds a backup, reuse it so toggling the setting does not open a folder picker unnecessarily.
        /// </summary>
        private bool TryAssignDefaultOnsiteBackupFolder()
        {
            // Starts from the folder of the last manual backup; a missing or blank path means
            // there is nothing to reuse.
            string backupFolder = systemSettingsService.GetLastSystemBackupPath();
            if (string.IsNullOrWhiteSpace(backupFolder) || !Directory.Exists(backupFolder))
                return false;

            // Only reuse folders that contain a SolteNia backup. A stale Backup settings key
            // should not silently redirect later on-site scheduled backups into an unrelated folder.
            bool backupExists = Directory.EnumerateFiles(backupFolder, "SolteNiaBackup_*.bak").Any();
            // A folder without a matching backup file is not reused, and the caller falls back to
            // the folder picker.
            if (!backupExists)
                return false;

            // Persist the reused folder as the scheduled target so the immediate UI refresh and
            // subsequent weekly backups share one source of truth.
            systemSettingsService.SetOnsiteCatalogBackupFolder(backupFolder);
            // True tells the caller a folder is now set, so no picker is opened.
            return true;
        }

        private bool TryChooseOnsiteBackupFolder()
        {
            // The picker starts at the current backup folder when it exists, otherwise at the last
            // manual backup folder.
            string currentFolder = systemSettingsService.GetOnsiteCatalogBackupFolder();
            if (string.IsNullOrWhiteSpace(currentFolder) || !Directory.Exists(currentFolder))
                currentFolder = systemSettingsService.GetLastSystemBackupPath();

            FilePickerDialogResult result = dialogService.FolderPickerDialog(new FolderPickerDialogOptions
            {
                Title = Strings.Settings_CloudCatalogBackup_ChooseFolderTitle,
                InitialDirectory = currentFolder
            });

            // Cancel, or OK with an empty path, keeps the previous folder.
            if (result.DialogResult != DialogResult.OK || string.IsNullOrWhiteSpace(result.SelectedPath))
                return false;

            // A dialog can return a path that disappears before the service validates it; guard before
            // persisting to avoid recording destinations that can never receive scheduled backups.
            if (!Directory.Exists(result.SelectedPath))
                return false;

            // Stored only after the path has passed both checks, so the folder text updates on the
            // next refresh.
            systemSettingsService.SetOnsiteCatalogBackupFolder(result.SelectedPath);
            return true;
        }

        /// <summary>
        /// Updates the folder line first so it is correct even while backup is off.
        /// </summary>
        private void RefreshCloudCatalogBackupStatus()
        {
            string cloudCatalogBackupFolderPath = systemSettingsService.GetOnsiteCatalogBackupFolder();
            CloudCatalogBackupFolderText = string.IsNullOrWhiteSpace(cloudCatalogBackupFolderPath)
                ? Strings.Settings_CloudCatalogBackup_NoFolder
                : string.Format(Strings.Settings_CloudCatalogBackup_Folder, cloudCatalogBackupFolderPath);

            // With backup off, the status only shows the off text and no schedule is read.
            if (!cloudCatalogBackupEnabled)
            {
                CloudCatalogBackupStatusText = Strings.Settings_CloudCatalogBackup_Off;
                return;
            }

            // Read the next scheduled date in a short read-only scope. When no date can be
            // read the status shows 0 days.
            DateTime? nextRunDate = null;
            try
            {
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    // Reads the trigger date of the first active backup event; a read failure is
                    // logged and leaves the date unset.
                    nextRunDate = scheduledEventsService.GetQueryable()
                        .Where(s => s.EventType == ScheduledEventType.CloudCatalogBackup && s.Active)
                        .Select(s => s.TriggerOnDate)
                        .FirstOrDefault();
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "Unable to read next on-site backup schedule");
            }

            int days = 0;
            if (nextRunDate.HasValue)
                days = Math.Max(0, (nextRunDate.Value.Date - DateTime.Today).Days);

            CloudCatalogBackupStatusText = string.Format(
                Strings.Settings_CloudCatalogBackup_Status,
                days);
        }

        #endregion

        #region Upgrade face templates (2.0)

        /// <summary>
        /// Backing field for IsFaceTemplateUpgradeFrameVisible, set only by
        /// RefreshFaceTemplateUpgradeFrameVisibilityAsync.
        /// </summary>
        private bool isFaceTemplateUpgradeFrameVisible;

        /// <summary>
        /// Refreshes whether the face template upgrade frame is shown.
        /// </summary>
        private async Task RefreshFaceTemplateUpgradeFrameVisibilityAsync()
        {
            // The upgrade service decides from the stored upgrade key whether the frame is still
            // needed.
            isFaceTemplateUpgradeFrameVisible = await applicationUpgradeService.IsFaceTemplateUpgradeNeeded("UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023");
            await RaisePropertyChanged(nameof(IsFaceTemplateUpgradeFrameVisible));
        }

        /// <summary>
        /// Order matters: the SDK config is updated and its processes restarted before the upgrade
        /// check runs, and the frame is refreshed last so it hides once the upgrade no longer
        /// applies.
        /// </summary>
        private async void UpgradeFaceTemplate()
        {
            await UpdateSdkConfig();
            await applicationUpgradeService.CheckUpgradeFaceTemplates("UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023");
            await RefreshFaceTemplateUpgradeFrameVisibilityAsync();
        }

        private async Task UpdateSdkConfig()
        {
            // Sets template version 24 on the config read in Initialize and writes it to the user
            // low-level config path.
            lowLevelConfigModel.Detection.DefaultTemplateVersion = 24;
            sdkConfigHandlerService.WriteFile(lowLevelConfigModel, sdkConfigHandlerService.PathToUserLowLevelConfig);

            // The SDK processes are stopped, started and then monitored again so they load the
            // config that was just written.
            await applicationManagerService.StopSdkProcesses();
            await applicationManagerService.StartupSdkProcesses();
            await applicationManagerService.StartMonitoringSdkProcesses();
        }

        #endregion
        #region Library management

        /// <summary>
        /// Works on a copy of the selected items so removing them from Libraries does not disturb
        /// the loops below.
        /// </summary>
        private async Task RemoveLibrary()
        {
            // Get a snapshot of the selected libraries to remove.
            List<LibrarySettingsItemViewModel> selectedLibraries = Libraries.Where(l => l.Selected).ToList();
            // With nothing selected no confirmation is shown.
            if (!selectedLibraries.Any())
                return;

            // Since this could potentially have a profound impact on data and database size,
            // a Yes / No confirmation must be given before we carry out the removal.
            if (dialogService.ConfirmDialogYesNo(Strings.Validation_DeleteLibrary_Confirm, Strings.AppName, DialogIconType.Warning) == DialogResult.Yes)
            {
                // Background jobs are stopped on a worker thread so the UI thread is not blocked
                // while they wind down, and no job can touch the library during removal.
                await Task.Run(async () =>
                {
                    await this.backgroundJobManagerService.Stop();
                });

                // Remove them from the database
                foreach (LibrarySettingsItemViewModel selectedLibrary in selectedLibraries)
                {
                    // Each library gets its own scope: jobs are cancelled, monitoring stops,
                    // images and then the library are removed, and the changes are saved together.
                    using (IDbContextScope dbContextScope = DbContextScopeFactory.Create())
                    {
                        Library removalLibrary = selectedLibrary.Library;

                        await this.jobScheduler.CancelAllJobsForLibrary(removalLibrary);
                        this.libraryMonitorService.StopMonitoringLibrary(removalLibrary.Id);
                        await this.nordetiaImageService.RemoveAllImagesForLibrary(removalLibrary.Id);
                        await this.libraryService.RemoveLibrary(removalLibrary.Id);

                        await dbContextScope.SaveChangesAsync();
                    }
                }

                foreach (LibrarySettingsItemViewModel selectedLibrary in selectedLibraries)
                {
                    // Detaches the selection handler so removed items no longer trigger selection
                    // notifications.
                    selectedLibrary.SelectionChanged -= LibraryViewModel_SelectionChanged;
                }

                // The collection is bound to the view, so it is changed on the main thread.
                InvokeOnMainThread(() => Libraries.RemoveItems(selectedLibraries));
                // The selection state changes once the items are gone, so the dependent flags are
                // re-announced.
                RaiseLibrarySelectionChanged();

                // Background jobs resume only after every selected library has been removed, and a
                // cleanup job is then queued.
                this.backgroundJobManagerService.Start();

                // Enqueue the library cleanup job
                this.jobQueue.EnqueueJob(new LibraryCleanupJob());
            }
        }

        /// <summary>
        /// Picks a folder, validates it, creates the library, lets the user set scan rules,
        /// confirms scan settings and then schedules either a Jalrolia import or a first folder
        /// scan.
        /// </summary>
        private async Task AddLibrary()
        {
            // Clears the previous error before a new pick so the view does not show a stale
            // message.
            SelectedLibraryPathForAdditionValidationError = string.Empty;
            FolderPickerDialogOptions folderPickerOptions = new Core.Services.Platform.FolderPickerDialogOptions
            {
                Title = Strings.AddLibrary_Title,
                // We don't want path to not exist, return null instead
                InitialDirectory = SelectedLibraryPathForAddition is null || !Directory.Exists(SelectedLibraryPathForAddition) ? null : SelectedLibraryPathForAddition
            };
            // Any result other than OK ends the method without changes.
            FilePickerDialogResult result = dialogService.FolderPickerDialog(folderPickerOptions);
            if (result.DialogResult == DialogResult.OK)
            {
                SelectedLibraryPathForAddition = result.SelectedPath;
                // An empty string from the validator means the path is acceptable.
                SelectedLibraryPathForAdditionValidationError = ValidateLibraryPathForAddition(SelectedLibraryPathForAddition);
                if (string.IsNullOrEmpty(SelectedLibraryPathForAdditionValidationError) && !string.IsNullOrEmpty(SelectedLibraryPathForAddition))
                {
                    // Eligibility is checked before the library is created, on the chosen path.
                    bool isEligibleForJalroliaImport = IsLibraryEligibleForJalroliaImport(SelectedLibraryPathForAddition);
                    Library addedLibrary;

                    // Create the library, then let the user set its scan rules with the scan deferred.
                    addedLibrary = await this.libraryService.AddLibrary(SelectedLibraryPathForAddition);
                    // Sets a flag that asks the scan rules dialog not to start a scan; the finally
                    // block clears it even when navigation throws.
                    LibraryScanRulesViewModel.RequestDeferScan();
                    DialogResult scanRulesResult;
                    try
                    {
                        // The dialog takes the new library and returns how it was closed.
                        scanRulesResult = await NavigationService
                            .Navigate<Library, DialogResult>(
                                typeof(LibraryScanRulesViewModel),
                                addedLibrary);
                    }
                    finally
                    {
                        LibraryScanRulesViewModel.ClearDeferScanRequest();
                    }

                    // Cancelling the scan rules dialog drops the new library again.
                    if (scanRulesResult == DialogResult.Cancel)
                    {
                        // Cancel removes the library that was just created, so nothing remains of
                        // the attempt.
                        await this.libraryService.RemoveLibrary(addedLibrary.Id);
                        return;
                    }

                    // Rebuilds the list so the new library appears before the confirmation dialog.
                    BuildLibraryListItems();

                    // Ask the user to confirm the scan settings. When declined, no first scan is run,
                    // the scheduled scan is moved a week out and the library is still monitored.
                    if (!ScanSettingsConfirmation.Confirm(dialogService, settingsService))
                    {
                        logger.Info(
                            $"User cancelled scan settings confirmation for new library '{addedLibrary.Path}'. " +
                            "Initial scan was not started.");

                        // Declining the scan settings moves the library's scheduled scan check to
                        // a week from now instead of running a first scan.
                        jobScheduler.CheckScheduleLibraryJob(addedLibrary, DateTime.Now.AddDays(7));

                        // Keep monitoring active even though the first scan is declined — new files
                        // added to the library should still be detected by directory-change events.
                        libraryMonitorService.StartMonitoringLibrary(addedLibrary);
                        // Resets the picker state so the next add starts without a previous path.
                        SelectedLibraryPathForAddition = null;
                        return;
                    }

                    // Schedule the first scan for this library: offer a Jalrolia import if
                    // eligible, otherwise enqueue the standard full-library scan.
                    bool doJalroliaImport = false;
                    // Only eligible folders get the import question; others go straight to a
                    // normal scan.
                    if (isEligibleForJalroliaImport)
                    {
                        DialogResult dialogResult = dialogService.ConfirmDialogYesNo(
                            Strings.Settings_AddLibrary_ImportJalrolia_Confirm_Message,
                            Strings.Settings_AddLibrary_ImportJalrolia_Confirm_Title);
                        if (dialogResult == DialogResult.Yes)
                            doJalroliaImport = true;
                    }

                    // A Yes answer creates a Jalrolia import job through the scheduler instead of
                    // queuing a folder scan.
                    if (doJalroliaImport)
                    {
                        // The Jalrolia import replaces the initial folder scan. In this branch
                        // no periodic scan check is made here.
                        ScheduledJob jalroliaImportJob = await this.jobScheduler.CreateJalroliaImportJob(addedLibrary);
                    }
                    else
                    {
                        // Scans the entire library, looking for changes or new images
                        FaceScanMode faceScanMode = (FaceScanMode)this.settingsService.GetSettings().DefaultFaceScanMode;
                        // Arguments: library id, the library root as folder, no forced rescan,
                        // normal priority, the stored face scan mode and a user-initiated flag set
                        // to true.
                        jobQueue.EnqueueFolderScan(addedLibrary.Id, addedLibrary.Path, false, JobPriority.Normal, faceScanMode,true);
                        
                        // We need to ensure that a periodic scheduled scanning of the library is present
                        jobScheduler.CheckScheduleLibraryJob(addedLibrary, DateTime.Now);
                    }

                    // Monitor the folder structure of the library and be notified of changes
                    libraryMonitorService.StartMonitoringLibrary(addedLibrary);

                    // Schedule jobs only now that the scan rules outcome is settled.
                    jobScheduler.ScheduleJobs();

                    // Clears the path only after all scheduling calls have been made.
                    SelectedLibraryPathForAddition = null;
                }
            }
        }

        /// <summary>
        /// Keeps a single selection: when one item asks to replace the selection, every other item
        /// is deselected.
        /// </summary>
        private void LibrarySettingsItemViewModel_SelectionReplacement(object sender, EventArgs args)
        {
            LibrarySettingsItemViewModel selector = (LibrarySettingsItemViewModel)sender;
            foreach (LibrarySettingsItemViewModel libraryItem in Libraries)
            {
                if (libraryItem == selector)
                {
                    continue;
                }
                libraryItem.Selected = false;
            }
        }
        #endregion
        #region Events Handling

        /// <summary>
        /// Rebuilds the list whenever the library service reports a removal, while the view is
        /// shown.
        /// </summary>
        private void LibraryService_LibraryRemoved(object sender, EventArgs e)
        {
            BuildLibraryListItems();
        }

        /// <summary>
        /// Rebuilds the list whenever the library service reports an addition, while the view is
        /// shown.
        /// </summary>
        private void LibraryService_LibraryAdded(object sender, EventArgs e)
        {
            BuildLibraryListItems();
        }
        #endregion

        /// <summary>
        /// Detaches the replacement handler from old items before clearing, so cleared items stop
        /// changing the selection of new ones.
        /// </summary>
        private void BuildLibraryListItems()
        {
            // Remove and clean any existing library items
            foreach (LibrarySettingsItemViewModel existingItem in Libraries)
            {
                existingItem.SelectionReplacement -= LibrarySettingsItemViewModel_SelectionReplacement;
            }

            Libraries.Clear();
            // Each library is loaded again in depth by id before an item view model is created for
            // it.
            foreach (Library library in libraryService.GetLibraries())
            {
                // We need to create a library instance that doesn't have ImageFile or NORDETIAImage records
                LibrarySettingsItemViewModel libraryViewModel = CreateLibrarySettingsItemViewModel(libraryService.GetLibraryDeepLoad(library.Id));
                Libraries.Add(libraryViewModel);
            }

            // Announces the collection and then the selection-based flags, since every item in the
            // list has been replaced.
            RaisePropertyChanged(nameof(Libraries));

            RaiseLibrarySelectionChanged();
        }

        /// <summary>
        /// Loads the item through the MvvmCross loader with the library as its parameter and
        /// attaches both selection handlers before returning it.
        /// </summary>
        private LibrarySettingsItemViewModel CreateLibrarySettingsItemViewModel (Library library)
        {
            LibrarySettingsItemViewModel libraryViewModel = mvxViewModelLoader.LoadViewModel(
                new MvxViewModelRequest(typeof(LibrarySettingsItemViewModel)),
                library,
                null, null)
                as LibrarySettingsItemViewModel;
            libraryViewModel.SelectionReplacement += LibrarySettingsItemViewModel_SelectionReplacement;
            libraryViewModel.SelectionChanged += LibraryViewModel_SelectionChanged;


            return libraryViewModel;
        }

        /// <summary>
        /// Checks run in order and the first failure wins: empty path, missing folder, UNC path,
        /// then a path the library service rejects; an empty result means valid.
        /// </summary>
        private string ValidateLibraryPathForAddition(string libraryPath)
        {
            string validationResult = "";

            if (string.IsNullOrEmpty(libraryPath))
            {
                validationResult = Strings.Validation_EmptyFolderPathError;
            }
            else if (!Directory.Exists(libraryPath))
            {
                validationResult = Strings.Validation_InvalidFolderPath;
            }
            else if (IOUtilities.PathIsUNC(libraryPath))
            {
                validationResult = Strings.ImportData_NoUNCPaths;
            }
            else if (!libraryService.PathIsValidLibrary(libraryPath))
            {
                validationResult = Strings.ImportData_Invalid_Library;
            }

            return validationResult;
        }

        /// <summary>
        /// A new import provider is created per check; a return code of 0 means the library can be
        /// imported, any other code means it cannot.
        /// </summary>
        private bool IsLibraryEligibleForJalroliaImport(string libraryPath)
        {
            JalroliaImportProvider importProvider = new JalroliaImportProvider();
            return importProvider.CanImportLibrary(libraryPath) == 0;
        }

        /// <summary>
        /// Loads settings and the metadata snapshot only on first use, fills Libraries only when
        /// empty, rereads the SDK config every time and then syncs the backup state.
        /// </summary>
        public override async Task Initialize()
        {
            if (settings == null)
            {
                settings = settingsService.GetSettings();
            }
            if (metadataSettingsSnapshot == null)
            {
                metadataSettingsSnapshot = CaptureMetadataSettingsSnapshot();
                // Right after capture the snapshot equals settings, so this sets
                // SettingsHaveChanged to false.
                UpdateMetadataSettingsChangedState();
            }
            if (Libraries.Count < 1)
            {
                foreach (Library library in libraryService.GetLibraries())
                {
                    LibrarySettingsItemViewModel libraryViewModel = CreateLibrarySettingsItemViewModel(libraryService.GetLibraryDeepLoad(library.Id));
                    Libraries.Add(libraryViewModel);
                }
                // Announces the list once after all items have been added.
                await RaisePropertyChanged(nameof(Libraries));
            }

            // We must grab this here so that updated values from the ApplicationUpgradeService are used
            lowLevelConfigModel = sdkConfigHandlerService.ReadFile();

            // Assigns the field directly, not through the setter, so loading the state does not
            // trigger a snapshot write or a folder picker.
            cloudCatalogBackupEnabled = systemSettingsService.GetCloudCatalogBackupEnabled();
            await RaisePropertyChanged(nameof(CloudCatalogBackupEnabled));
            // If a snapshot was already written today, keep the weekly backup from being due today.
            EnsureWeeklyBackupIsNotDueTodayAfterRecentRun();
            // Runs after the schedule check so the day count reflects any rescheduling.
            RefreshCloudCatalogBackupStatus();

            // Don't really need a panel on the right hand side when the pane is just made up of one full width setting pane
            await NavigationService.Navigate<EmptyCountPaneViewModel>();
        }

        #region ViewModel lifecycle

        /// <summary>
        /// Attaches library service events each time the view appears; ViewDisappearing detaches
        /// them again.
        /// </summary>
        public override void ViewAppearing()
        {
            // Need to respond when libraries added or removed
            libraryService.LibraryAdded += LibraryService_LibraryAdded;
            libraryService.LibraryRemoved += LibraryService_LibraryRemoved;
            RaisePropertyChanged(nameof(ShowSuggestionAccuracyWarning));

            // Upgrade face templates frame
            int photoCount = 0;
            using (DbContextScopeFactory.CreateReadOnly())
            {
                // Counts image files in a read-only scope; the count is only used for the upgrade
                // time estimate.
                photoCount = imageFileService.GetQueryable().Count();
            }

            // Estimates 720 seconds per 1000 images; for example 1234 images give 888.48, rounded
            // to 888 seconds.
            double seconds = Math.Round(Convert.ToDouble(photoCount) / 1000.0 * 720.0);

            // The estimate is never less than one minute.
            if (seconds < 60)
                seconds = 60;
            // Rounds up to the next whole minute; 888 seconds has a remainder of 48, so 12 are
            // added to give 900.
            double partialMinuteSeconds = seconds % 60.0;
            if (partialMinuteSeconds < 60)
                seconds = seconds + (60.0 - partialMinuteSeconds);

            TimeSpan t = TimeSpan.FromSeconds(seconds);
            // Days and hours appear only when nonzero and minutes always do; 900 seconds gives
            // "15m", 3900 gives "1h:5m".
            string upgradeTime = string.Format((t.Days > 0 ? "{0} day(s) and " : "") +
                                               (t.Hours > 0 ? "{1}h:" : "") +
                                               "{2}m",
                t.Days, t.Hours, t.Minutes);

            UpgradeFaceTemplateText = string.Format(Strings.Settings_UpgradeFaceTemplate_NewVersion_Frame, upgradeTime);

            // Not awaited, so the frame may show or hide after the view is already displayed.
            RefreshFaceTemplateUpgradeFrameVisibilityAsync(); // no biggie if this is updated after UI displayed

            // Keep the backup schedule and status line fresh.
            EnsureWeeklyBackupIsNotDueTodayAfterRecentRun();
            // Refreshes the backup schedule and status each time the view appears.
            RefreshCloudCatalogBackupStatus();
        }

        /// <summary>
        /// Detaches the replacement handler and the library service events, then empties the list.
        /// </summary>
        public override void ViewDisappearing()
        {
            foreach (LibrarySettingsItemViewModel library in Libraries)
            {
                library.SelectionReplacement -= LibrarySettingsItemViewModel_SelectionReplacement;
            }
            libraryService.LibraryAdded -= LibraryService_LibraryAdded;
            libraryService.LibraryRemoved -= LibraryService_LibraryRemoved;
            Libraries.Clear();
        }

        /// <summary>
        /// Any item's selection change re-announces the selection flags.
        /// </summary>
        private void LibraryViewModel_SelectionChanged(object sender, EventArgs e)
        {
            RaiseLibrarySelectionChanged();
        }

        #endregion

        /// <summary>
        /// Raises every property derived from the library selection, including
        /// CanForceWriteMetadata.
        /// </summary>
        private void RaiseLibrarySelectionChanged()
        {
            RaisePropertyChanged(nameof(OneOrMoreLibrarySelected));
            RaisePropertyChanged(nameof(OneLibrarySelected));
            RaisePropertyChanged(nameof(CanForceWriteMetadata));
        }

        /// <summary>
        /// Raises every metadata-related property, since most are gated by ExportImageMetadata and
        /// can change together.
        /// </summary>
        private void NotifyAllMetadataSettingsChanged()
        {
            RaisePropertyChanged(nameof(ExportImageMetadata));
            RaisePropertyChanged(nameof(NonDestructiveMetadataMode));
            RaisePropertyChanged(nameof(SidecarNamingConvention));
            RaisePropertyChanged(nameof(ExportKeywords));
            RaisePropertyChanged(nameof(ExportMicrosoftFaceRegions));
            RaisePropertyChanged(nameof(ExportMWGFaceRegions));
            RaisePropertyChanged(nameof(ExportIPTCFaceRegions));
            RaisePropertyChanged(nameof(ExportGeoCoordinates));
            RaisePropertyChanged(nameof(ExportDateTimeTaken));
            RaisePropertyChanged(nameof(ExportTitle));
            RaisePropertyChanged(nameof(ExportDescription));
            RaisePropertyChanged(nameof(ExportNamesAsKeywords));
            RaisePropertyChanged(nameof(MetadataSettingsVisibility));
            RaisePropertyChanged(nameof(CanForceWriteMetadata));
        }

        /// <summary>
        /// Copies every metadata field, keeping the nullable ones nullable, so a reset restores
        /// unset values as unset.
        /// </summary>
        private MetadataSettingsSnapshot CaptureMetadataSettingsSnapshot()
        {
            return new MetadataSettingsSnapshot
            {
                ExportImageMetadata = settings.ExportImageMetadata,
                NonDestructiveMetadataMode = settings.NonDestructiveMetadataMode,
                SidecarNamingConvention = settings.SidecarNamingConvention,
                ExportKeywords = settings.ExportKeywords,
                ExportNamesAsKeywords = settings.ExportNamesAsKeywords,
                ExportMicrosoftFaceRegions = settings.ExportMicrosoftFaceRegions,
                ExportMWGFaceRegions = settings.ExportMWGFaceRegions,
                ExportIPTCFaceRegions = settings.ExportIPTCFaceRegions,
                ExportGeoCoordinates = settings.ExportGeoCoordinates,
                ExportDateTimeTaken = settings.ExportDateTimeTaken,
                ExportTitle = settings.ExportTitle,
                ExportDescription = settings.ExportDescription
            };
        }

        /// <summary>
        /// Stays false until a snapshot exists, so changes made before Initialize cannot turn it
        /// on.
        /// </summary>
        private void UpdateMetadataSettingsChangedState()
        {
            // True as soon as any metadata field differs from the snapshot, including a change
            // from null to false.
            SettingsHaveChanged = metadataSettingsSnapshot != null && metadataSettingsSnapshot.IsDifferentFrom(settings);
        }

        /// <summary>
        /// With export on, every image is flagged and a low-priority write job is queued; in either
        /// case the current settings become the new baseline.
        /// </summary>
        private async Task UpdateAllMetadata()
        {
            if (settings.ExportImageMetadata)
            {
                await this.nordetiaImageService.FlagAllImagesAsMetadataDirty();
                this.jobQueue.EnqueueJob(new UpdateDirtyImagesMetadataJob(JobPriority.Low));
            }

            // Re-capturing makes SettingsHaveChanged false, so the same changes are not offered
            // twice.
            metadataSettingsSnapshot = CaptureMetadataSettingsSnapshot();
            UpdateMetadataSettingsChangedState();
        }

        /// <summary>
        /// Copies the snapshot back into settings and saves it, awaiting the save instead of
        /// blocking.
        /// </summary>
        private async Task ResetMetadataSettings()
        {
            // Before Initialize there is nothing to restore, so it returns.
            if (metadataSettingsSnapshot == null)
                return;

            metadataSettingsSnapshot.ApplyTo(settings);
            await settingsService.UpdateSettings(settings);
            // The getters for all metadata options now return different values, so every one is
            // re-announced before the flag is recomputed as false.
            NotifyAllMetadataSettingsChanged();
            UpdateMetadataSettingsChangedState();
        }

        /// <summary>
        /// Holds the metadata fields with the same nullability as Settings, so applying and
        /// comparing copy null, true and false without change.
        /// </summary>
        private sealed class MetadataSettingsSnapshot
        {
            public bool ExportImageMetadata { get; set; }
            public bool? NonDestructiveMetadataMode { get; set; }
            public int? SidecarNamingConvention { get; set; }
            public bool? ExportKeywords { get; set; }
            public bool ExportNamesAsKeywords { get; set; }
            public bool? ExportMicrosoftFaceRegions { get; set; }
            public bool? ExportMWGFaceRegions { get; set; }
            public bool? ExportIPTCFaceRegions { get; set; }
            public bool? ExportGeoCoordinates { get; set; }
            public bool? ExportDateTimeTaken { get; set; }
            public bool? ExportTitle { get; set; }
            public bool? ExportDescription { get; set; }

            /// <summary>
            /// Overwrites all twelve metadata fields; any other setting is left untouched.
            /// </summary>
            public void ApplyTo(Settings settings)
            {
                settings.ExportImageMetadata = ExportImageMetadata;
                settings.NonDestructiveMetadataMode = NonDestructiveMetadataMode;
                settings.SidecarNamingConvention = SidecarNamingConvention;
                settings.ExportKeywords = ExportKeywords;
                settings.ExportNamesAsKeywords = ExportNamesAsKeywords;
                settings.ExportMicrosoftFaceRegions = ExportMicrosoftFaceRegions;
                settings.ExportMWGFaceRegions = ExportMWGFaceRegions;
                settings.ExportIPTCFaceRegions = ExportIPTCFaceRegions;
                settings.ExportGeoCoordinates = ExportGeoCoordinates;
                settings.ExportDateTimeTaken = ExportDateTimeTaken;
                settings.ExportTitle = ExportTitle;
                settings.ExportDescription = ExportDescription;
            }

            /// <summary>
            /// Uses lifted nullable comparisons, so a stored null and a snapshot false count as
            /// different.
            /// </summary>
            public bool IsDifferentFrom(Settings settings)
            {
                return settings.ExportImageMetadata != ExportImageMetadata ||
                    settings.NonDestructiveMetadataMode != NonDestructiveMetadataMode ||
                    settings.SidecarNamingConvention != SidecarNamingConvention ||
                    settings.ExportKeywords != ExportKeywords ||
                    settings.ExportNamesAsKeywords != ExportNamesAsKeywords ||
                    settings.ExportMicrosoftFaceRegions != ExportMicrosoftFaceRegions ||
                    settings.ExportMWGFaceRegions != ExportMWGFaceRegions ||
                    settings.ExportIPTCFaceRegions != ExportIPTCFaceRegions ||
                    settings.ExportGeoCoordinates != ExportGeoCoordinates ||
                    settings.ExportDateTimeTaken != ExportDateTimeTaken ||
                    settings.ExportTitle != ExportTitle ||
                    settings.ExportDescription != ExportDescription;
            }
        }
    }
}
