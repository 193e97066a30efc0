/*
 * Drives the main window. It starts the application on first display, checks the license and then
 * opens a first workspace chosen from the library data. While the view is visible it turns task
 * reports, command-processing events and messenger messages into bindable properties for progress,
 * the people-count limit and the application-lock overlay. Its menu commands are created on first
 * read and cached. The commands that depend on the workspace are re-evaluated whenever a
 * workspace-change message arrives. Messenger subscriptions are made in ViewAppearing and event
 * handlers are attached in ViewAppeared. Both are released in ViewDisappeared.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;
using Nordetia.Core;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Export;
using Nordetia.Core.Messaging;
using Nordetia.Core.Models;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Repository.Models;

using System.Web;

namespace Nordetia.ViewModels 
{
	/// <summary>
	/// Uses the inherited NavigationService for dialogs and windows and the inherited
	/// CommandManager for undoable commands. It uses the injected navigation service for workspace
	/// switching.
	/// </summary>
	public class DashboardViewModel : NordetiaViewModel
	{
		/// <summary>
		/// Set only while the data-quality prompt of OnFolderScanCompleted is open. It keeps a
		/// second completed scan from opening another prompt on top of it.
		/// </summary>
		private bool isDataQualityDialogShowing = false;
		/// <summary>
		/// Static, so one value is shared by every instance for the life of the process. It limits
		/// the data-quality prompt to at most one per 24 hours.
		/// </summary>
		private static DateTime? lastDataQualityPromptTime = null;

		#region Logger

		private static ILogger logger = LogManager.GetCurrentClassLogger();

		#endregion

		#region Fields

		/// <summary>
		/// These service references are assigned only in the constructor and are never replaced
		/// afterwards.
		/// </summary>
		private ITaskReportingService taskReportingService;
		private INordetiaNavigationService nordetiaNavigationService;
		private ILicenseManagerService licenseManagerService;
		private IDialogService dialogService;
		private Nordetia.Core.Services.Platform.IPlatformServices platformServices;
		private IApplicationManagerService applicationManagerService;
		private IApplicationUpgradeService applicationUpgradeService;
		private IUpdateService updateService;
		private IBackgroundJobManagerService backgroundJobManagerService;
		private IMvxViewModelLoader viewModelLoader;
		private IOnboardingApi onboardingApi;
		private ISubscriptionActivationService subscriptionActivationService;
		private Core.Services.Jobs.IJobQueue jobQueue;
		private IPhotoExportService photoExportService;

		/// <summary>
		/// Each token is held for as long as its subscription should last, because an MvvmCross
		/// messenger subscription ends when its token is disposed or collected. ViewAppearing fills
		/// them and ViewDisappeared disposes them and sets them to null.
		/// </summary>
		private MvxSubscriptionToken? subscriptionPeopleCountConstraintToken;
		private MvxSubscriptionToken? subscriptionFaceTemplateProcessToken;
		private MvxSubscriptionToken? subscriptionWorkspaceChangedToken;
		private MvxSubscriptionToken? subscriptionGoogleTakeoutImportCompletedToken;
		private MvxSubscriptionToken? subscriptionFolderScanCompletedToken;
		private readonly IMvxMessenger mvxMessenger;

		/// <summary>
		/// Backing fields for the lazily built commands. Each one stays null until its property is
		/// first read.
		/// </summary>
		private IMvxCommand toggleBackgroundJobsPauseCommand;
		private IMvxCommand closeCommand;
		private IMvxCommand openImportDialogCommand;
		private IMvxCommand exportAllFaceIdentifyingThumbnailsCommand;
		private IMvxCommand showAboutDialogCommand;
		private IMvxCommand checkForUpdatesCommand;
		private IMvxCommand releaseNotesCommand;
		private IMvxCommand displayPlansCommand;
		private IMvxCommand showRegistrationDialogCommand;
		private IMvxCommand showLicensingDialogCommand;
		private IMvxCommand subscriptionAndBillingCommand;
		private IMvxCommand submitSupportRequest;
		private IMvxCommand displayUserGuideCommand;
		private IMvxCommand undoCommand;
		private IMvxCommand redoCommand;
		private IMvxCommand saveAllUnknownForLaterCommand;
		private IMvxCommand deleteAllUnknownSavedForLaterCommand;
		private IMvxCommand viewSavedForLaterCommand;
		private IMvxCommand checkExtendedImageFileSupportCommand;
		private IMvxCommand autoAssignFromMetadataCommand;
		private IMvxCommand openSelectedInPhotoViewerCommand;
		private IMvxCommand exportSelectedPeoplePhotosCommand;
		private IMvxCommand exportAllPeoplePhotosCommand;

		#endregion

		#region Constructors

		/// <summary>
		/// Only stores the injected services. No events are attached and no messages are subscribed
		/// here; that waits until the view appears.
		/// </summary>
		public DashboardViewModel(
			ITaskReportingService taskReportingService,
			INordetiaNavigationService nordetiaNavigationService,
			ILicenseManagerService licenseManagerService,
			IDialogService dialogService,
			IApplicationManagerService applicationManagerService,
			IApplicationUpgradeService upgradeService,
			IBackgroundJobManagerService backgroundJobManagerService,
			IUpdateService updateService,
			IPlatformServices platformServices,
			IMvxViewModelLoader viewModelLoader,
			IOnboardingApi onboardingApi,
			IMvxMessenger mvxMessenger,
			ISubscriptionActivationService subscriptionActivationService,
			Core.Services.Jobs.IJobQueue jobQueue,
			IPhotoExportService photoExportService)
		{
			this.taskReportingService = taskReportingService;
			this.nordetiaNavigationService = nordetiaNavigationService;

			this.licenseManagerService = licenseManagerService;

			this.dialogService = dialogService;
			this.applicationManagerService = applicationManagerService;
			this.applicationUpgradeService = upgradeService;
			this.updateService = updateService;
			this.platformServices = platformServices;

			this.viewModelLoader = viewModelLoader;
			this.onboardingApi = onboardingApi;

			this.mvxMessenger = mvxMessenger;
			this.subscriptionActivationService = subscriptionActivationService;
			this.jobQueue = jobQueue;
			this.photoExportService = photoExportService;

			this.backgroundJobManagerService = backgroundJobManagerService;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Filled only when startup finds no valid license. The view binds the welcome screen to
		/// it. Its LicenseChanged event resumes startup through WelcomeViewModel_LicenseChanged.
		/// </summary>
		public WelcomeViewModel WelcomeViewModel { get; private set; }

		private string applicationLockDialogMessage;
		/// <summary>
		/// Text for the lock overlay. It is taken from the lock-event description of the most
		/// recent locking message and is not cleared when the lock is released.
		/// </summary>
		public string ApplicationLockDialogMessage
		{
			get { return this.applicationLockDialogMessage; }
			private set
			{
				this.SetProperty(ref this.applicationLockDialogMessage, value);
			}
		}

		private bool isApplicationLockDialogVisible;
		public bool IsApplicationLockDialogVisible
		{
			get { return this.isApplicationLockDialogVisible; }
			private set {
				this.SetProperty(ref this.isApplicationLockDialogVisible, value);

			}
		}


		private bool isPCCWarningMsgOn = false;
		public bool IsPCCWarningMsgOn
		{
			get { return this.isPCCWarningMsgOn; }
			private set {
				this.SetProperty(ref this.isPCCWarningMsgOn, value);

			}
		}


		private bool isPCCLimitReached = false;
		public bool IsPCCLimitReached
		{
			get { return this.isPCCLimitReached; }
			private set
			{
				this.SetProperty(ref this.isPCCLimitReached, value);
			}
		}

		/// <summary>
		/// An integer value supplied by the license service or by a people-count message, stored as
		/// given.
		/// </summary>
		private int warningMaxPCCReachedVisibility = 0;
		public int WarningMaxPCCReachedVisibility
		{
			get { return this.warningMaxPCCReachedVisibility; }
			private set
			{
				this.SetProperty(ref this.warningMaxPCCReachedVisibility, value);
			}
		}

		private int amountOfIdPeople = 0;
		public int AmountOfIdPeople
		{
			get { return this.amountOfIdPeople; }
			private set {
				this.SetProperty(ref this.amountOfIdPeople, value);
			}
		}
		/// <summary>
		/// Reads the same backing field as AmountOfIdPeople and has no setter. The view learns of
		/// changes only through the explicit "NumberOfIdPeople" change notifications.
		/// </summary>
		public int NumberOfIdPeople
		{
			get { return this.amountOfIdPeople; }
			
		}

		/// <summary>
		/// Both values are read live from the license service and raise no notification of their
		/// own. EnsureLicense and OnPCCMessageReceived raise their names by hand after the license
		/// data changes.
		/// </summary>
		public uint MaxIdPeople { get => licenseManagerService.MaxIdPeopleAllowed; }
		public string PCCLicense { get => licenseManagerService.PCCLicense; }

		/// <summary>
		/// Becomes true only at the end of CompleteInitialization, once the first workspace has
		/// been opened.
		/// </summary>
		private bool isFinishedLoading = false;
		public bool IsFinishedLoading
		{
			get { return this.isFinishedLoading; }
			set
			{
				this.SetProperty(ref this.isFinishedLoading, value);
			}
		}

		private string initializationMessage;
		public string InitializationMessage
		{
			get { return this.initializationMessage; }
			private set
			{
				this.SetProperty(ref this.initializationMessage, value);
			}
		}

		/// <summary>
		/// True while the view shows the welcome screen in place of the workspaces. Startup sets it
		/// and raises "ShowWelcomeScreen" again after the license checks.
		/// </summary>
		private bool showWelcomeScreen = false;
		public bool ShowWelcomeScreen
		{
			get { return this.showWelcomeScreen; }
			set
			{
				this.SetProperty(ref this.showWelcomeScreen, value);
			}
		}

		private bool isCommandBeingProcessed;
		/// <summary>
		/// Set by CommandProcessingStatus events (true only for Started), by CompleteInitialization
		/// around activation, and by the bulk saved-for-later commands.
		/// </summary>
		public bool IsCommandBeingProcessed
		{
			get
			{
				return this.isCommandBeingProcessed;
			}
			private set
			{
				this.SetProperty(ref this.isCommandBeingProcessed, value);
			}
		}

		#region Reporting-Related Properties

		private string reportMessage;
		public string ReportMessage
		{
			get { return this.reportMessage; }
			private set
			{
				this.SetProperty(ref this.reportMessage, value);
			}
		}

		private string reportCategory;
		public string ReportCategory
		{
			get { return this.reportCategory; }
			private set
			{
				this.SetProperty(ref this.reportCategory, value);
			}
		}

		/// <summary>
		/// A percentage taken directly from the progress report.
		/// </summary>
		private int reportProgress = 0;
		public int ReportProgress
		{
			get { return this.reportProgress; }
			private set
			{
				this.SetProperty(ref this.reportProgress, value);
			}
		}

		/// <summary>
		/// A one-based position for display. See the handler for how it is derived from the
		/// zero-based Current value.
		/// </summary>
		private int reportCurrentItem = 0;
		public int ReportCurrentItem
		{
			get { return this.reportCurrentItem; }
			private set
			{
				this.SetProperty(ref this.reportCurrentItem, value);
			}
		}

		private int reportTotalItems = 0;
		public int ReportTotalItems
		{
			get { return this.reportTotalItems; }
			private set
			{
				this.SetProperty(ref this.reportTotalItems, value);
			}
		}

		/// <summary>
		/// Together with the minute and second properties, this splits one remaining-seconds figure
		/// into hours, minutes and seconds.
		/// </summary>
		private int reportEstimatedHoursRemaining = 0;
		public int ReportEstimatedHoursRemaining
		{
			get { return this.reportEstimatedHoursRemaining; }
			private set
			{
				this.SetProperty(ref this.reportEstimatedHoursRemaining, value);
			}
		}

		private int reportEstimatedMinutesRemaining = 0;
		public int ReportEstimatedMinutesRemaining
		{
			get { return this.reportEstimatedMinutesRemaining; }
			private set
			{
				this.SetProperty(ref this.reportEstimatedMinutesRemaining, value);
			}
		}

		private int reportEstimatedSecondsRemaining = 0;
		public int ReportEstimatedSecondsRemaining
		{
			get { return this.reportEstimatedSecondsRemaining; }
			private set
			{
				this.SetProperty(ref this.reportEstimatedSecondsRemaining, value);
			}
		}

		private bool reportEstimatedTimeRemainingAvailable = false;
		public bool ReportEstimatedTimeRemainingAvailable
		{
			get { return this.reportEstimatedTimeRemainingAvailable; }
			private set
			{
				this.SetProperty(ref this.reportEstimatedTimeRemainingAvailable, value);
			}
		}

		private bool progressiveActionInProgress = false;
		public bool ProgressiveActionInProgress
		{
			get { return this.progressiveActionInProgress; }
			private set
			{
				// SetProperty returns true only when the value actually changed. The derived
				// ShowBackgroundJobPauseControl is therefore re-announced only on a real change.
				if (this.SetProperty(ref this.progressiveActionInProgress, value))
				{
					RaisePropertyChanged(() => ShowBackgroundJobPauseControl);
				}
			}
		}

		private bool ongoingActionInProgress = false;
		public bool OngoingActionInProgress
		{
			get { return this.ongoingActionInProgress; }
			private set
			{
				if (this.SetProperty(ref this.ongoingActionInProgress, value))
				{
					RaisePropertyChanged(() => ShowBackgroundJobPauseControl);
				}
			}
		}

		private bool isBackgroundWorkPaused = false;
		public bool IsBackgroundWorkPaused
		{
			get { return this.isBackgroundWorkPaused; }
			private set
			{
				if (this.SetProperty(ref this.isBackgroundWorkPaused, value))
				{
					RaisePropertyChanged(() => ShowBackgroundJobPauseControl);
				}
			}
		}

		/// <summary>
		/// Has no backing field. It is true when work is paused or when either kind of action is
		/// running. Each of its three inputs re-raises it from its own setter.
		/// </summary>
		public bool ShowBackgroundJobPauseControl
		{
			get { return this.isBackgroundWorkPaused || this.ongoingActionInProgress || this.progressiveActionInProgress; }
		}

		/// <summary>
		/// Asks the license service on every read, so it reflects the license at the time the
		/// binding reads it.
		/// </summary>
		public bool IsAddLibraryFeatureSupported { get => licenseManagerService.IsFeatureSupported(SupportedFeature.AddLibrary); }

		#endregion

		#endregion

		#region Commands Properties

		public IMvxCommand ToggleBackgroundJobsPauseCommand
		{
			get
			{
				// Every command property follows the same pattern. The first read builds the
				// command and stores it, and later reads return that same instance.
				// RaiseCanExecuteChanged in OnWorkspaceChanged therefore reaches the command the
				// view is bound to.
				return this.toggleBackgroundJobsPauseCommand
					?? (this.toggleBackgroundJobsPauseCommand = new MvxCommand(() => ToggleBackgroundJobsPause()));
			}
		}

		public IMvxCommand CloseCommand
		{
			get
			{
				// Closes this view model through the inherited navigation service.
				return this.closeCommand
					?? (this.closeCommand = new MvxCommand(() => this.NavigationService.Close(this)));
			}
		}

		public IMvxCommand OpenImportDialogCommand
		{
			get
			{
				return this.openImportDialogCommand
					?? (this.openImportDialogCommand = new MvxCommand(() => this.NavigationService.Navigate<ImportSelectParametersViewModel>()));
			}
		}

		public IMvxCommand ExportAllFaceIdentifyingThumbnailsCommand
		{
			get
			{
				return this.exportAllFaceIdentifyingThumbnailsCommand
					?? (this.exportAllFaceIdentifyingThumbnailsCommand = new MvxCommand(async () => await ExportFaceIdentifyingThumbnails()));
			}
		}

		public IMvxCommand ShowAboutDialogCommand
		{
			get
			{
				return this.showAboutDialogCommand
					?? (this.showAboutDialogCommand = new MvxCommand(() => this.NavigationService.Navigate<AboutViewModel>()));
			}
		}

		public IMvxCommand CheckForUpdatesCommand
		{
			get
			{
				return this.checkForUpdatesCommand
					?? (this.checkForUpdatesCommand = new MvxCommand(async () => await CheckForUpdates()));
			}
		}

		public IMvxCommand DisplayReleaseNotesCommand
		{
			get
			{
				return this.releaseNotesCommand
					?? (this.releaseNotesCommand = new MvxCommand(() => this.platformServices.LaunchExternalUrl("https://photo-app.example/release-notes/")));
			}
		}

		public IMvxCommand DisplayPlansCommand
		{
			get
			{
				// Runs the same action as SubscriptionAndBillingCommand. Both go to
				// NavigateToSubscriptionManagement.
				return this.displayPlansCommand
					?? (this.displayPlansCommand = new MvxCommand(() => this.NavigateToSubscriptionManagement()));
			}
		}

		public IMvxCommand ShowRegistrationDialogCommand
		{
			get
			{
				return this.showRegistrationDialogCommand
					?? (this.showRegistrationDialogCommand = new MvxCommand(() => this.NavigationService.Navigate<RegistrationViewModel>()));
			}
		}

		public IMvxCommand ShowLicensingDialogCommand
		{
			get
			{
				return this.showLicensingDialogCommand
					?? (this.showLicensingDialogCommand = new MvxCommand(() => this.ShowLicensingDialog()));
			}
		}

		public IMvxCommand SubscriptionAndBillingCommand
		{
			get
			{
				return this.subscriptionAndBillingCommand
					?? (this.subscriptionAndBillingCommand = new MvxCommand(() => this.NavigateToSubscriptionManagement()));
			}
		}

		public IMvxCommand SubmitSupportRequest
		{
			get
			{
				return this.submitSupportRequest
					?? (this.submitSupportRequest = new MvxCommand(() => this.NavigationService.Navigate<ReportAProblemViewModel>()));
			}
		}

		public IMvxCommand DisplayUserGuideCommand
		{
			get
			{
				return this.displayUserGuideCommand
					?? (this.displayUserGuideCommand = new MvxCommand(() => this.platformServices.LaunchExternalUrl("https://docs.photo-app.example/index.html")));
			}
		}

		public IMvxCommand UndoCommand
		{
			get
			{
				return this.undoCommand
					?? (this.undoCommand = new MvxCommand(() => this.Undo()));
			}
		}

		public IMvxCommand RedoCommand
		{
			get
			{
				return this.redoCommand
					?? (this.redoCommand = new MvxCommand(() => this.Redo()));
			}
		}

		public IMvxCommand SaveAllUnknownForLaterCommand
		{
			get
			{
				return this.saveAllUnknownForLaterCommand
					?? (this.saveAllUnknownForLaterCommand = new MvxCommand(async () => await this.SaveAllUnknownForLater()));
			}
		}

		public IMvxCommand DeleteAllUnknownSavedForLaterCommand
		{
			get
			{
				return this.deleteAllUnknownSavedForLaterCommand
					?? (this.deleteAllUnknownSavedForLaterCommand = new MvxCommand(async () => await this.DeleteAllUnknownSavedForLater()));
			}
		}

		public IMvxCommand ViewSavedForLaterCommand
		{
			get
			{
				return this.viewSavedForLaterCommand
					?? (this.viewSavedForLaterCommand = new MvxCommand(async () => await this.ViewSavedForLater()));
			}
		}

		public IMvxCommand CheckImageFileSupportCommand
		{
			get
			{
				return this.checkExtendedImageFileSupportCommand
					?? (this.checkExtendedImageFileSupportCommand = new MvxCommand(() => this.NavigationService.Navigate<ExtendedImageSupportViewModel>()));
			}
		}

		public IMvxCommand AutoAssignFromMetadataCommand
		{
			get
			{
				return this.autoAssignFromMetadataCommand
					?? (this.autoAssignFromMetadataCommand = new MvxCommand(() => TriggerAutoAssignFromMetadata(), () => IsAutoAssignFromMetadataEnabled()));
			}
		}

		public IMvxCommand OpenSelectedInPhotoViewerCommand
		{
			get
			{
				return this.openSelectedInPhotoViewerCommand
					?? (this.openSelectedInPhotoViewerCommand = new MvxCommand(() => OpenSelectedInPhotoViewer(), () => CanOpenSelectedInPhotoViewer()));
			}
		}

		public IMvxCommand ExportSelectedPeoplePhotosCommand
		{
			get
			{
				return this.exportSelectedPeoplePhotosCommand
					?? (this.exportSelectedPeoplePhotosCommand = new MvxCommand(async () => await ExportSelectedPeoplePhotosAsync(), () => CanExportPeoplePhotos()));
			}
		}

		public IMvxCommand ExportAllPeoplePhotosCommand
		{
			get
			{
				return this.exportAllPeoplePhotosCommand
					?? (this.exportAllPeoplePhotosCommand = new MvxCommand(async () => await ExportAllPeoplePhotosAsync(), () => CanExportPeoplePhotos()));
			}
		}

		/// <summary>
		/// True only while the Suggestions workspace or the Suggestions person picker is the active
		/// workspace type.
		/// </summary>
		public bool IsAutoAssignFromMetadataEnabled()
		{
			return nordetiaNavigationService.GetActualWorkspace() == typeof(SuggestionsWorkspaceViewModel) ||
				   nordetiaNavigationService.GetActualWorkspace() == typeof(SuggestionsPersonPickerViewModel);
		}

		private bool CanOpenSelectedInPhotoViewer()
		{
			// The check compares the workspace type from GetActualWorkspace. The action itself
			// uses the workspace instance from GetCurrentWorkspace.
			var type = nordetiaNavigationService.GetActualWorkspace();
			return type == typeof(UnidentifiedWorkspaceViewModel) || type == typeof(SuggestionsWorkspaceViewModel);
		}

		private bool CanExportPeoplePhotos()
		{
			// Both people-photo export commands are enabled only in the people details image
			// gallery.
			var type = nordetiaNavigationService.GetActualWorkspace();
			return type == typeof(PeopleDetailsImageGalleryViewModel);
		}

		private void OpenSelectedInPhotoViewer()
		{
			// Does nothing unless the current workspace instance implements
			// IPhotoDetailsPaneParent.
			if (nordetiaNavigationService.GetCurrentWorkspace() is IPhotoDetailsPaneParent workspace)
				workspace.DisplaySelectedInPhotoViewer();
		}

		private async Task ExportSelectedPeoplePhotosAsync()
		{
			// The type test is repeated here because the command can still be invoked after the
			// workspace has changed. A non-gallery workspace makes the call a no-op.
			var workspace = nordetiaNavigationService.GetCurrentWorkspace();
			if (workspace is PeopleDetailsImageGalleryViewModel gallery)
				await gallery.ExportSelectedPhotosAsync();
		}

		private async Task ExportAllPeoplePhotosAsync()
		{
			var workspace = nordetiaNavigationService.GetCurrentWorkspace();
			if (workspace is PeopleDetailsImageGalleryViewModel gallery)
				await gallery.ExportAllPhotosAsync();
		}

		#endregion

		#region Event Call Backs

		/// <summary>
		/// Undoes what ViewAppearing and ViewAppeared set up. It detaches both service events and
		/// disposes every messenger token.
		/// </summary>
		public override void ViewDisappeared()
		{
			logger.Trace("ViewDisappeared");

			this.taskReportingService.TaskReportReceived -= this.TaskReportingService_TaskReportReceived;
			this.applicationManagerService.CommandProcessingStatus -= this.ApplicationManagerService_CommandProcessingStatus;

			// Each token is checked for null and then reset to null. A second call, or a call
			// before ViewAppearing ran, does nothing for that token.
			if (subscriptionPeopleCountConstraintToken is not null)
			{
				subscriptionPeopleCountConstraintToken.Dispose();
				subscriptionPeopleCountConstraintToken = null;
			}

			if (subscriptionFaceTemplateProcessToken is not null)
			{
				subscriptionFaceTemplateProcessToken.Dispose();
				subscriptionFaceTemplateProcessToken = null;
			}

			if (subscriptionWorkspaceChangedToken is not null)
			{
				subscriptionWorkspaceChangedToken.Dispose();
				subscriptionWorkspaceChangedToken = null;
			}

			if (subscriptionGoogleTakeoutImportCompletedToken is not null)
			{
				subscriptionGoogleTakeoutImportCompletedToken.Dispose();
				subscriptionGoogleTakeoutImportCompletedToken = null;
			}

			if (subscriptionFolderScanCompletedToken is not null)
			{
				subscriptionFolderScanCompletedToken.Dispose();
				subscriptionFolderScanCompletedToken = null;
			}

			// The base class is called last, after this view model has stopped receiving updates.
			base.ViewDisappeared();
		}

		private void ApplicationManagerService_CommandProcessingStatus(object sender, CommandProcessingStatus e)
		{
			// Any status other than Started, including a finished or failed status, clears the
			// busy flag.
			this.IsCommandBeingProcessed = e == CommandProcessingStatus.Started;
		}

		/// <summary>
		/// A null report clears every progress field. A report with Progress fills the counters and
		/// the time estimate. A report without Progress only marks an action as running. Message
		/// and category are copied for every non-null report.
		/// </summary>
		private void TaskReportingService_TaskReportReceived(object sender, TaskReportEventArgs e)
		{
			if (e is null)
			{
				this.ReportMessage = "";
				this.ReportCategory = "";
				this.OngoingActionInProgress = false;
				this.ProgressiveActionInProgress = false;
				this.ReportProgress = 0;
				this.ReportCurrentItem = 0;
				this.ReportTotalItems = 0;
				this.ReportEstimatedHoursRemaining = 0;
				this.ReportEstimatedMinutesRemaining = 0;
				this.ReportEstimatedSecondsRemaining = 0;
			}
			else if (e.Progress is not null)
			{
				this.OngoingActionInProgress = e.IsOngoing;
				this.ProgressiveActionInProgress = true;
				this.ReportProgress = e.Progress.PercentComplete;
				// Current is zero-based, so one is added for display. Once the shown item already
				// equals Max it is kept. For example, with Max 10 a report with Current 3 shows 4,
				// and after the shown value reaches 10 it stays at 10 while Max stays 10.
				this.ReportCurrentItem = this.reportCurrentItem == e.Progress.Max ? this.reportCurrentItem : e.Progress.Current + 1;
				this.ReportTotalItems = e.Progress.Max;

				// Stays 0 when the report has no estimate, which sends the code to the zero branch
				// below.
				int remainingSeconds = 0;
				if (e.Progress.EstimatedTimeRemainingSeconds.HasValue)
				{
					remainingSeconds = e.Progress.EstimatedTimeRemainingSeconds.Value;
					this.ReportEstimatedTimeRemainingAvailable = true;
				}
				else
				{
					this.ReportEstimatedTimeRemainingAvailable = false;
				}

				// Splits the seconds by integer division. For example, 3725 seconds gives 1 hour
				// (3725/3600), leaving 125, which gives 2 minutes, leaving 5 seconds.
				if (remainingSeconds > 0)
				{
					this.ReportEstimatedHoursRemaining = remainingSeconds / 3600;
					remainingSeconds -= this.ReportEstimatedHoursRemaining * 3600;
					this.ReportEstimatedMinutesRemaining = remainingSeconds / 60;
					remainingSeconds -= this.ReportEstimatedMinutesRemaining * 60;
					this.ReportEstimatedSecondsRemaining = remainingSeconds;
				}
				else
				{
					this.ReportEstimatedHoursRemaining = 0;
					this.ReportEstimatedMinutesRemaining = 0;
					this.ReportEstimatedSecondsRemaining = 0;
				}
			}
			else
			{
				// A report without Progress leaves the earlier counters and estimate as they were.
				this.OngoingActionInProgress = e.IsOngoing;
				this.ProgressiveActionInProgress = true;
			}

			// Runs for both non-null branches, so the message and category always come from the
			// latest report.
			if (e is not null)
			{
				this.ReportMessage = e.Message;
				this.ReportCategory = e.Category;
			}
		}

		/// <summary>
		/// Method called when the viewmodel is set to appear on screen.
		/// </summary>
		public override void ViewAppearing()
		{
			// Subscribes on the main thread, so every handler below can set bound properties and
			// show dialogs directly. The tokens returned keep the subscriptions alive until
			// ViewDisappeared.
			base.ViewAppearing();

			subscriptionPeopleCountConstraintToken = mvxMessenger.SubscribeOnMainThread<PeopleCountConstraintUpdateMessage>(OnPCCMessageReceived);

			subscriptionFaceTemplateProcessToken = mvxMessenger.SubscribeOnMainThread<ApplicationLockUIMessage>(OnApplicationLockUiMessageReceived);
			
			subscriptionWorkspaceChangedToken = mvxMessenger.SubscribeOnMainThread<WorkspaceChangedMessage>(OnWorkspaceChangedMessageReceived);

			subscriptionGoogleTakeoutImportCompletedToken = mvxMessenger.SubscribeOnMainThread<GoogleTakeoutImportCompletedMessage>(OnGoogleTakeoutImportCompleted);
			subscriptionFolderScanCompletedToken = mvxMessenger.SubscribeOnMainThread<FolderScanCompletedMessage>(OnFolderScanCompleted);
		}

		/// <summary>
		/// Repeats the workspace test of the can-execute delegate before publishing. Listeners in
		/// the Suggestions workspaces act on the AutoAssignFromMetadataMessage.
		/// </summary>
		private void TriggerAutoAssignFromMetadata()
		{
			var currentWorkspace = nordetiaNavigationService.GetActualWorkspace();
			if (currentWorkspace == typeof(SuggestionsWorkspaceViewModel) || currentWorkspace == typeof(SuggestionsPersonPickerViewModel))
			{
				mvxMessenger.Publish(new AutoAssignFromMetadataMessage(this));
			}
		}

		/// <summary>
		/// Re-queries can-execute for the four commands whose availability depends on the workspace
		/// type.
		/// </summary>
		public void OnWorkspaceChanged()
		{
			this.AutoAssignFromMetadataCommand.RaiseCanExecuteChanged();
			this.OpenSelectedInPhotoViewerCommand.RaiseCanExecuteChanged();
			this.ExportSelectedPeoplePhotosCommand.RaiseCanExecuteChanged();
			this.ExportAllPeoplePhotosCommand.RaiseCanExecuteChanged();
		}

		private void OnWorkspaceChangedMessageReceived(WorkspaceChangedMessage message)
		{
			OnWorkspaceChanged();
		}

		/// <summary>
		/// Uses async void because it is a messenger callback, so exceptions are not observed by
		/// any caller. The finally block still ends the metadata-export deferral.
		/// </summary>
		private async void OnFolderScanCompleted(FolderScanCompletedMessage message)
		{
			logger.Info("Folder scan completed for '{0}'.", message.Path);

			// Only prompt user if this was a user-initiated scan
			if (!message.IsUserInitiated)
			{
				logger.Info("Folder scan completed for '{0}' in background. Suppressing user prompts.", message.Path);
				return;
			}

			try
			{
				// The data-quality prompt needs issues in the scan, no prompt already open, and at
				// least a day since the last prompt. For example, a prompt at 09:00 blocks another
				// until 09:00 the next day. The first prompt after startup is allowed because the
				// stamp starts as null.
				if (message.HasIssues && !isDataQualityDialogShowing)
				{
					var now = DateTime.Now;
					if (lastDataQualityPromptTime == null || (now - lastDataQualityPromptTime.Value).TotalDays >= 1)
					{
						// The flag is cleared in the inner finally, so a failed dialog or
						// navigation never leaves later prompts blocked.
						isDataQualityDialogShowing = true;
						try
						{
							// The stamp is set before the dialog opens, so a cancelled prompt
							// still counts toward the one-per-day limit.
							lastDataQualityPromptTime = now;
							var result = dialogService.ConfirmDialogOkCancel(Resources.Strings.DataQuality_ScanComplete_Body, Resources.Strings.DataQuality_ScanComplete_Title);
							if (result == DialogResult.OK)
							{
								// Navigate to Stats workspace
								await nordetiaNavigationService.NavigateToWorkspace(typeof(Nordetia.ViewModels.Stats.StatsViewModel), null);
							}
						}
						finally
						{
							isDataQualityDialogShowing = false;
						}
					}
				}

				// The metadata prompt appears when the scan marked new images as dirty or when
				// exports were deferred earlier. This holds even if the data-quality prompt was
				// skipped.
				if (message.NewDirtyMetadataImagesCount > 0 || jobQueue.HasDeferredDirtyMetadataExports)
				{
					var metadataResult = dialogService.ConfirmDialogOkCancel(Resources.Strings.MetadataUpdateAfterScanPrompt_Body, Resources.Strings.MetadataUpdateAfterScanPrompt_Title);
					// Deferred metadata exports are ended before the user's answer is acted on.
					// They are ended again in the outer finally, so every path of a user-initiated
					// scan, including exceptions, releases the deferral.
					jobQueue.EndDeferDirtyMetadataExports(false);

					if (metadataResult == DialogResult.OK)
					{
						// Queues at most one metadata-update job of this kind, as the
						// single-instance enqueue implies.
						jobQueue.EnqueueSingleInstance(new Nordetia.Core.Services.Jobs.UpdateDirtyImagesMetadataJob(Nordetia.Core.Services.Jobs.JobPriority.Normal));
					}
					else
					{
						logger.Info("User declined post-scan metadata export for '{0}'.", message.Path);
					}
				}
			}
			finally
			{
				// Runs on every path out of the try. The early return for background scans comes
				// before the try: only a user-initiated scan begins the deferral, and ending it there
				// would end a user scan's batch that is still running. The call is made a second
				// time when the metadata prompt has already run.
				jobQueue.EndDeferDirtyMetadataExports(false);
			}
		}

		/// <summary>
		/// After a confirmed prompt, this moves to the Suggestions person picker unless a
		/// Suggestions workspace is already active, and then publishes the auto-assign message.
		/// Cancelling does nothing.
		/// </summary>
		private async void OnGoogleTakeoutImportCompleted(GoogleTakeoutImportCompletedMessage message)
		{
			logger.Info("Google Takeout import completed. Prompting user to wait for suggestions.");
			var dialogResult = dialogService.ConfirmDialogOkCancel(Resources.Strings.GoogleTakeoutImport_WaitForSuggestions_Body, Resources.Strings.GoogleTakeoutImport_WaitForSuggestions_Title);

			if (dialogResult == DialogResult.OK)
			{
				logger.Info("User clicked OK. Triggering Auto-Assign From Metadata.");
				var currentWorkspace = nordetiaNavigationService.GetActualWorkspace();
				if (currentWorkspace != typeof(SuggestionsWorkspaceViewModel) && currentWorkspace != typeof(SuggestionsPersonPickerViewModel))
				{
					await nordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsPersonPickerViewModel), null);
				}
				// Published after the navigation has completed, so the Suggestions workspace is in
				// place to receive it.
				mvxMessenger.Publish(new AutoAssignFromMetadataMessage(this));
			}
		}

		/// <summary>
		/// Method called when the MvvmCross framework informs our viewmodel when the screen has appeared.
		/// </summary>
		public override void ViewAppeared()
		{
			// The logging level is applied first. Its result decides whether it must be applied
			// again after startup finishes.
			var logLevelUpdated = NLogConfiguration.UpdateLoggingLevel();

			logger.Trace("ViewAppeared()");

			base.ViewAppeared();

			// Reads the pause state from the job manager so the toggle starts out matching it.
			IsBackgroundWorkPaused = backgroundJobManagerService.IsUserPaused;

			// if app not initialized...
			if (!this.applicationManagerService.IsInitialized())
			{
				// Startup runs only once per process, because CompleteInitialization marks the
				// application initialized. The work is handed to a pool thread that waits 250 ms
				// and then returns to the main thread.
				Task.Run(() =>
				{
					System.Threading.Thread.Sleep(250);

					// The whole sequence runs on the main thread. Each heavy step is pushed back
					// to the pool with Task.Run, so the splash message can update between steps.
					this.InvokeOnMainThread(async () =>
					{
						var initializedSuccessfully = true;

						try
						{
							this.InitializationMessage = ResourceExtensions.GetStringSafe(Resources.Strings.ResourceManager, "Splash_LoadingStep1");

							// The database is prepared before the environment and data store. The
							// SDK processes, services, jobs and monitoring follow in that order,
							// each step awaited before the next.
							await Task.Run(() => this.applicationManagerService.InitializeDatabase());

							this.InitializationMessage = ResourceExtensions.GetStringSafe(Resources.Strings.ResourceManager, "Splash_LoadingStep2");

							await Task.Run(async () =>
							{
								await this.applicationManagerService.ConfigureEnvironment();

								await this.applicationManagerService.InitializeDataStore();
							});

							this.InitializationMessage = ResourceExtensions.GetStringSafe(Resources.Strings.ResourceManager, "Splash_LoadingStep3");

							await Task.Run(async () =>
							{
								await this.applicationManagerService.StartupSdkProcesses();

								await this.applicationManagerService.StartupRequiredServices();

								await this.applicationManagerService.ScheduleJobs();

								await this.applicationManagerService.StartMonitoringSdkProcesses();
							});
						}
						catch (Exception ex)
						{
							logger.Error(ex, "Error initializing application!");
							initializedSuccessfully = false;
							this.dialogService.AlertDialog("A FATAL error occurred while loading Tag That Photo!\r\nMessage: " + ex.Message);
						}

						// Any exception in the three steps is shown and then the application
						// exits. No license check is made in that case.
						if (!initializedSuccessfully)
						{
							this.platformServices.ExitApplication(true);
							return;
						}

						this.licenseManagerService.LoadLicense();

						// With a valid license, CompleteInitialization runs only if EnsureLicense
						// confirms it. Otherwise the welcome screen is loaded and startup waits
						// for its LicenseChanged event.
						if (this.licenseManagerService.IsValidLicenseAvailable())
						{
							if (await EnsureLicense(true))
							{
								this.ShowWelcomeScreen = false;
								await CompleteInitialization();
							}
						}
						else
						{
							this.ShowWelcomeScreen = true;
							// Loaded through the view-model loader instead of navigated to, so it
							// can be shown inside this view.
							this.WelcomeViewModel = (WelcomeViewModel)this.viewModelLoader.LoadViewModel(MvxViewModelRequest.GetDefaultRequest(typeof(WelcomeViewModel)), null, null);
							this.WelcomeViewModel.LicenseChanged += this.WelcomeViewModel_LicenseChanged;
							await this.RaisePropertyChanged("WelcomeViewModel");
						}

						await this.RaisePropertyChanged("ShowWelcomeScreen");

						// Applies the level again only when the first attempt returned false.
						if (!logLevelUpdated)
						{
							NLogConfiguration.UpdateLoggingLevel();
						}

						// These upgrade checks run after the license branch on both paths. On the
						// welcome path they run before the user has entered a license.
						await this.applicationUpgradeService.CheckMultipleFaceTemplatesDetected();
						await this.applicationUpgradeService.IsFaceTemplateUpgradeNeeded("UPGRADE_FACE_TEMPLATES_SDK_V24_MAY2023");
						await this.applicationUpgradeService.CheckUpdateSavedForLaterPersonId();
					});
				});
			}

			// Attached on every call to ViewAppeared, outside the startup branch. ViewDisappeared
			// detaches them.
			this.taskReportingService.TaskReportReceived += this.TaskReportingService_TaskReportReceived;
			this.applicationManagerService.CommandProcessingStatus += this.ApplicationManagerService_CommandProcessingStatus;
		}

		private void ToggleBackgroundJobsPause()
		{
			var isPausing = !IsBackgroundWorkPaused;
			// The state is read back from the job manager instead of assumed, so
			// IsBackgroundWorkPaused shows what the service actually holds.
			backgroundJobManagerService.SetUserPaused(isPausing);
			IsBackgroundWorkPaused = backgroundJobManagerService.IsUserPaused;

			logger.Info(isPausing ? "User paused background jobs" : "User resumed background jobs");
		}

		/// <summary>
		/// Shared by the startup path and the welcome-screen license path. It activates the
		/// subscription, opens the first workspace, marks the application initialized, opens a
		/// pending viewer file and finally offers an update.
		/// </summary>
		private async Task CompleteInitialization()
		{
			this.ShowWelcomeScreen = false;
			// The busy flag is cleared in finally, so a failed activation still releases the UI.
			// EnsureActivated also catches its own errors.
			this.IsCommandBeingProcessed = true;
			try
			{
				await EnsureActivated();
			}
			finally
			{
				this.IsCommandBeingProcessed = false;
			}
			// Settings is the default when no library exists. With libraries, the choice is the
			// Suggestions person picker if any suggestions exist and People otherwise.
			Type defaultWorkspace = typeof(SettingsViewModel);

			// The library and suggestion reads are done inside one read-only database scope.
			using (var dbContextScope = DbContextScopeFactory.CreateReadOnly())
			{
				var libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();

				if (libraryService.GetLibraries().Count > 0)
				{
					if (NordetiaDataProvider.Suggestions.Count > 0)
					{
						// Has suggestions already.
						defaultWorkspace = typeof(SuggestionsPersonPickerViewModel);
					}
					else
					{
						defaultWorkspace = typeof(PeopleViewModel);
					}
				}
			}

			await this.nordetiaNavigationService.NavigateToWorkspace(defaultWorkspace);

			// These steps run only after the first workspace is shown. Until then
			// IsFinishedLoading stays false and the application is not marked initialized.
			this.IsFinishedLoading = true;

			// Make sure to indicate that app has been initialized
			this.applicationManagerService.SetInitialized();

			await this.RaisePropertyChanged("ShowWelcomeScreen");

			// Opened after initialization so the viewer has a workspace and loaded data behind it.
			await OpenPendingPhotoViewerFileIfAny();

			// Failures of the startup update check are only logged, unlike CheckForUpdates, which
			// reports them to the user.
			try
			{
				var updateAvailable = await this.updateService.IsUpdateAvailable();

				// IsUpdateAvailable returns a nullable result. Only true leads to a prompt here,
				// so false and null are silent at startup.
				if (updateAvailable == true)
				{
					// Prompt to update to latest
					var updateConfirmationResult = this.dialogService.ConfirmDialogYesNo(Resources.Strings.UpdateCheckDialog_NewVersion_Body);

					if (updateConfirmationResult == DialogResult.Yes)
					{
						this.platformServices.LaunchExternalUrl(await this.updateService.GetLatestInstallerUrl());
						this.platformServices.ExitApplication(false);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Warn(ex, "Failed to check for updates on startup");
			}
		}

		/// <summary>
		/// Resolves the services from the IoC container when needed. Any failure is logged and
		/// startup carries on.
		/// </summary>
		private async Task OpenPendingPhotoViewerFileIfAny()
		{
			try
			{
				var appExecutionParameters = Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Platform.IAppExecutionParametersService>();
				var pendingFile = appExecutionParameters.PendingPhotoViewerFile;

				if (string.IsNullOrEmpty(pendingFile))
					return;

				// Clear it first so we don't re-open on subsequent navigations
				appExecutionParameters.PendingPhotoViewerFile = null;

				logger.Info("Opening pending Photo Viewer file after startup: {0}", pendingFile);

				// The file path is handed on as stored, and the viewer service opens it.
				var navigationUtilities = Mvx.IoCProvider.Resolve<Nordetia.Core.Services.App.INavigationUtilitiesService>();
				await navigationUtilities.DisplayImageFileInPhotoViewer(pendingFile);
			}
			catch (Exception ex)
			{
				logger.Warn(ex, "Failed to open pending Photo Viewer file after startup");
			}
		}

		/// <summary>
		/// Uses async void because it is an event handler. Startup continues only when the license
		/// is now accepted, without the server check.
		/// </summary>
		private async void WelcomeViewModel_LicenseChanged(object sender, EventArgs e)
		{
			if (await EnsureLicense(false))
			{
				// Initialize
				await CompleteInitialization();
			}
		}

		/// <summary>
		/// Ensures that a valid license file is present. 
		/// </summary>
		/// <returns>True, if license is valid, false otherwise</returns> 
		private async Task<bool> EnsureLicense(bool enableServerLicenseCheck)
		{
			// Reloads the license and returns whether the application may continue. A missing or
			// cancelled license asks the user to register, and registration's result becomes the
			// answer. An expired license shows a type-specific notice. Any exception is logged and
			// gives false.
			try
			{
				this.licenseManagerService.LoadLicense();

				var licenseType = this.licenseManagerService.GetLicenseType();

				logger.Debug("LicenseType: {0}", licenseType);

				// Check if valid... show registration window if needed...
				bool licenseIsValid = this.licenseManagerService.IsValidLicenseAvailable();

				// Only here and in the cancelled branch can licenseIsValid change. In the expired
				// branch it keeps the value true read above.
				if (!licenseIsValid)
				{
					logger.Info("Could not locate license file Or license file was invalid!!");
					var regResult = dialogService.ConfirmDialogOkCancel(Resources.Strings.Dashboard_NoLicenseAlert, Resources.Strings.Dashboard_NoLicenseAlert_Title);

					if (regResult == DialogResult.OK) // i.e. "OK"
					{
						// Opens registration as a dialog that returns a bool. That result becomes
						// the method's result.
						licenseIsValid = await this.NavigationService.Navigate<RegistrationViewModel, bool>(true);
					}
				}
				else if (this.licenseManagerService.IsLicenseExpired())
				{
					logger.Info("License was valid, but expired on {0}", this.licenseManagerService.GetLicenseExpiryDate());

					int daysExpired = 0;

					if (this.licenseManagerService.GetLicenseExpiryDate().HasValue)
					{
						// Counts the expiry day itself. For example, a license that expired
						// yesterday gives 1 day of difference plus 1, that is 2.
						daysExpired = DateTime.Today.Subtract(this.licenseManagerService.GetLicenseExpiryDate().Value).Days + 1;
					}

					// The alert calls this with its link target. The target is converted to a
					// string and opened externally.
					Func<object, bool> clickHandler = (o) =>
					{
						this.platformServices.LaunchExternalUrl(o.ToString());
						return true;
					};

					// Only Evaluation and Full licenses get an expiry notice. Other types pass
					// through with no dialog.
					switch (this.licenseManagerService.GetLicenseType())
					{
						case LicenseType.Evaluation:
							// Inform + buy option
							await dialogService.ShowLicenseExpiryReminderDialog(new LicenseExpiryReminderViewModelParameters()
							{
								BodyText = Resources.Strings.LicenseReminder_Eval_Expired,
								LicenseDialogLinkText = Resources.Strings.LicenseReminder_LinkText1
							});
							break;

						case LicenseType.Full:
							// There might be an updated license available on the server...
							if (await CheckForLicenseUpdate())
							{
								dialogService.DispatchAlertDialog(string.Format(Resources.Strings.Dialog_LicenseRenewed, this.licenseManagerService.GetLicenseExpiryDate()), Resources.Strings.Dialog_LicenseRenewedTitle);
							}
							else
							{
								dialogService.DispatchAlertDialog(string.Format(Resources.Strings.Dialog_LicenseExpired, daysExpired), Resources.Strings.Dialog_LicenseExpiredTitle, "https://photo-app.example/plans", Resources.Strings.Dialog_LicenseExpiredLinkText, Resources.Strings.Dialog_LicenseExpiredHelpLabel, clickHandler);
							}
							break;
					}
				}
				else
				{
					// License is valid and not expired

					if (this.licenseManagerService.CancelledLicense)
					{
						logger.Info("No active license was found or the subscription was immediately cancelled");

						licenseIsValid = false;

						var regResult = dialogService.ConfirmDialogOkCancel(Resources.Strings.Dialog_LicenseCancelled, Resources.Strings.Dialog_LicenseCancelledTitle);

						if (regResult == DialogResult.OK) // i.e. "Register"
						{
							licenseIsValid = await this.NavigationService.Navigate<RegistrationViewModel, bool>(true);
						}
					}
				}

				// Runs on every branch, including an invalid license, whenever the license service
				// reports a people-count constraint.
				if (this.licenseManagerService.HasPeopleCountConstraint())
				{
					licenseManagerService.UpdatePeopleCountConstraint();

					// The backing fields are written directly, and each name is then raised
					// explicitly below. This includes the computed MaxIdPeople, PCCLicense and
					// NumberOfIdPeople.
					this.warningMaxPCCReachedVisibility = this.licenseManagerService.WarningMaxPCCReachedVisibility();
					this.isPCCWarningMsgOn = this.licenseManagerService.IsPCCWarningMsgOn();
					this.isPCCLimitReached = this.licenseManagerService.IsPCCLimitReached();
					this.amountOfIdPeople = this.licenseManagerService.AmountOfIdPeople();

					await this.RaisePropertyChanged("WarningMaxPCCReachedVisibility");
					await this.RaisePropertyChanged("IsPCCWarningMsgOn");
					await this.RaisePropertyChanged("IsPCCLimitReached");
					await this.RaisePropertyChanged("AmountOfIdPeople");
					await this.RaisePropertyChanged("MaxIdPeople");
					await this.RaisePropertyChanged("PCCLicense");
					await this.RaisePropertyChanged("NumberOfIdPeople");

					// A cleanup job is queued each time this block runs.
					jobQueue.EnqueueJob(new RAWCleanupJob());
				}

				return licenseIsValid;
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Unexpected error loading license file!");
			}

			// Reached only after an exception, since the try block returns on every other path.
			return false;
		}

		/// <summary>
		/// Queues the licensing window on the WPF dispatcher at ApplicationIdle priority. It opens
		/// after pending higher-priority dispatcher work. Without a current WPF Application it is
		/// called at once.
		/// </summary>
		private void ShowLicensingDialog()
		{
			var dispatcher = (System.Windows.Application.Current as System.Windows.Application)?.Dispatcher;
			if (dispatcher is not null)
			{
				dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => ShowLicensingDialogAsync()));
			}
			else
			{
				ShowLicensingDialogAsync();
			}
		}

		/// <summary>
		/// Errors from opening the window are logged and shown as an error dialog with the
		/// exception message.
		/// </summary>
		private async Task ShowLicensingDialogAsync()
		{
			try
			{
				logger.Info("Opening licensing window");
				await NavigationService.Navigate<LicenseViewModel>();
				logger.Info("Licensing window closed");
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Failed to open licensing window");
				dialogService.ErrorDialog(string.Format(Resources.Strings.License_OpenFailed, ex.Message), Resources.Strings.Dialog_Error);
			}
		}

		/// <summary>
		/// Checks whether a license update is available. 
		/// </summary>
		private async Task<bool> CheckForLicenseUpdate()
		{
			// Returns true only when the server answered a valid request, found the subscription,
			// sent non-empty license content, and that content loaded and verified as a full
			// license. It also sets CancelledLicense when the server sends no content for an
			// inactive license.
			var licenseTestResult = false;
			var licensingUtils = Mvx.IoCProvider.Resolve<LicensingUtils>();

			var result = await this.onboardingApi.GetUpdatedLicenseFile(this.licenseManagerService.GetLicenseeEmail(), this.licenseManagerService.GetSubscriptionId());

			if (result is not null && result.RequestIsValid)
			{
				if (result.FoundSubscription)
				{
					if (!string.IsNullOrEmpty(result.FileContentBase64))
					{
						// Invalid Base64 throws a FormatException here. The exception reaches
						// EnsureLicense's catch, which logs it and returns false.
						var licenseBytes = Convert.FromBase64String(result.FileContentBase64);

						licenseTestResult = await licensingUtils.LoadAndVerifyLicense(licenseBytes, LicenseType.Full, false);
					}
					else
					{
						logger.Debug("Empty response from server.");

						// An empty file with an active license changes nothing and returns false.
						if (!result.ActiveLicense)
						{
							logger.Debug("Set Cancelled License Flag = True");

							this.licenseManagerService.CancelledLicense = true;
						}
					}
				}
			}

			return licenseTestResult;
		}

		/// <summary>
		/// Exports thumbnails for every identified person. It asks for a name format, then a
		/// destination folder, and runs the export as a command through CommandManager. It stops
		/// with no dialog when nobody is identified.
		/// </summary>
		public async Task ExportFaceIdentifyingThumbnails()
		{
			// A deferred query over the shared people map. It is evaluated by Count and again by
			// Select below.
			IEnumerable<KeyValuePair<long, TrackedPerson>> peopleWithFaces = 
				NordetiaDataProvider.People.Where(p => p.Value.IdentificationStatus == PersonIdentificationStatus.Identified);

			// No face is identified. No need to export
			if (peopleWithFaces.Count() == 0)
			{
				return;
			}

			// Prompt the user to pick the name format
			var nameFormatResult = dialogService.ConfirmDialogYesNo(
				Resources.Strings.Export_ThumbnailsNameFormat_Prompt + "\n\n" +
				Resources.Strings.Export_ThumbnailsNameFormat_AsIs + " (No)\n" +
				Resources.Strings.Export_ThumbnailsNameFormat_LastNameFirst + " (Yes)",
				Resources.Strings.Export_ThumbnailsNameFormat_Title);

			// The dialog text maps Yes to last-name-first and No to the name as is. A Cancel
			// result ends the export.
			if (nameFormatResult == DialogResult.Cancel)
				return; // User cancelled

			PersonNameFormat nameFormat = nameFormatResult == DialogResult.Yes
				? PersonNameFormat.LastNameFirst
				: PersonNameFormat.AsIs;

			// An empty or null folder means the picker was cancelled, and nothing is exported.
			string destFolder = this.photoExportService.ChooseDestinationFolder();

			if (string.IsNullOrEmpty(destFolder))
			{
				logger.Warn("User selected Cancel on exporting all face identifying thumbnails from Main menu!");
				return;
			}

			try
			{
				// Passes only the person ids to the command, together with the folder and name
				// format.
				long[] allPeopleWithFaces = peopleWithFaces.Select(p => p.Key).ToArray();
				var exportFaceIdentifyingThumbnailsCommand = new ExportFaceIdentifyingThumbnailsCommand(allPeopleWithFaces, destFolder, nameFormat);
				await CommandManager.Execute(exportFaceIdentifyingThumbnailsCommand);
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Error exporting face identifying thumbnails from People's View!");
			}
		}

		/// <summary>
		/// IsUpdateAvailable is a three-state result. True offers the installer, false reports the
		/// application is current, and null reports that the check failed. Accepting the update
		/// opens the installer link and then exits the application.
		/// </summary>
		private async Task CheckForUpdates()
		{
			var updateAvailable = await this.updateService.IsUpdateAvailable();

			if (updateAvailable == true)
			{
				// Prompt to update to latest
				var updateConfirmationResult = this.dialogService.ConfirmDialogYesNo(Resources.Strings.UpdateCheckDialog_NewVersion_Body);

				if (updateConfirmationResult == DialogResult.Yes)
				{
					this.platformServices.LaunchExternalUrl(await this.updateService.GetLatestInstallerUrl());
					this.platformServices.ExitApplication(false);
				}
			}

			if (updateAvailable == false)
			{
				// Prompt that app is up to date
				this.dialogService.AlertDialog(Resources.Strings.UpdateCheckDialog_AlreadyHaveLatest_Body);
			}

			if (updateAvailable == null)
			{
				// Prompt that update check failed
				this.dialogService.AlertDialog(Resources.Strings.UpdateCheckDialog_Failure_Body);
			}
		}

		/// <summary>
		/// Moves off the saved-for-later workspace, stops background jobs and runs the bulk
		/// command. It always navigates back to the starting workspace and restarts the jobs.
		/// </summary>
		private async Task SaveAllUnknownForLater()
		{
			var actualWorkspace = nordetiaNavigationService.GetActualWorkspace();

			try
			{   
				var updateConfirmationResult = this.dialogService.ConfirmDialogYesNo(Resources.Strings.UpdateCheckDialog_SaveAllForLater_Body);

				// This return sits inside the try, so the finally still runs on a No answer. It
				// navigates to the same workspace and starts the job manager.
				if (updateConfirmationResult == DialogResult.No)
				{
					return;
				}

				logger.Debug("Starting to update all Unknown faces as Saved For Later...");

				if (actualWorkspace == typeof(UnidentifiedWorkspaceViewModel))
				{
					// Switch to the people picker workspace if user was on the saved for later workspace
					await this.nordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsPersonPickerViewModel));
				}

				// The busy flag is set and the job manager is stopped before the command runs, so
				// background jobs are not working while faces are changed in bulk.
				await Task.Run(async () => 
				{
					this.IsCommandBeingProcessed = true;
					await RaisePropertyChanged("IsCommandBeingProcessed");
					await backgroundJobManagerService.Stop();
				});

				await CommandManager.Execute(new SaveAllUnknownForLaterCommand());
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Error executing Save All Unknown faces For Later command");
			}
			finally
			{
				// Returns to the workspace recorded before any switch. The workspace is reloaded
				// after the bulk change.
				await this.nordetiaNavigationService.NavigateToWorkspace(actualWorkspace);
				backgroundJobManagerService.Start();
				logger.Debug("Finished updating all Unknown faces as Saved For Later...");
			}
		}

		/// <summary>
		/// Saved-for-later faces are unidentified, have no suggestion, are not deleted and are
		/// flagged SavedForLater. With none, only an information dialog is shown.
		/// </summary>
		private async Task ViewSavedForLater()
		{
			bool hasSavedForLater = NordetiaDataProvider.Faces.Values.Any(f => f.IdentificationStatus == PersonIdentificationStatus.NotIdentified && 
													   f.SuggestionId == null && 
													   !f.Deleted && 
													   f.SavedForLater);

			if (!hasSavedForLater)
			{
				dialogService.InformationDialog(Resources.Strings.Dashboard_Menu_View_Saved_For_Later_None_Body, Resources.Strings.Dashboard_Menu_View_Saved_For_Later_None_Title);
				return;
			}

			// Navigate to Unknown people workspace and select the first one
			await this.nordetiaNavigationService.NavigateToWorkspace(typeof(UnidentifiedWorkspaceViewModel));

			// Published after navigation so the Unidentified workspace can move to the
			// saved-for-later faces.
			this.mvxMessenger.Publish(new Core.Messaging.NavigateToSavedForLaterMessage(this));
		}

		/// <summary>
		/// Uses the same sequence as SaveAllUnknownForLater: confirm, leave the Unidentified
		/// workspace, stop jobs, run the command. The finally returns to the starting workspace and
		/// restarts jobs, even on a No answer.
		/// </summary>
		private async Task DeleteAllUnknownSavedForLater()
		{
			var actualWorkspace = nordetiaNavigationService.GetActualWorkspace();

			try
			{   
				var updateConfirmationResult = this.dialogService.ConfirmDialogYesNo(Resources.Strings.UpdateCheckDialog_DeleteAllSavedForLater_Body);

				if (updateConfirmationResult == DialogResult.No)
				{
					return;
				}

				logger.Debug("Starting to delete all Saved For Later faces...");

				if (actualWorkspace == typeof(UnidentifiedWorkspaceViewModel))
				{
					// Switch to the people picker workspace if user was on the saved for later workspace
					await this.nordetiaNavigationService.NavigateToWorkspace(typeof(SuggestionsPersonPickerViewModel));
				}

				await Task.Run(async () => 
				{
					this.IsCommandBeingProcessed = true;
					await RaisePropertyChanged("IsCommandBeingProcessed");

					await backgroundJobManagerService.Stop();
				});

				await CommandManager.Execute(new DeleteAllSavedForLaterCommand());
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Error executing Delete All Saved For Later command");
			}
			finally
			{
				await this.nordetiaNavigationService.NavigateToWorkspace(actualWorkspace);
				backgroundJobManagerService.Start();
				logger.Debug("Finished deleting all Saved For Later faces...");
			}
		}

		/// <summary>
		/// Redo is called synchronously. Undo is awaited, and because Undo is async void its errors
		/// are logged inside the method.
		/// </summary>
		private void Redo()
		{
			try
			{
				this.CommandManager.Redo();
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Error redoing command!");
			}
		}

		private async void Undo()
		{
			try
			{
				await this.CommandManager.Undo();
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Error undoing command!");
			}
		}

		/// <summary>
		/// Attempts activation only when the subscription is not yet activated. Errors are logged
		/// and not rethrown, so startup continues.
		/// </summary>
		private async Task EnsureActivated()
		{
			// Ensure registration is activated
			if (!subscriptionActivationService.SubscriptionIsActivated())
			{
				try
				{
					await subscriptionActivationService.ActivateSubscription();
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Unexpected error attempting to activate license!");
				}
			}
		}

		/// <summary>
		/// Event handler called when the appication view model subscribes to the Peoples Count Constraint UI update message.
		/// </summary>
		private async void OnPCCMessageReceived(PeopleCountConstraintUpdateMessage message)
		{
			// Uses async void as a messenger callback. With a constraint, it copies the values
			// from the message. Without one, it resets them to zero or false and raises only the
			// four stored values.
			if (licenseManagerService.HasPeopleCountConstraint())
			{
				// Two values go to backing fields and two go through setters. Every name is then
				// raised explicitly below.
				this.warningMaxPCCReachedVisibility = message.WarningMaxPCCReachedVisibility;
				this.isPCCWarningMsgOn = message.IsPCCWarningMsgOn;
				this.IsPCCLimitReached = message.IsPCCLimitReached;
				this.AmountOfIdPeople = message.AmountOfIdPeople;

				await this.RaisePropertyChanged("WarningMaxPCCReachedVisibility");
				await this.RaisePropertyChanged("IsPCCWarningMsgOn");
				await this.RaisePropertyChanged("IsPCCLimitReached");
				await this.RaisePropertyChanged("AmountOfIdPeople");
				await this.RaisePropertyChanged("MaxIdPeople");
				await this.RaisePropertyChanged("PCCLicense");
				await this.RaisePropertyChanged("NumberOfIdPeople");
			}
			else
			{
				this.warningMaxPCCReachedVisibility = 0;
				this.isPCCWarningMsgOn = false;
				this.IsPCCLimitReached = false;
				this.AmountOfIdPeople = 0;

				await this.RaisePropertyChanged("WarningMaxPCCReachedVisibility");
				await this.RaisePropertyChanged("IsPCCWarningMsgOn");
				await this.RaisePropertyChanged("IsPCCLimitReached");
				await this.RaisePropertyChanged("AmountOfIdPeople");
			}
		}

		/// <summary>
		/// A locking message shows the overlay and, when the event id has a description, replaces
		/// the message text. An unlocking message only hides the overlay.
		/// </summary>
		private void OnApplicationLockUiMessageReceived(ApplicationLockUIMessage message)
		{
			// If process is starting then show the UI lock and get the message
			if (message.ShouldLockUi)
			{
				// An unknown event id returns null. The overlay still appears, showing the
				// previous message text.
				var lockEventDescr = ApplicationLockEvents.GetApplicationLockEventDescr(message.EventId);

				if (lockEventDescr is not null)
				{
					this.ApplicationLockDialogMessage = lockEventDescr.Message;
				}
			}

			// Set the UI visibility
			this.IsApplicationLockDialogVisible = message.ShouldLockUi;
		}

		/// <summary>
		/// Does nothing without a valid license. Evaluation and Lite licenses open the plans page.
		/// Every other type opens the billing portal, adding the licensee email when one is known.
		/// </summary>
		private void NavigateToSubscriptionManagement()
		{
			if (licenseManagerService.IsValidLicenseAvailable())
			{
				var licenseType = licenseManagerService.GetLicenseType();

				switch (licenseType)
				{
					case LicenseType.Evaluation:
					case LicenseType.Lite:
						{
							this.platformServices.LaunchExternalUrl("https://photo-app.example/plans");
						}
						break;
					default:
						{
							// Try to get the licensee email to prefill the login
							var licenseeEmail = licenseManagerService.GetLicenseeEmail();
							// The email is URL-encoded into a prefilled_email query parameter, so
							// characters such as '@' and '+' are escaped.
							string managementUrl = "https://billing.stripe.com/p/login/BILLING_PORTAL_ID";
							
							if (!string.IsNullOrEmpty(licenseeEmail))
							{
								// Add prefilled_email parameter
								var email = $"?prefilled_email={HttpUtility.UrlEncode(licenseeEmail)}";
								managementUrl += email;
							}

							this.platformServices.LaunchExternalUrl(managementUrl);
						}
						break;
				}
			}
		}

		#endregion
	}
}
