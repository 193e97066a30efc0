using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EntityFrameworkCore.DbContextScope;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Import;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Sdk;
using Nordetia.Repository.Models;
using Nordetia.Core;
using Nordetia.Core.Commands.Special;
using Nordetia.ViewModels.Dialogs;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using NLog;
using NLog.Config;
using Xamarin.Essentials;
using Nordetia.Core.Services;

namespace Nordetia.ViewModels
{
	/// <summary>
	///     Settings view-model.
	/// </summary>
	public class SettingsViewModel : WorkspaceViewModel
	{
		private readonly ISettingsService settingsService;
		private readonly IMvxViewModelLoader mvxViewModelLoader;
		private readonly IJobScheduler jobScheduler;
		private readonly ILibraryService libraryService;
		private readonly ILibraryMonitorService libraryMonitorService;
		private readonly IDialogService dialogService;
		private readonly INordetiaImageService nordetiaImageService;
		private readonly IJobQueue jobQueue;
		private readonly IBackgroundJobManagerService backgroundJobManagerService;
		private readonly IAppExecutionParametersService appExecutionParametersService;
		private readonly ILicenseManagerService licenseManagerService;
		private readonly IFaceRecognitionApi _faceRecognitionApi;
		private readonly IPlatformServices _platformServices;
		private readonly IPlatformRegistryService _platformRegistryService;
		private readonly IUpgradeSettingsService _upgradeSettingsService;
		private readonly IApplicationUpgradeService _applicationUpgradeService;
		private readonly IApplicationManagerService _applicationManagerService;
		private readonly ISdkConfigHandlerService _sdkConfigHandlerService;
		private readonly IImageFileService _imageFileService;
		private string _updateFaceTemplateText;
		private string _selectedLibraryPathForAdditionValidationError;
		private string _selectedLibraryPathForAddition = "";
		private bool settingsHaveChanged;
		private MvxCommand updateAllMetadataCommand;
		private MvxCommand removeLibraryCommand;
		private MvxCommand addLibraryCommand;
		private IMvxCommand openImportDialogCommand;
		private IMvxCommand setLibraryRulesCommand;
		private IMvxCommand upgradeFaceTemplateCommand;
		private IMvxCommand regenerateFaceThumbnailsCommand;
		private IMvxCommand regenerateClustersSuggestionsCommand;
		private IMvxCommand resetNordetiaDataCommand;
		private IMvxCommand backupNordetiaDataCommand;
		private IMvxCommand restoreNordetiaDataCommand;
		private readonly MvxObservableCollection<LibrarySettingsItemViewModel> libraries = new MvxObservableCollection<LibrarySettingsItemViewModel>();

		/// <summary>
		///     The settings that the view-model is bound to.
		/// </summary>
		private Settings settings;

		/// <summary>
		///     The low level configuration.
		/// </summary>
		private LowLevelConfigModel lowLevelConfig;

		/// <summary>
		///     Construct a new object.
		/// </summary>
		/// <param name="settingsService"></param>
		/// <param name="mvxViewModelLoader"></param>
		/// <param name="jobScheduler"></param>
		/// <param name="libraryService"></param>
		/// <param name="libraryMonitorService"></param>
		/// <param name="dialogService"></param>
		/// <param name="nordetiaImageService"></param>
		/// <param name="jobQueue"></param>
		/// <param name="backgroundJobManagerService"></param>
		/// <param name="appExecutionParametersService"></param>
		/// <param name="licenseManagerService"></param>
		/// <param name="faceRecognitionApi"></param>
		/// <param name="platformServices"></param>
		/// <param name="platformRegistryService"></param>
		/// <param name="upgradeSettingsService"></param>
		/// <param name="applicationUpgradeService"></param>
		/// <param name="applicationManagerService"></param>
		/// <param name="sdkConfigHandlerService"></param>
		/// <param name="imageFileService"></param>
		public SettingsViewModel(ISettingsService settingsService, IMvxViewModelLoader mvxViewModelLoader,
			IJobScheduler jobScheduler, ILibraryService libraryService, ILibraryMonitorService libraryMonitorService,
			IJobQueue jobQueue,
			IDialogService dialogService, INordetiaImageService nordetiaImageService,
			IBackgroundJobManagerService backgroundJobManagerService, IAppExecutionParametersService appExecutionParametersService, ILicenseManagerService licenseManagerService,
			IFaceRecognitionApi faceRecognitionApi,
			IPlatformServices platformServices, IPlatformRegistryService platformRegistryService,
			IUpgradeSettingsService upgradeSettingsService,
			IApplicationUpgradeService applicationUpgradeService,
			IApplicationManagerService applicationManagerService, ISdkConfigHandlerService sdkConfigHandlerService, IImageFileService imageFileService)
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
			// The top navigation view-model type is set here, before any navigation occurs.
			this.topNavViewModelType = typeof(CommonTopNavViewModel);
			this.appExecutionParametersService = appExecutionParametersService;
			this.licenseManagerService = licenseManagerService;
			this._faceRecognitionApi = faceRecognitionApi;
			this._platformServices = platformServices;
			this._platformRegistryService = platformRegistryService;
			this._upgradeSettingsService = upgradeSettingsService;
			this._applicationUpgradeService = applicationUpgradeService;
			this._applicationManagerService = applicationManagerService;
			this._sdkConfigHandlerService = sdkConfigHandlerService;
			this._imageFileService = imageFileService;

			this.Title = Resources.Strings.Settings_Title;
			
		}

		/// <summary>
		///     Indicates whether or not exporting image metadata is supported.
		///     This is determined by the current license.
		/// </summary>
		public bool IsMetadataExportSupported
		{
			get
			{
				// Metadata export is gated by the license. ExportImageMetadata is ANDed with this
				// value, so every export flag reads as false without it.
				return this.licenseManagerService.IsFeatureSupported(SupportedFeature.ExportMetadata);
			}
		}

		/// <summary>
		///     Indicates whether one or more library is selected in the list.
		/// </summary>
		public bool OneOrMoreLibrarySelected
		{
			get
			{
				// Both selection flags are computed on each read, so
				// OnLibrarySelectionPropertyChange must be raised whenever any item's selection
				// changes.
				return this.Libraries.Where(l => l.Selected).Count() >= 1;
			}
		}

		/// <summary>
		///     Indicates whether one li selected in the list.
		/// </summary>
		public bool OneLibrarySelected
		{
			get
			{
				return this.Libraries.Where(l => l.Selected).Count() == 1;
			}
		}

		/// <summary>
		///     Whether or names are exported as image keyword metadata.
		/// </summary>
		public bool ExportKeywords
		{
			// Each export flag reads as false while metadata export is off or unlicensed. The
			// nullable flag's Value is read only when export is on, because the && short-circuits;
			// a null flag at that point throws.
			get => this.ExportImageMetadata && this.settings.ExportKeywords.Value;
			set
			{
				if (this.settings.ExportKeywords != value)
				{
					this.settings.ExportKeywords = value;
					// Every setter persists synchronously by blocking on the save, so the stored
					// settings match the UI before the setter returns.
					this.settingsService.UpdateSettings(this.settings).Wait();
					this.SettingsHaveChanged = true;
					RaisePropertyChanged(nameof(this.ExportKeywords));
				}
			}
		}

		/// <summary>
		///     Whether or names are exported as Microsoft face region metadata.
		/// </summary>
		public bool ExportMicrosoftFaceRegions
		{
			get => this.ExportImageMetadata && this.settings.ExportMicrosoftFaceRegions.Value;
			set
			{
				if (this.settings.ExportMicrosoftFaceRegions != value)
				{
					this.settings.ExportMicrosoftFaceRegions = value;
					this.settingsService.UpdateSettings(this.settings).Wait();
					this.SettingsHaveChanged = true;
					RaisePropertyChanged(nameof(this.ExportMicrosoftFaceRegions));
				}
			}
		}

		/// <summary>
		///     Whether or names are exported as Metadata Working Group face region metadata.
		/// </summary>
		public bool ExportMWGFaceRegions
		{
			get => this.ExportImageMetadata && this.settings.ExportMWGFaceRegions.Value;
			set
			{
				if (this.settings.ExportMWGFaceRegions != value)
				{
					this.settings.ExportMWGFaceRegions = value;
					this.settingsService.UpdateSettings(this.settings).Wait();
					this.SettingsHaveChanged = true;
					RaisePropertyChanged(nameof(this.ExportMWGFaceRegions));
				}
			}
		}

		/// <summary>
		///     Whether or names are exported as geo coordinates metadata.
		/// </summary>
		public bool ExportGeoCoordinates
		{
			get => this.ExportImageMetadata && this.settings.ExportGeoCoordinates.Value;
			set
			{
				if (this.settings.ExportGeoCoordinates != value)
				{
					this.settings.ExportGeoCoordinates = value;
					this.settingsService.UpdateSettings(this.settings).Wait();
					this.SettingsHaveChanged = true;
					RaisePropertyChanged(nameof(this.ExportGeoCoordinates));
				}
			}
		}

		/// <summary>
		///     Whether or names are exported as date time taken metadata.
		/// </summary>
		public bool ExportDateTimeTaken
		{
			get => this.ExportImageMetadata && this.settings.ExportDateTimeTaken.Value;
			set
			{
				if (this.settings.ExportDateTimeTaken != value)
				{
					this.settings.ExportDateTimeTaken = value;
					this.settingsService.UpdateSettings(this.settings).Wait();
					this.SettingsHaveChanged = true;
					RaisePropertyChanged(nameof(this.ExportDateTimeTaken));
				}
			}
		}

		/// <summary>
		///     Whether or not to export the image metadata title element.
		/// </summary>
		public bool ExportTitle
		{
			get => this.ExportImageMetadata && this.settings.ExportTitle.Value;
			set
			{
				if (this.settings.ExportTitle != value)
				{
					this.settings.ExportTitle = value;
					this.settingsService.UpdateSettings(this.settings).Wait();
					this.SettingsHaveChanged = true;
					RaisePropertyChanged(nameof(this.ExportTitle));
				}
			}
		}

		/// <summary>
		///     Whether or not to export the image metadata description element.
		/// </summary>
		public bool ExportDescription
		{
			get => this.ExportImageMetadata && this.settings.ExportDescription.Value;
			set
			{
				if (this.settings.ExportDescription != value)
				{
					this.settings.ExportDescription = value;
					this.settingsService.UpdateSettings(this.settings).Wait();
					this.SettingsHaveChanged = true;
					RaisePropertyChanged(nameof(this.ExportDescription));
				}
			}
		}

		/// <summary>
		/// This is recomputed through OnExportMetadataPropertyChange whenever export is toggled.
		/// </summary>
		public Visibility MetadataSettingsVisibility => this.ExportImageMetadata ? Visibility.Visible : Visibility.Collapsed;

		/// <summary>
		///     Indicates whether or not the suggestion accuracy warning should be shown.
		/// </summary>
		public bool ShowSuggestionAccuracyWarning => NordetiaDataProvider.Faces.Count > 100000;

		/// <summary>
		///     Indicates whether adding a new library is supported.
		/// </summary>
		public bool IsAddLibraryFeatureSupported => this.licenseManagerService.IsFeatureSupported(SupportedFeature.AddLibrary);

		/// <summary>
		///     Whether or not to show the face template upgrade frame
		/// </summary>
		public bool IsFaceTemplateUpgradeFrameVisible => this._applicationUpgradeService.IsFaceTemplateUpgradeNeeded(UpgradeSetting.Identifiers.FaceTemplateVersion).Result;

		/// <summary>
		///     Display text for the face template upgrade frame.
		/// </summary>
		public string UpgradeFaceTemplateText
		{
			get => this._updateFaceTemplateText;
			set
			{
				this._updateFaceTemplateText = value;
				RaisePropertyChanged(nameof(UpgradeFaceTemplateText));
			}
		}

		/// <summary>
		///     Current validation error message for <see cref="SelectedLibraryPathForAddition"/>
		/// </summary>
		public string SelectedLibraryPathForAdditionValidationError
		{
			get => _selectedLibraryPathForAdditionValidationError;
			private set
			{
				SetProperty(ref _selectedLibraryPathForAdditionValidationError, value);
			}
		}

		/// <summary>
		///     Current selected path for new library addition.
		/// </summary>
		public string SelectedLibraryPathForAddition
		{
			get => _selectedLibraryPathForAddition;
			private set
			{
				// The setter raises no change notification, so the view does not see updates to
				// this path.
				_selectedLibraryPathForAddition = value;
			}
		}

		/// <summary>
		///     Indicates whether or not any of the settings have changed.
		/// </summary>
		public bool SettingsHaveChanged
		{
			get => settingsHaveChanged;
			set
			{
				settingsHaveChanged = value;
				RaisePropertyChanged(nameof(this.SettingsHaveChanged));
			}
		}

		/// <summary>
		///     Command that applies the metadata export settings to all images.
		/// </summary>
		public MvxCommand UpdateAllMetadataCommand => this.updateAllMetadataCommand ?? (this.updateAllMetadataCommand = new MvxCommand(this.UpdateAllMetadataCommand_ExecuteAsync));

		/// <summary>
		///     Command that removes the selected libraries.
		/// </summary>
		public MvxCommand RemoveLibraryCommand => this.removeLibraryCommand ?? (this.removeLibraryCommand = new MvxCommand(this.RemoveLibraryCommand_Execute));

		/// <summary>
		///     Command that initiates a new library to be added.
		/// </summary>
		public MvxCommand AddLibraryCommand => this.addLibraryCommand ?? (this.addLibraryCommand = new MvxCommand(this.AddLibraryCommand_Execute));

		/// <summary>
		///     Command that opens the library import dialog.
		/// </summary>
		public IMvxCommand OpenImportDialogCommand => this.openImportDialogCommand ?? (this.openImportDialogCommand =
			new MvxCommand(this.OpenImportDialogCommand_Execute));

		/// <summary>
		/// Commands are created on first access and cached, so bindings always get the same
		/// instance.
		/// </summary>
		public IMvxCommand SetLibraryRulesCommand => this.setLibraryRulesCommand ?? (this.setLibraryRulesCommand = new MvxCommand(this.SetLibraryRulesCommand_Execute));

		public IMvxCommand UpgradeFaceTemplateCommand => this.upgradeFaceTemplateCommand ?? (this.upgradeFaceTemplateCommand = new MvxCommand(this.UpgradeFaceTemplateCommand_Execute));

		/// <summary>
		///     Command that regenerates all face thumbnails.
		/// </summary>
		public IMvxCommand RegenerateFaceThumbnailsCommand => this.regenerateFaceThumbnailsCommand ?? (this.regenerateFaceThumbnailsCommand = new MvxCommand(this.RegenerateFaceThumbnailsCommand_Execute));

		public IMvxCommand RegenerateClustersSuggestionsCommand => this.regenerateClustersSuggestionsCommand ?? (this.regenerateClustersSuggestionsCommand = new MvxCommand(this.RegenerateClustersSuggestionsCommand_Execute));

		/// <summary>
		///     Command that resets all NORDETIA user data.
		/// </summary>
		public IMvxCommand ResetNordetiaDataCommand => this.resetNordetiaDataCommand ?? (this.resetNordetiaDataCommand = new MvxCommand(this.ResetNordetiaDataCommand_Execute));

		/// <summary>
		///     Command that backs up all NORDETIA user data.
		/// </summary>
		public IMvxCommand BackupNordetiaDataCommand => this.backupNordetiaDataCommand ?? (this.backupNordetiaDataCommand = new MvxCommand(this.BackupNordetiaDataCommand_Execute));

		/// <summary>
		///     Command that restores all NORDETIA user data.
		/// </summary>
		public IMvxCommand RestoreNordetiaDataCommand => this.restoreNordetiaDataCommand ?? (this.restoreNordetiaDataCommand = new MvxCommand(this.RestoreNordetiaDataCommand_Execute));


		/// <summary>
		///     The list of libraries.
		/// </summary>
		public MvxObservableCollection<LibrarySettingsItemViewModel> Libraries => this.libraries;

		/// <summary>
		///     The minimum option number for the face recognition drop-down.
		/// </summary>
		public static int MinFaceWidthMin => 20;

		/// <summary>
		///     The maximum option number for the face recognition drop-down.
		/// </summary>
		public static int MinFaceWidthMax => 220;

		/// <summary>
		///     The minimum face width pixels string.
		/// </summary>
		public string MinFaceWidthPixels => this.MinFaceWidth + Resources.Strings.Settings_MinFaceWidthPixelsSuffix;

		/// <summary>
		///     Gets or sets the minimum face width.
		/// </summary>
		/// <value>
		///     The minimum face width.
		/// </value>
		public int MinFaceWidth
		{
			get => this.settings.MinFaceWidthSetting;
			set
			{
				if (this.settings.MinFaceWidthSetting != value)
				{
					// The change check compares the raw incoming value, and out-of-range values
					// are clamped before storing. For example, 250 is stored as 220 and 10 as 20.
					// The same pattern is used by the width, accuracy and CPU setters.
					if (value < SettingsViewModel.MinFaceWidthMin)
					{
						this.settings.MinFaceWidthSetting = SettingsViewModel.MinFaceWidthMin;
					}
					else if (value > SettingsViewModel.MinFaceWidthMax)
					{
						this.settings.MinFaceWidthSetting = SettingsViewModel.MinFaceWidthMax;
					}
					else
					{
						this.settings.MinFaceWidthSetting = value;
					}

					this.settingsService.UpdateSettings(this.settings).Wait();
					this.RaisePropertyChanged(nameof(this.MinFaceWidth));
					this.RaisePropertyChanged(nameof(this.MinFaceWidthPixels));
				}
			}
		}

		/// <summary>
		///     The minimum option number for the face thumbnail width drop-down.
		/// </summary>
		public static int FaceThumbnailWidthMin => 50;

		/// <summary>
		///     The maximum option number for the face thumbnail width drop-down.
		/// </summary>
		public static int FaceThumbnailWidthMax => 150;

		/// <summary>
		///     The minimum face width pixels string.
		/// </summary>
		public string FaceThumbnailWidthPercentage => this.FaceThumbnailWidth + Resources.Strings.Settings_FaceThumbnailWidthSuffix;

		/// <summary>
		///     Gets or sets the face thumbnail width.
		/// </summary>
		/// <value>
		///     The face thumbnail width.
		/// </value>
		public int FaceThumbnailWidth
		{
			get => this.settings.FaceThumbnailWidthSetting;
			set
			{
				if (this.settings.FaceThumbnailWidthSetting != value)
				{
					if (value < SettingsViewModel.FaceThumbnailWidthMin)
					{
						this.settings.FaceThumbnailWidthSetting = SettingsViewModel.FaceThumbnailWidthMin;
					}
					else if (value > SettingsViewModel.FaceThumbnailWidthMax)
					{
						this.settings.FaceThumbnailWidthSetting = SettingsViewModel.FaceThumbnailWidthMax;
					}
					else
					{
						this.settings.FaceThumbnailWidthSetting = value;
					}

					this.settingsService.UpdateSettings(this.settings).Wait();
					// Height is derived as the incoming width plus 50, so 100 gives 150 and 50
					// gives 100. Until a width is set here, the height stays at its initial 200.
					// It has no change notification of its own, so it is raised explicitly below.
					this.FaceThumbnailHeight = value + 50;
					this.RaisePropertyChanged(nameof(this.FaceThumbnailWidth));
					this.RaisePropertyChanged(nameof(this.FaceThumbnailWidthPercentage));
					this.RaisePropertyChanged(nameof(this.FaceThumbnailHeight));
				}
			}
		}

		/// <summary>
		///     The higher side of the face thumbnail's dimensions.
		///     <remarks>
		///         Height is based on the width. If width = 100%, height = 150%.
		///         If width = 50%, height = 100%.
		///     </remarks>
		/// </summary>
		public int FaceThumbnailHeight { get; set; } = 200;

		/// <summary>
		///     The minimum option number for face recognition accuracy.
		/// </summary>
		public static int FaceRecognitionAccuracyMin => 30;

		/// <summary>
		///     The maximum option number for face recognition accuracy.
		/// </summary>
		public static int FaceRecognitionAccuracyMax => 50;

		/// <summary>
		///     Gets or sets the face recognition accuracy.
		/// </summary>
		/// <value>
		///     The face recognition accuracy.
		/// </value>
		public int FaceRecognitionAccuracy
		{
			get => this.settings.FaceLocateSetting;
			set
			{
				if (this.settings.FaceLocateSetting != value)
				{
					if (value < SettingsViewModel.FaceRecognitionAccuracyMin)
					{
						this.settings.FaceLocateSetting = SettingsViewModel.FaceRecognitionAccuracyMin;
					}
					else if (value > SettingsViewModel.FaceRecognitionAccuracyMax)
					{
						this.settings.FaceLocateSetting = SettingsViewModel.FaceRecognitionAccuracyMax;
					}
					else
					{
						this.settings.FaceLocateSetting = value;
					}

					this.settingsService.UpdateSettings(this.settings).Wait();
					// The face recognition API takes a tenth of the stored value, so the range
					// 30..50 becomes a threshold of 3.0..5.0 (40 becomes 4.0f). The clamped stored
					// value is used here, not the incoming one, and it is persisted before the API
					// is told.
					this._faceRecognitionApi.SetThreshold((float)((float)this.settings.FaceLocateSetting / 10f));
					this.RaisePropertyChanged(nameof(this.FaceRecognitionAccuracy));
				}
			}
		}

		/// <summary>
		///     The minimum option number for CPU throttle factor.
		/// </summary>
		public static int CpuMin => 1;

		/// <summary>
		///     The maximum option number for CPU throttle factor.
		/// </summary>
		public static int CpuMax => 10;

		/// <summary>
		///     Gets or sets the CPU throttle factor.
		/// </summary>
		/// <value>
		///     The Cpu throttle factor.
		/// </value>
		public int CpuThrottleFactor
		{
			get => this.settings.CpuThrottlingFactor;
			set
			{
				if (this.settings.CpuThrottlingFactor != value)
				{
					if (value < SettingsViewModel.CpuMin)
					{
						this.settings.CpuThrottlingFactor = SettingsViewModel.CpuMin;
					}
					else if (value > SettingsViewModel.CpuMax)
					{
						this.settings.CpuThrottlingFactor = SettingsViewModel.CpuMax;
					}
					else
					{
						this.settings.CpuThrottlingFactor = value;
					}

					this.settingsService.UpdateSettings(this.settings).Wait();
					this.RaisePropertyChanged(nameof(this.CpuThrottleFactor));
				}
			}
		}

		/// <summary>
		///     Whether or not to run NORDETIA when the system starts-up.
		/// </summary>
		public bool RunNordetiaOnStartup
		{
			get => this.settings.RunNordetiaOnSystemStartup;
			set
			{
				if (this.settings.RunNordetiaOnSystemStartup != value)
				{
					this.settings.RunNordetiaOnSystemStartup = value;
					// The startup registration is applied to the system before the setting is
					// saved.
					this.appExecutionParametersService.SetRunOnStartup(this.settings.RunNordetiaOnSystemStartup);
					this.settingsService.UpdateSettings(this.settings).Wait();
					this.RaisePropertyChanged(nameof(this.RunNordetiaOnStartup));
				}
			}
		}

		public bool SetDarkMode
		{
			get => this._platformServices.GetPreferredAppThemeMode() == AppTheme.Dark;
			set
			{
				// The theme choice is stored in the registry as "dark" or "light". The getter
				// reads it back through the platform services, and ApplyPreferredThemeMode then
				// applies it to the running app.
				if(value) this._platformRegistryService.WriteString(RegistryLocation.CurrentUser, WindowsRegistryKeys.THE_TOOBOX_REGISTRY_VALUE_NAME, "dark");
				else this._platformRegistryService.WriteString(RegistryLocation.CurrentUser, WindowsRegistryKeys.THE_TOOBOX_REGISTRY_VALUE_NAME, "light");
				RaisePropertyChanged(nameof(this.SetDarkMode));
				this._platformServices.ApplyPreferredThemeMode();
			}
		}
		
		/// <summary>
		///     Whether or not to export image metadata.
		/// </summary>
		public bool ExportImageMetadata
		{
			get => this.settings.ExportImageMetadata && this.IsMetadataExportSupported;
			set
			{
				if (this.settings.ExportImageMetadata != value)
				{
					// Confirmation is asked only when export is being turned on. Answering No
					// returns before anything is stored or any property is raised.
					if (value && this.dialogService.ConfirmDialogYesNo(
							Resources.Strings
								.Settings_ExportImageMetadata_Prompt,
							Resources.Strings.Settings_ExportImageMetadata_Prompt_Title) == DialogResult.No)
					{
						return;
					}

					this.settings.ExportImageMetadata = value;
					this.settingsService.UpdateSettings(this.settings).Wait();

					if (this.settings.ExportImageMetadata)
					{
						// Turning export on queues a low-priority job for images already flagged
						// dirty. ApplySettings is what flags all images.
						this.jobQueue.EnqueueJob(new UpdateDirtyImagesMetadataJob(JobPriority.Low));
					}

					// All export flags depend on this one in their getters, so they are all
					// re-raised together.
					this.OnExportMetadataPropertyChange();
				}
			}
		}

		/// <summary>
		///     Whether or not names are exported as metadata.
		/// </summary>
		public bool ExportNamesAsKeywords
		{
			get => this.ExportImageMetadata && this.settings.ExportNamesAsKeywords;
			set
			{
				if (this.settings.ExportNamesAsKeywords != value)
				{
					this.settings.ExportNamesAsKeywords = value;
					this.settingsService.UpdateSettings(this.settings).Wait();

					this.RaisePropertyChanged(nameof(this.ExportNamesAsKeywords));
					this.SettingsHaveChanged = true;
				}
			}
		}

		/// <summary>
		///     The minimum logging level.
		/// </summary>
		public static int LogLevelMin => SettingsService.LOG_LEVEL_MIN;

		/// <summary>
		///     The maximum logging level.
		/// </summary>
		public static int LogLevelMax => SettingsService.LOG_LEVEL_MAX;

		/// <summary>
		///     The logging level setting.
		/// </summary>
		public int LoggingLevelNumericValue
		{
			// A null level reads as LogLevelMin, so the drop-down always has a value.
			get => this.settings.LoggingLevel.HasValue ? this.settings.LoggingLevel.GetValueOrDefault() : SettingsViewModel.LogLevelMin;
			set
			{
				if (this.settings.LoggingLevel != value)
				{
					this.settings.LoggingLevel = value;
					LoggingConfiguration c = LogManager.Configuration;
					LogLevel newLogLevel = LogLevel.FromOrdinal(this.settings.LoggingLevel.Value);

					foreach (LoggingRule rule in c.LoggingRules)
					{
						// Each rule is enabled from the chosen minimum up to Off, so every level
						// at or above the new one is written.
						rule.SetLoggingLevels(newLogLevel, LogLevel.Off);
					}

					// Loggers created before this change keep their old levels unless they are
					// reconfigured here.
					LogManager.ReconfigExistingLoggers();

					ILogger logger = LogManager.GetCurrentClassLogger();

					// Fatal is used so this line is written at any chosen level below Off.
					logger.Fatal("Logging Level changed to " + newLogLevel.Name);

					this.settingsService.UpdateSettings(this.settings).Wait();

					this.RaisePropertyChanged(nameof(this.LoggingLevelNumericValue));
					this.RaisePropertyChanged(nameof(this.LoggingLevelTextValue));
				}
			}
		}

		/// <summary>
		///     The logging level setting in text.
		/// </summary>
		public string LoggingLevelTextValue => LogLevel.FromOrdinal(this.LoggingLevelNumericValue).ToString();

		/// <inheritdoc />
		public override async Task Initialize()
		{
			// Settings are loaded only once and shared by every property below. Those properties
			// dereference them, so they must not be read before Initialize.
			if (this.settings == null)
			{
				this.settings = this.settingsService.GetSettings();
			}

			// Libraries are loaded only when the list is empty, so a repeated Initialize does not
			// add duplicates.
			if (this.Libraries.Count < 1)
			{
				foreach (Library lib in this.libraryService.GetLibraries())
				{
					var libItem = this.LoadLibraryItemViewModel(this.libraryService.GetLibraryDeepLoad(lib.Id));
					this.Libraries.Add(libItem);
				}

				await this.RaisePropertyChanged(nameof(this.Libraries));
			}

			// The low-level config kept here is what RestartSdkAsync edits and writes back.
			this.lowLevelConfig = this._sdkConfigHandlerService.ReadFile();

			await this.NavigationService.Navigate<EmptyCountPaneViewModel>();
		}

		/// <inheritdoc />
		public override void ViewAppearing()
		{
			// These subscriptions are paired with the removals in ViewDisappearing, so each
			// appearance adds the handlers exactly once.
			this.libraryService.LibraryAdded += this.libraryService_LibraryAdded;
			this.libraryService.LibraryRemoved += this.libraryService_LibraryRemoved;

			this.RaisePropertyChanged("DataBackupCountRetention");

			int days;

			using (this.DbContextScopeFactory.CreateReadOnly())
			{
				// The image file count drives the duration estimate at 720 seconds per 1000
				// images, which is 0.72 s each. For 1234 images that is 888.48, rounded to 888 s.
				days = this._imageFileService.GetQueryable().Count();
			}

			// convert to estimated seconds
			double estimatedTimeInSeconds = Math.Round((Convert.ToDouble(days) / 1000d) * 720d);
			
			// ensure we run for at least one minute
			if (estimatedTimeInSeconds < 60)
			{
				estimatedTimeInSeconds = 60;
			}

			// make sure that we round up any remaining seconds to pad the duration
			var remainder = estimatedTimeInSeconds % 60;
			// A value taken modulo 60 is always below 60, so this branch always runs and pads the
			// estimate up to the next minute boundary. For 888 s the remainder is 48, so 12 s are
			// added and the result is 900 s.
			if (remainder < 60)
			{
				estimatedTimeInSeconds += (60 - remainder);
			}

			// use some formatting fun
			TimeSpan ts = TimeSpan.FromSeconds(estimatedTimeInSeconds);

			// Days and hours appear only when non-zero, and seconds always print as "00" because
			// the estimate is padded to whole minutes. For example, 900 s prints as "15:00" and
			// 5460 s prints as "1h, 31:00".
			string durationString = string.Format((ts.Days > 0 ? "{0} d, " : "") +
				(ts.Hours > 0 ? "{1}h, " : "") + "{2:00}:00", ts.Days, ts.Hours, ts.Minutes);

			UpgradeFaceTemplateText = string.Format(Resources.Strings.Settings_UpgradeFaceTemplate_NewVersion_Frame, durationString);
		}

		/// <inheritdoc /> 
		public override void ViewDisappearing()
		{
			// Items are detached and the list emptied so that closed views do not keep receiving
			// item events.
			foreach (LibrarySettingsItemViewModel libraryItem in this.Libraries)
			{
				libraryItem.SelectionReplacement -= this.libraryItem_SelectionReplacement;
			}

			this.libraryService.LibraryAdded -= this.libraryService_LibraryAdded;
			this.libraryService.LibraryRemoved -= this.libraryService_LibraryRemoved;

			this.Libraries.Clear();
		}

		/// <summary>
		///     Handle an event indicating that one sof the library view-model item selection has changed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void libraryItem_SelectionChanged(object sender, EventArgs e)
		{
			this.OnLibrarySelectionPropertyChange();
		}

		/// <summary>
		///     Raise all property change events that depend on the library selection.
		/// </summary>
		private void OnLibrarySelectionPropertyChange()
		{
			this.RaisePropertyChanged(nameof(this.OneOrMoreLibrarySelected));
			this.RaisePropertyChanged(nameof(this.OneLibrarySelected));
		}

		/// <summary>
		///     Raise all property change events that affect the export metadata settings.
		/// </summary>
		private void OnExportMetadataPropertyChange()
		{
			this.RaisePropertyChanged(nameof(this.ExportImageMetadata));
			this.RaisePropertyChanged(nameof(this.ExportKeywords));
			this.RaisePropertyChanged(nameof(this.ExportMicrosoftFaceRegions));
			this.RaisePropertyChanged(nameof(this.ExportMWGFaceRegions));
			this.RaisePropertyChanged(nameof(this.ExportGeoCoordinates));
			this.RaisePropertyChanged(nameof(this.ExportDateTimeTaken));
			this.RaisePropertyChanged(nameof(this.ExportTitle));
			this.RaisePropertyChanged(nameof(this.ExportDescription));
			this.RaisePropertyChanged(nameof(this.ExportNamesAsKeywords));
			this.RaisePropertyChanged(nameof(this.MetadataSettingsVisibility));
		}

		/// <summary>
		///     Apply the metadata export settings to all images.
		/// </summary>
		private async Task ApplySettings()
		{
			if (this.settings.ExportImageMetadata)
			{
				// All images are flagged dirty before the job is queued, so the job sees the full
				// set. With export off, this call only clears the changed flag.
				await this.nordetiaImageService.FlagAllImagesAsMetadataDirty();
				this.jobQueue.EnqueueJob(new UpdateDirtyImagesMetadataJob(JobPriority.Low));
			}

			this.SettingsHaveChanged = false;
		}

		/// <summary>
		///     Handle an event indicating that a library has been removed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void libraryService_LibraryRemoved(object sender, EventArgs e)
		{
			this.BuildLibraryList();
		}

		/// <summary>
		///     Handle an event indicating that a library has been added.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void libraryService_LibraryAdded(object sender, EventArgs e)
		{
			this.BuildLibraryList();
		}

		/// <summary>
		///     Replace any selected library selections.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void libraryItem_SelectionReplacement(object sender, EventArgs e)
		{
			// The sender must be a library item. All other items are deselected, which keeps at
			// most one library selected through this path.
			LibrarySettingsItemViewModel selectedItem = (LibrarySettingsItemViewModel)sender;

			foreach (LibrarySettingsItemViewModel libraryItem in this.Libraries)
			{
				if (libraryItem == selectedItem)
				{
					continue;
				}

				libraryItem.Selected = false;
			}
		}

		/// <summary>
		///     Build the library list.
		/// </summary>
		private void BuildLibraryList()
		{
			// Old items are detached before the list is cleared, so they cannot trigger selection
			// replacement on a list they are no longer in.
			foreach (LibrarySettingsItemViewModel libraryItemxx in this.Libraries)
			{
				libraryItemxx.SelectionReplacement -= this.libraryItem_SelectionReplacement;
			}

			this.Libraries.Clear();

			List<Library> l = this.libraryService.GetLibraries();
			foreach (Library lib in l)
			{
				var libItem = this.LoadLibraryItemViewModel(this.libraryService.GetLibraryDeepLoad(lib.Id));
				this.Libraries.Add(libItem);
			}

			this.RaisePropertyChanged(nameof(this.Libraries));
			// Rebuilt items replace the old ones, so the selection-dependent flags are recomputed.
			this.OnLibrarySelectionPropertyChange();
		}

		/// <summary>
		///     Load a view-model of type <see cref="LibrarySettingsItemViewModel" />
		///     initialized with a specific <see cref="Library" />.
		/// </summary>
		/// <param name="library"></param>
		/// <returns>A new view-model.</returns>
		private LibrarySettingsItemViewModel LoadLibraryItemViewModel(Library library)
		{
			// Every item created here is wired to both selection events. Each removal path must
			// detach them again.
			var libraryItem = this.mvxViewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(
				typeof(LibrarySettingsItemViewModel)), library, null, null) as LibrarySettingsItemViewModel;
			libraryItem.SelectionReplacement += this.libraryItem_SelectionReplacement;
			libraryItem.SelectionChanged += this.libraryItem_SelectionChanged;

			return libraryItem;
		}

		/// <summary>
		///     Instigates the task to check the validity of the selected library path
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private string IsLibraryPathValid(string path)
		{
			// An empty result means the path is valid. Checks run in order (empty, missing folder,
			// UNC path, not a valid library) and the first failure decides the message.
			String result = string.Empty;

			// blank string has no path.
			if (string.IsNullOrEmpty(path))
			{
				result = Resources.Strings.Validation_EmptyFolderPathError;
			}
			else if (!Directory.Exists(path))
			{
				result = Resources.Strings.Validation_InvalidFolderPath;
			}
			else if (IOUtilities.PathIsUNC(path))
			{
				result = Resources.Strings.ImportData_NoUNCPaths;
			}
			else if (!this.libraryService.PathIsValidLibrary(path))
			{
				result = Resources.Strings.ImportData_Invalid_Library;
			}

			return result;
		}

		/// <summary>
		/// Checks that the folder contains a Jalrolia library.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private bool IsJalroliaLibrary(string path)
		{
			JalroliaImportProvider f = new JalroliaImportProvider();
			// Only a Success result counts as a Jalrolia library.
			bool result = (f.CanImportLibrary(path) == JalroliaImportProvider.CanImportResult.Success);
			return result;
		}

		/// <summary>
		///     Remove a library.
		/// </summary>
		private async Task DeleteLibrariesAsync()
		{
			List<LibrarySettingsItemViewModel> selectedItems = this.Libraries.Where(l => l.Selected == true).ToList();

			if (selectedItems.Any())
			{
				DialogResult r = this.dialogService.ConfirmDialogYesNo(
					Resources.Strings.Validation_DeleteLibrary_Confirm,
					Resources.Strings.AppName,
					DialogIconType.Warning);

				if (r == DialogResult.Yes)
				{
					// stop background processes
					await Task.Run(async () =>
					{
						// Background jobs are stopped on a thread-pool thread, and removal waits
						// for them to stop, so no job is still working on a library while it is
						// being deleted.
						await this.backgroundJobManagerService.Stop();
					});

					foreach (LibrarySettingsItemViewModel selectedItem in selectedItems)
					{
						// Each library gets its own scope and save. If a later library fails,
						// libraries removed before it stay removed.
						using (var scope = this.DbContextScopeFactory.Create())
						{
							Library libraryToRemove = selectedItem.Library;

							// Jobs are cancelled and monitoring stopped before any data is
							// deleted, so nothing re-queues work for the library. Images are
							// removed before the library record itself.
							await this.jobScheduler.CancelAllJobsForLibrary(libraryToRemove);

							this.libraryMonitorService.StopMonitoringLibrary(libraryToRemove.Id);

							await this.nordetiaImageService.RemoveAllImagesForLibrary(libraryToRemove.Id);

							await this.libraryService.RemoveLibrary(libraryToRemove.Id);

							await scope.SaveChangesAsync();
						}
					}

					foreach (LibrarySettingsItemViewModel selectedItem in selectedItems)
					{
						// Removed items are detached from this view-model before they leave the
						// collection.
						selectedItem.SelectionChanged -= this.libraryItem_SelectionChanged;
					}

					// invoke on the main thread to prevent cross-thread issues
					this.InvokeOnMainThread(() => this.Libraries.RemoveItems(selectedItems));

					// The selection-dependent flags are recomputed because the selected items are
					// now gone. Background jobs restart only after every removal has been saved,
					// and a cleanup job is queued for leftover images.
					this.OnLibrarySelectionPropertyChange();

					// OK, we can resume running background jobs
					this.backgroundJobManagerService.Start();

					// remove any images no longer associated with a scan path
					this.jobQueue.EnqueueJob(new LibraryCleanupJob());
				}
			}
		}

		/// <summary>
		///     Update all image metadata or Exif.
		/// </summary>
		private async void UpdateAllMetadataCommand_ExecuteAsync()
		{
			await this.ApplySettings();
		}

		/// <summary>
		///     Delete one or more libraries.
		/// </summary>
		private async void RemoveLibraryCommand_Execute()
		{
			await this.DeleteLibrariesAsync();
		}

		/// <summary>
		///     Add a library.
		/// </summary>
		private async void AddLibraryCommand_Execute()
		{
			// Any previous error is cleared first. The last chosen path is offered as the start
			// folder only while it still exists on disk.
			this.SelectedLibraryPathForAdditionValidationError = string.Empty;

			// Prompt User for Library folder path.
			FolderPickerDialogOptions options = new FolderPickerDialogOptions()
			{
				Title = Resources.Strings.AddLibrary_Title,
				InitialDirectory = (this.SelectedLibraryPathForAddition != null &&
									Directory.Exists(this.SelectedLibraryPathForAddition))
									? this.SelectedLibraryPathForAddition
									: null,
			};
			FilePickerDialogResult folderBrowserResult = this.dialogService.FolderPickerDialog(options);

			if (folderBrowserResult.DialogResult == DialogResult.OK)
			{
				this.SelectedLibraryPathForAddition = folderBrowserResult.SelectedPath;

				// Check if path is a valid library.
				this.SelectedLibraryPathForAdditionValidationError = this.IsLibraryPathValid(this.SelectedLibraryPathForAddition);

				if (string.IsNullOrEmpty(this.SelectedLibraryPathForAdditionValidationError) &&
					 !string.IsNullOrEmpty(this.SelectedLibraryPathForAddition))
				{
					// Check if this is a Jalrolia library
					// We will use this to determine whether or not to import the Jalrolia library at the end.
					bool isJalroliaLib = this.IsJalroliaLibrary(this.SelectedLibraryPathForAddition);

					// The library is created before the scan-rules dialog opens, so that dialog
					// can edit it. Cancelling the dialog removes the library again rather than
					// leaving it half-configured.
					Library newLibrary =
						await this.libraryService.AddLibrary(this.SelectedLibraryPathForAddition);
					{
						DialogResult scanRulesDialogResult =
							await this.NavigationService.Navigate<Library, DialogResult>(
								typeof(LibraryScanRulesViewModel), newLibrary);
						if (scanRulesDialogResult == DialogResult.Cancel)
						{
							await this.libraryService.RemoveLibrary(newLibrary.Id);
						}
						else
						{
							// refresh the list
							this.BuildLibraryList();

							// Give user the option to start Jalrolia import job
							bool isJalroliaConfim = false;
							if (isJalroliaLib)
							{
								DialogResult jalroliaDialogResult =
									this.dialogService.ConfirmDialogYesNo(
										Resources.Strings.Settings_AddLibrary_ImportJalrolia_Confirm_Message,
										Resources.Strings.Settings_AddLibrary_ImportJalrolia_Confirm_Title);

								if (jalroliaDialogResult == DialogResult.Yes)
								{
									isJalroliaConfim = true;
								}
							}

							// A confirmed Jalrolia import replaces the normal scan check; only one
							// of the two is scheduled. The Jalrolia check is made before the
							// library is added.
							if (isJalroliaConfim)
							{
								ScheduledJob job =
									await this.jobScheduler.CreateJalroliaImportJob(newLibrary);
							}
							else
							{
								this.jobScheduler.CheckScheduleLibraryJob(newLibrary, DateTime.Now);
							}

							// Start monitoring library
							this.libraryMonitorService.StartMonitoringLibrary(newLibrary);
							this.jobScheduler.ScheduleJobs();
							// Clearing the path means the next folder picker opens without an
							// initial directory.
							this.SelectedLibraryPathForAddition = null;
							newLibrary = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// Navigate to Folder Import dialog.
		/// </summary>
		private void OpenImportDialogCommand_Execute()
		{
			this.NavigationService.Navigate<ImportSelectParametersViewModel>();
		}

		/// <summary>
		/// Navigate to scan rules editing dialog for the selected library.
		/// </summary>
		private async void SetLibraryRulesCommand_Execute()
		{
			// The first selected library is used, and nothing happens when none is selected.
			LibrarySettingsItemViewModel selected =
				this.Libraries.Where(l => l.Selected).FirstOrDefault();

			if (selected != null)
			{
				await selected.ShowScanRulesAsync();
			}
		}

		/// <summary>
		/// Upgrade Face Template.
		/// </summary>
		private async void UpgradeFaceTemplateCommand_Execute()
		{
			await this.RestartSdkAsync();
			await this._applicationUpgradeService.CheckUpgradeFaceTemplates(UpgradeSetting.Identifiers.FaceTemplateVersion);
			// The upgrade check runs after the SDK restart, and the frame's visibility is
			// re-queried afterwards, blocking on the service result.
			await this.RaisePropertyChanged(nameof(this.IsFaceTemplateUpgradeFrameVisible));
		}

		/// <summary>
		///     Switch the SDK to the new face template version and restart its processes.
		/// </summary>
		private async Task RestartSdkAsync()
		{
			// This template version is written to the user low-level config, which the SDK reads
			// when it starts. The stop, start and monitor steps below must run in that order for
			// the new value to take effect. The config must already have been read by Initialize.
			this.lowLevelConfig.Detection.DefaultTemplateVersion = 24;
			this._sdkConfigHandlerService.WriteFile(this.lowLevelConfig, this._sdkConfigHandlerService.PathToUserLowLevelConfig);

			await this._applicationManagerService.StopSdkProcesses();
			await this._applicationManagerService.StartupSdkProcesses();
			await this._applicationManagerService.StartMonitoringSdkProcesses();
		}

		/// <summary>
		///     Regenerate thumbnails.
		/// </summary>
		private void RegenerateFaceThumbnailsCommand_Execute()
		{
			DialogResult r = this.dialogService.ConfirmDialogYesNo(
				Resources.Strings.Settings_RegenerateFaceThumbnailsPrompt,
				Resources.Strings.Settings_RegenerateFaceThumbnailsTitle);
			if (r == DialogResult.No)
			{
				return;
			}

			// EnqueueSingleInstance is used so repeated clicks do not stack duplicate regeneration
			// jobs.
			this.jobQueue.EnqueueSingleInstance(new RegenerateThumbnailsJob(JobPriority.VeryHigh));
		}

		private void RegenerateClustersSuggestionsCommand_Execute()
		{
			// the job can only run if the associated version has been added to the update history table,
			// so we have to account for this here
			bool runResult=false;

			using (var sc = this.DbContextScopeFactory.CreateReadOnly())
			{
				var findResult = this._upgradeSettingsService.Find(UpgradeSetting.Identifiers.FaceTemplateVersion);

				if (findResult != null)
				{
					// Only the exact value "Completed" counts as run. A missing record also blocks
					// the job, and the user is told why instead of being asked to confirm.
					runResult = findResult.Value == "Completed";
				}

			}
		
			if (!runResult)
			{
				this.dialogService.AlertDialog(Resources.Strings.Settings_RegenerateClusters_UpgradeJobNotRun);
				return;
			}

			DialogResult r = this.dialogService.ConfirmDialogYesNo(
				Resources.Strings.Settings_RegenerateClustersAndSuggestionsPrompt,
				Resources.Strings.Settings_RegenerateClustersAndSuggestionsTitle);
			if (r == DialogResult.No)
			{
				return;
			}

			this.jobQueue.EnqueueSingleInstance(new RegenerateClustersAndSuggestionsJob());
		}
		
		/// <summary>
		///     Reset all user data.
		/// </summary>
		private async void ResetNordetiaDataCommand_Execute()
		{
			bool doReset = await this.NavigationService.Navigate<ResetDataConfirmDialogViewModel, bool, bool>(true);

			if (doReset)
			{
				// The message is shown before the restart so the user sees it before the process
				// restarts.
				await this.CommandManager.Execute(new ResetAllDataCommand());

				// to prevent errors it's best to just restart the app.
				this.dialogService.AlertDialog(Resources.Strings.Settings_ResetSuccessful);
				this._platformServices.RestartSelf();

			}
		}

		/// <summary>
		///     Backup all user data.
		/// </summary>
		private async void BackupNordetiaDataCommand_Execute()
		{
			await this.NavigationService.Navigate<DataBackupDialogViewModel>();
		}

		/// <summary>
		///     Restore a backup of user data.
		/// </summary>
		private async void RestoreNordetiaDataCommand_Execute()
		{
			// display confirmation modal window
			await this.NavigationService.Navigate<DataRestoreDialogViewModel>();
		}
	}
}
