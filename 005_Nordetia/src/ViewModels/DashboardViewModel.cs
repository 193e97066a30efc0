/*
 * Runs application startup and hosts the main-menu commands. On first appearance it shows a splash
 * view and loads the license. With a valid license it checks the license, activates the
 * subscription, offers any available update, opens the people workspace and marks the application
 * initialized. Without one it hosts a welcome view model and restarts that sequence when the
 * license changes. While the view is visible it mirrors task reports, command-processing status,
 * people-count constraint messages and application-lock messages into bindable properties, and
 * ViewDisappeared removes each of those subscriptions. The remaining methods back menu commands
 * that navigate, open external URLs, or run commands through CommandManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Common;
using Nordetia.Core.Messaging;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Api.Models;
using Nordetia.Core.Services.Export;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Most bindable state uses SetProperty setters. The people-count fields are also written
    /// directly and then announced with explicit RaisePropertyChanged calls, so both paths must
    /// stay in step.
    /// </summary>
    public class DashboardViewModel : NordetiaViewModel
    {
        /// <summary>
        /// One static logger shared by all instances of this view model.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly ITaskReportingService _taskReportingService;
        private readonly INordetiaNavigationService _nordetiaNavigationService;
        private readonly ILicenseManagerService _licenseManagerService;
        private readonly IDialogService _dialogService;
        private readonly IPlatformServices _platformServices;
        private readonly IApplicationManagerService _applicationManagerService;
        private readonly IApplicationUpgradeService _upgradeService;
        private readonly IUpdateService _updateService;
        private readonly IBackgroundJobManagerService _backgroundJobManagerService;
        private readonly IMvxViewModelLoader _viewModelLoader;
        private readonly IOnboardingApi _onboardingApi;
        private readonly IMvxMessenger _messenger;
        private readonly ISubscriptionActivationService _subscriptionActivationService;
        private readonly IJobQueue _jobQueue;
        private readonly IPhotoExportService _photoExportService;
        /// <summary>
        /// Messenger tokens created in ViewAppearing and disposed in ViewDisappeared. They are kept
        /// in fields because an MvvmCross messenger subscription lasts only while its token is
        /// referenced.
        /// </summary>
        private MvxSubscriptionToken _constraintSubscriptionToken;
        private MvxSubscriptionToken _applicationLockSubscriptionToken;

        public DashboardViewModel(ITaskReportingService taskReportingService, INordetiaNavigationService nordetiaNavigationService,
            ILicenseManagerService licenseManagerService, IDialogService dialogService, IApplicationManagerService applicationManagerService,
            IApplicationUpgradeService upgradeService, IBackgroundJobManagerService backgroundJobManagerService, 
            IUpdateService updateService, IPlatformServices platformServices, IMvxViewModelLoader viewModelLoader,
            IOnboardingApi onboardingApi, IMvxMessenger mvxMessenger,
            ISubscriptionActivationService subscriptionActivationService,
            IJobQueue jobQueue, IPhotoExportService photoExportService)
        {
            // The backing fields are set directly, so no change notifications fire during
            // construction; the values equal the type defaults.
            _isPCCWarningMsgOn = false;
            _isPCCLimitReached = false;
            _warningMaxPCCReachedVisibility = 0;
            _amountOfIdPeople = 0;
            _showWelcomeScreen = false;

            _taskReportingService = taskReportingService;
            _nordetiaNavigationService = nordetiaNavigationService;
            _licenseManagerService = licenseManagerService;
            _dialogService = dialogService;
            _applicationManagerService = applicationManagerService;
            _upgradeService = upgradeService;
            _updateService = updateService;
            _platformServices = platformServices;
            _viewModelLoader = viewModelLoader;
            _onboardingApi = onboardingApi;
            _messenger = mvxMessenger;
            _subscriptionActivationService = subscriptionActivationService;
            _jobQueue = jobQueue;
            _photoExportService = photoExportService;
            _backgroundJobManagerService = backgroundJobManagerService;
        }

        /// <summary>
        /// Set only on the startup path where no valid license is found; on the licensed path it
        /// stays null.
        /// </summary>
        public WelcomeViewModel WelcomeViewModel { get; private set; }

        private IMvxCommand _close;
        /// <summary>
        /// Each command is created on first access and cached in its backing field, so every
        /// binding receives the same instance.
        /// </summary>
        public IMvxCommand CloseCommand => _close ??= new MvxCommand(Close);
        private IMvxCommand _openImportDialog;
        public IMvxCommand OpenImportDialogCommand => _openImportDialog ??= new MvxCommand(OpenImportDialog);
        private IMvxCommand _exportAllFaceIdentifyingThumbnailsCommand;

        public IMvxCommand ExportAllFaceIdentifyingThumbnailsCommand =>
            _exportAllFaceIdentifyingThumbnailsCommand ??= new MvxCommand(ExportAllFaceIdentifyingThumbnails);
        private IMvxCommand _showAbout;
        public IMvxCommand ShowAboutDialogCommand => _showAbout ??= new MvxCommand(ShowAboutDialog);
        private IMvxCommand _checkForUpdates;
        public IMvxCommand CheckForUpdatesCommand => _checkForUpdates ??= new MvxCommand(CheckForUpdates);
        private IMvxCommand _displayReleaseNotes;
        public IMvxCommand DisplayReleaseNotesCommand => _displayReleaseNotes ??= new MvxCommand(DisplayReleaseNotes);

        private IMvxCommand _displayPlans;
        public IMvxCommand DisplayPlansCommand => _displayPlans ??= new MvxCommand(DisplayPlans);

        private IMvxCommand _showRegistration;
        public IMvxCommand ShowRegistrationDialogCommand => _showRegistration ??= new MvxCommand(ShowRegistration);

        private IMvxCommand _showLicensing;
        public IMvxCommand ShowLicensingDialogCommand => _showLicensing ??= new MvxCommand(ShowLicensing);

        private IMvxCommand _subscriptionAndBillingCommand;
        public IMvxCommand SubscriptionAndBillingCommand => _subscriptionAndBillingCommand ??= new MvxCommand(SubscriptionAndBilling);


        private IMvxCommand _supportRequest;
        public IMvxCommand SubmitSupportRequest => _supportRequest ??= new MvxCommand(SubmitSupport);
        private IMvxCommand _displayUsergGuide;
        public IMvxCommand DisplayUserGuideCommand => _displayUsergGuide ??=  new MvxCommand(DisplayUserGuide);

        private IMvxCommand _undo;
        public IMvxCommand UndoCommand => _undo ??= new MvxCommand(Undo);

        private IMvxCommand _redo;
        public IMvxCommand RedoCommand => _redo ??= new MvxCommand(Redo);


        private IMvxCommand _unknownSaveAllForLater;
        /// <summary>
        /// These two commands are bound from the unknown-people grid's context menu rather than the
        /// main menu.
        /// </summary>
        public IMvxCommand SaveAllUnknownForLaterCommand => _unknownSaveAllForLater ??= new MvxCommand(SaveAllUnknownForLater);

        private IMvxCommand _unknownDeleteAllSavedForLater;
        public IMvxCommand DeleteAllUnknownSavedForLaterCommand => _unknownDeleteAllSavedForLater ??= new MvxCommand(DeleteAllUnknownSavedForLater);

        private IMvxCommand _checkImageFileSupportCommand;

        public IMvxCommand CheckImageFileSupportCommand =>
            _checkImageFileSupportCommand ??= new MvxCommand(ShowExtendedImageSupportDialog);

        private string _applicationLockDialogMessage;

        /// <summary>
        /// Changed only when a lock message resolves to a known event descriptor. After an unlock
        /// it keeps the last text, which shows again if a later lock has no descriptor.
        /// </summary>
        public string ApplicationLockDialogMessage
        {
            get => _applicationLockDialogMessage;
            private set => SetProperty(ref _applicationLockDialogMessage, value);
        }

        private bool _isApplicationLockDialogVisible;

        /// <summary>
        /// Follows ShouldLockUi of every application-lock message, whether or not a descriptor was
        /// found.
        /// </summary>
        public bool IsApplicationLockDialogVisible
        {
            get => _isApplicationLockDialogVisible;
            private set => SetProperty(ref _isApplicationLockDialogVisible, value);
        }

        /// <summary>
        /// Also written through its backing field in PeopleCountConstraintUpdate and
        /// CheckLicenseStoredServerSide, which then raise the change explicitly.
        /// </summary>
        public bool IsPCCWarningMsgOn
        {
            get => _isPCCWarningMsgOn;
            private set => SetProperty(ref _isPCCWarningMsgOn, value);
        }

        public bool IsPCCLimitReached
        {
            get => _isPCCLimitReached;
            private set => SetProperty(ref _isPCCLimitReached, value);
        }

        /// <summary>
        /// Like IsPCCWarningMsgOn, this is often written through its field with an explicit
        /// notification afterwards.
        /// </summary>
        public int WarningMaxPCCReachedVisibility
        {
            get => _warningMaxPCCReachedVisibility;
            private set => SetProperty(ref _warningMaxPCCReachedVisibility, value);
        }

        public int AmountOfIdPeople
        {
            get => _amountOfIdPeople;
            private set => SetProperty(ref _amountOfIdPeople, value);
        }

        /// <summary>
        /// Reads the same field as AmountOfIdPeople but has no setter, so bindings see a change
        /// only when NumberOfIdPeople is raised explicitly.
        /// </summary>
        public int NumberOfIdPeople => _amountOfIdPeople;

        /// <summary>
        /// Read live from the license manager on each get. The view learns of changes only through
        /// the explicit raises after a constraint update.
        /// </summary>
        public uint MaxIdPeople => _licenseManagerService.MaxIdPeopleAllowed;

        public string PCCLicense => _licenseManagerService.PCCLicense;

        private bool _isPCCWarningMsgOn;
        private bool _isPCCLimitReached;
        private int _warningMaxPCCReachedVisibility;
        private int _amountOfIdPeople;
        private bool _isFinishedLoading;
        private bool _showWelcomeScreen;

        /// <summary>
        /// Set to true once StartApplication has opened the people workspace; nothing in this class
        /// sets it back to false.
        /// </summary>
        public bool IsFinishedLoading
        {
            get => _isFinishedLoading;
            set => SetProperty(ref _isFinishedLoading, value);
        }

        public bool ShowWelcomeScreen
        {
            get => _showWelcomeScreen;
            set => SetProperty(ref _showWelcomeScreen, value);
        }

        

        private bool _isCommandBeingProcessed;

        /// <summary>
        /// Set by StartApplication, by command-processing events and by the bulk unknown-people
        /// operations. Only StartApplication and HandleCommandProcessingNotification clear it.
        /// </summary>
        public bool IsCommandBeingProcessed
        {
            get => _isCommandBeingProcessed;
            private set => SetProperty(ref _isCommandBeingProcessed, value);
        }

        private string _reportMessage;

        public string ReportMessage
        {
            get => _reportMessage;
            private set => SetProperty(ref _reportMessage, value);
        }

        private string _reportCategory;

        public string ReportCategory
        {
            get => _reportCategory;
            private set => SetProperty(ref _reportCategory, value);
        }

        private int _reportProgress;

        public int ReportProgress
        {
            get => _reportProgress;
            private set => SetProperty(ref _reportProgress, value);
        }

        private int _reportCurrentItem;

        public int ReportCurrentItem
        {
            get => _reportCurrentItem;
            private set => SetProperty(ref _reportCurrentItem, value);
        }

        private int _reportTotalItems;

        public int ReportTotalItems
        {
            get => _reportTotalItems;
            private set => SetProperty(ref _reportTotalItems, value);
        }

        /// <summary>
        /// Hours, minutes and seconds hold one remaining-time value split into parts by
        /// HandleTaskReportNotification.
        /// </summary>
        private int _reportEstimatedHoursRemaining;

        public int ReportEstimatedHoursRemaining
        {
            get => _reportEstimatedHoursRemaining;
            private set => SetProperty(ref _reportEstimatedHoursRemaining, value);
        }

        private int _reportEstimatedMinutesRemaining;

        public int ReportEstimatedMinutesRemaining
        {
            get => _reportEstimatedMinutesRemaining;
            private set => SetProperty(ref _reportEstimatedMinutesRemaining, value);
        }

        private int _reportEstimatedSecondsRemaining;

        public int ReportEstimatedSecondsRemaining
        {
            get => _reportEstimatedSecondsRemaining;
            private set => SetProperty(ref _reportEstimatedSecondsRemaining, value);
        }

        /// <summary>
        /// True only when the latest progress report carried an estimate. A null report does not
        /// reset it.
        /// </summary>
        private bool _reportEstimatedTimeRemainingAvailable;

        public bool ReportEstimatedTimeRemainingAvailable
        {
            get => _reportEstimatedTimeRemainingAvailable;
            private set => SetProperty(ref _reportEstimatedTimeRemainingAvailable, value);
        }

        /// <summary>
        /// Set true for every non-null report, including reports without progress, and cleared only
        /// by a null report.
        /// </summary>
        private bool _progressiveActionInProgress;

        public bool ProgressiveActionInProgress
        {
            get => _progressiveActionInProgress;
            private set => SetProperty(ref _progressiveActionInProgress, value);
        }

        private bool _ongoingActionInProgress;

        public bool OngoingActionInProgress
        {
            get => _ongoingActionInProgress;
            private set => SetProperty(ref _ongoingActionInProgress, value);
        }

        /// <summary>
        /// Evaluated on every read; no change notification is raised for it here.
        /// </summary>
        public bool IsAddLibraryFeatureSupported => _licenseManagerService.IsFeatureSupported(SupportedFeature.AddLibrary);

        /// <summary>
        /// Subscribes on the main thread so the handlers can set bound properties directly. Each
        /// appearance creates fresh tokens, which ViewDisappeared disposes.
        /// </summary>
        public override void ViewAppearing()
        {
            base.ViewAppearing();

            _constraintSubscriptionToken = _messenger.SubscribeOnMainThread<PeopleCountConstraintUpdateMessage>(PeopleCountConstraintUpdate);
            _applicationLockSubscriptionToken = _messenger.SubscribeOnMainThread<ApplicationLockUIMessage>(ApplicationLockUIHandler);
        }

        private void ApplicationLockUIHandler(ApplicationLockUIMessage message)
        {
            if (message.ShouldLockUi)
            {
                // The lookup can return null for an unknown event id. The dialog is still shown in
                // that case, with whatever message it last held.
                ApplicationLockEventDescr applicationLockEventDesc = ApplicationLockEvents.GetApplicationLockEventDescr(message.EventId);
                if (applicationLockEventDesc != null)
                {
                    ApplicationLockDialogMessage = applicationLockEventDesc.Message;
                }
            }

            IsApplicationLockDialogVisible = message.ShouldLockUi;
        }

        public override void ViewAppeared()
        {
            // Logging configuration is refreshed first. If that returns false, the startup
            // sequence below tries once more after the license is handled.
            bool isLoggingLevelUpdated = NLogConfiguration.UpdateLoggingLevel();

            Logger.Trace("DashboardViewModel.ViewAppeared() - Entry");
            base.ViewAppeared();

            // Startup runs only until StartApplication calls SetInitialized. Later appearances
            // skip straight to the event hookups at the end of this method.
            if (!_applicationManagerService.IsInitialized())
            {
                  // Startup runs from a thread-pool task that waits 250 ms and then marshals all
                  // UI work back to the main thread with InvokeOnMainThread.
                  Task.Run(() =>
                {
                    // pause momentarily before continuing otherwise this viewmodel loads before the UI is visible.
                    Thread.Sleep(250);
                    InvokeOnMainThread(async () =>
                    {
                        // The splash view returns a bool result; false exits the application and
                        // skips the rest of startup.
                        if (!await NavigationService.Navigate<SplashViewModel, bool, bool>(true))
                        {
                            _platformServices.ExitApplication(true);
                            return;
                        }

                        // The license is loaded here and loaded again inside
                        // CheckLicenseStoredServerSide.
                        _licenseManagerService.LoadLicense();
                        if (_licenseManagerService.IsValidLicenseAvailable())
                        {
                            // If the check returns false, StartApplication is not called, so the
                            // workspace is not opened and the application is not marked
                            // initialized.
                            if (await CheckLicenseStoredServerSide(true))
                            {
                                ShowWelcomeScreen = false;
                                await StartApplication();
                            }
                        }
                        else
                        {
                            // The welcome view model is created with the loader rather than
                            // navigated to, so the dashboard can host it through the
                            // WelcomeViewModel property. LicenseChanged then retries startup
                            // through OnLicenseChanged.
                            ShowWelcomeScreen = true;

                            WelcomeViewModel = (WelcomeViewModel)_viewModelLoader.LoadViewModel(
                                MvxViewModelRequest.GetDefaultRequest(typeof(WelcomeViewModel)), null, null
                            );

                            WelcomeViewModel.LicenseChanged += OnLicenseChanged;
                            await RaisePropertyChanged(() => WelcomeViewModel);
                        }

                        await RaisePropertyChanged(() => ShowWelcomeScreen);

                        if (!isLoggingLevelUpdated)
                            NLogConfiguration.UpdateLoggingLevel();

                        // These upgrade checks run after either license branch, including when the
                        // welcome screen is showing.
                        await _upgradeService.CheckMultipleFaceTemplatesDetected();

                        await _upgradeService.IsFaceTemplateUpgradeNeeded("DashboardViewModel");

                        await _upgradeService.CheckUpdateSavedForLaterPersonId();
                    });

                });

            }

            // Handlers are attached on every appearance, before the background startup has
            // finished. ViewDisappeared detaches them with matching -= calls, so each appearance
            // adds exactly one of each.
            _taskReportingService.TaskReportReceived += HandleTaskReportNotification;
            _applicationManagerService.CommandProcessingStatus += HandleCommandProcessingNotification;
        }

        /// <summary>
        /// The order is fixed: activate the subscription, offer any update, clear the busy flag,
        /// open the people workspace, then mark the application initialized. Accepting the update
        /// opens the installer URL and exits before the workspace is reached.
        /// </summary>
        private async Task StartApplication()
        {
            ShowWelcomeScreen = false;
            IsCommandBeingProcessed = true;
            try
            {
                await ActivateSubscription();

                bool? isUpdateAvailable = await _updateService.IsUpdateAvailable();
                // A null result from a failed check is treated as "no update", and no dialog is
                // shown. CheckForUpdatesImpl reports that case to the user instead.
                if (isUpdateAvailable.GetValueOrDefault(false))
                {
                    DialogResult userChoice = _dialogService.ConfirmDialogYesNo(Strings.UpdateCheckDialog_NewVersion_Body);
                    if (userChoice == DialogResult.Yes)
                    {
                        IPlatformServices platformServices = _platformServices;
                        string url = await _updateService.GetLatestInstallerUrl();
                        platformServices.LaunchExternalUrl(url);

                        _platformServices.ExitApplication(false);
                    }
                }
            }
            finally
            {
                // The finally clears the busy flag even if the update check throws. Such an
                // exception still propagates, so navigation and SetInitialized are skipped.
                IsCommandBeingProcessed = false;
            }

            await _nordetiaNavigationService.NavigateToWorkspace(typeof(PeopleViewModel), null);

            IsFinishedLoading = true;
            // After this call, later ViewAppeared calls no longer run the startup sequence.
            _applicationManagerService.SetInitialized();
            await RaisePropertyChanged(() => ShowWelcomeScreen);

        }

        /// <summary>
        /// Only CommandProcessingStarted sets the busy flag; every other status value clears it.
        /// </summary>
        private void HandleCommandProcessingNotification(object sender, CommandProcessingStatus commandProcessingStatus)
        {
            switch (commandProcessingStatus)
            {
                case CommandProcessingStatus.CommandProcessingStarted:
                    IsCommandBeingProcessed = true;
                    break;

                default:
                    IsCommandBeingProcessed = false;
                    break;
            }
        }

        #region - Task Reporting
        /// <summary>
        /// A null report resets the progress display. Otherwise the report is mapped according to
        /// whether it carries Progress, and every non-null report then copies its message and
        /// category.
        /// </summary>
        private void HandleTaskReportNotification(Object sender, TaskReportEventArgs taskReport)
        {
            if (taskReport == null)
            {
                ReportMessage = "";
                ReportCategory = "";
                OngoingActionInProgress = false;
                ProgressiveActionInProgress = false;
                ReportProgress = 0;
                ReportCurrentItem = 0;
                ReportTotalItems = 0;
                ReportEstimatedHoursRemaining = 0;
                ReportEstimatedMinutesRemaining = 0;
                ReportEstimatedSecondsRemaining = 0;
            }
            else
            {
                // Progress is known to be non-null inside this branch, so the null alternatives in
                // the conditionals below always take their non-null side.
                if (taskReport.Progress != null)
                {
                    // progressive actions (i.e. ones that have progress)
                    OngoingActionInProgress = taskReport.IsOngoing;
                    ProgressiveActionInProgress = (taskReport.Progress != null) ? true : false;
                    ReportProgress = (taskReport.Progress == null) ? 0 : taskReport.Progress.PercentComplete;

                    // Shows a one-based item number that stops at Max. With Max 10 and Current 4
                    // it shows 5; with Current 9 it shows 10. Once the shown value equals the
                    // report's Max, it stays at that value regardless of Current, including for a
                    // later task with the same Max.
                    ReportCurrentItem = 
                        (taskReport.Progress == null) ? 0 :
                        (ReportCurrentItem == taskReport.Progress.Max) ? ReportCurrentItem : 
                            taskReport.Progress.Current + 1;

                    ReportTotalItems = (taskReport.Progress == null) ? 0 : taskReport.Progress.Max;
                    if (taskReport.Progress != null)
                    {
                        // A null estimate clears the availability flag, and the time parts below
                        // become zero.
                        int? remainingSeconds = taskReport.Progress.EstimatedTimeRemainingSeconds;
                        int remainingSecondsLeft = 0;
                        if (remainingSeconds != null)
                        {
                            remainingSecondsLeft = remainingSeconds.Value;
                            ReportEstimatedTimeRemainingAvailable = true;
                        }
                        else
                        {
                            ReportEstimatedTimeRemainingAvailable = false;
                        }

                        // Zero or negative estimates set every part to zero. The availability flag
                        // stays true for an explicit zero.
                        if (remainingSecondsLeft > 0)
                        {
                            // Splits whole seconds into parts. For example, 3725 gives 1 hour,
                            // leaving 125, which gives 2 minutes and 5 seconds.
                            int hours = remainingSecondsLeft / 3600;
                            remainingSecondsLeft -= hours * 3600;
                            int minutes = remainingSecondsLeft / 60;
                            remainingSecondsLeft -= minutes * 60;
                            int seconds = remainingSecondsLeft;

                            ReportEstimatedHoursRemaining = hours;
                            ReportEstimatedMinutesRemaining = minutes;
                            ReportEstimatedSecondsRemaining = seconds;
                        }
                        else
                        {
                            ReportEstimatedHoursRemaining = 0;
                            ReportEstimatedMinutesRemaining = 0;
                            ReportEstimatedSecondsRemaining = 0;
                        }
                    }
                }
                else
                {
                    // non-progressive actions (i.e. ones that don't have progress, but are ongoing)
                    OngoingActionInProgress = taskReport.IsOngoing;
                    // Progress is null in this branch, so ReportProgress keeps its previous value.
                    // ProgressiveActionInProgress is still set true.
                    ReportProgress = (taskReport.Progress == null) ? ReportProgress : taskReport.Progress.PercentComplete;
                    ProgressiveActionInProgress = true;
                }
            }

            if (taskReport != null)
            {
                ReportMessage = taskReport.Message;
                ReportCategory = taskReport.Category;
            }
        }
        #endregion

        /// <summary>
        /// Runs on the main thread through the messenger subscription. Two values go through their
        /// backing fields and two through setters, and every affected property, including the
        /// computed ones, is then raised explicitly.
        /// </summary>
        private async void PeopleCountConstraintUpdate(PeopleCountConstraintUpdateMessage message)
        {
            if (_licenseManagerService.HasPeopleCountConstraint())
            {
                _warningMaxPCCReachedVisibility = message.WarningMaxPCCReachedVisibility;
                _isPCCWarningMsgOn = message.IsPCCWarningMsgOn;
                IsPCCLimitReached = message.IsPCCLimitReached;
                AmountOfIdPeople = message.AmountOfIdPeople;

                await RaisePropertyChanged(() => WarningMaxPCCReachedVisibility);
                await RaisePropertyChanged(() => IsPCCWarningMsgOn);
                await RaisePropertyChanged(() => IsPCCLimitReached);
                await RaisePropertyChanged(() => AmountOfIdPeople);
                await RaisePropertyChanged(() => MaxIdPeople);
                await RaisePropertyChanged(() => PCCLicense);
                await RaisePropertyChanged(() => NumberOfIdPeople);

            }
            else
            {
                // Without a people-count constraint the values are reset. MaxIdPeople, PCCLicense
                // and NumberOfIdPeople are not re-raised in this case.
                _warningMaxPCCReachedVisibility = 0;
                _isPCCWarningMsgOn = false;
                IsPCCLimitReached = false;
                AmountOfIdPeople = 0;

                await RaisePropertyChanged(() => WarningMaxPCCReachedVisibility);
                await RaisePropertyChanged(() => IsPCCWarningMsgOn);
                await RaisePropertyChanged(() => IsPCCLimitReached);
                await RaisePropertyChanged(() => AmountOfIdPeople);
            }
        }

        /// <summary>
        /// Undoes everything ViewAppearing and ViewAppeared attached. The tokens are set to null so
        /// a second call skips disposal.
        /// </summary>
        public override void ViewDisappeared()
        {
            Logger.Trace("DashboardViewModel.ViewDisappeared() - Entry");
            _taskReportingService.TaskReportReceived -= HandleTaskReportNotification;
            _applicationManagerService.CommandProcessingStatus -= HandleCommandProcessingNotification;

            if (_constraintSubscriptionToken != null)
            {
                _constraintSubscriptionToken.Dispose();
                _constraintSubscriptionToken = null;
            }

            if (_applicationLockSubscriptionToken != null)
            {
                _applicationLockSubscriptionToken.Dispose();
                _applicationLockSubscriptionToken = null;
            }

            base.ViewDisappeared();
        }

        #region - Command menu DashboardViewModel members
        private void Close()
        {
            NavigationService.Close(this);
        }

        private void OpenImportDialog()
        {
            NavigationService.Navigate<ImportSelectParametersViewModel>();
        }

        private async void ExportAllFaceIdentifyingThumbnails()
        {
            await ExportFaceIdentifyingThumbnails();
        }

        /// <summary>
        /// Does nothing, and shows nothing, when no person is Identified. Otherwise it asks for a
        /// folder, passes the keys of all Identified people to the export command, and logs any
        /// exception instead of surfacing it.
        /// </summary>
        public async Task ExportFaceIdentifyingThumbnails()
        {
            if (NordetiaDataProvider.People.Count(p => p.Value.IdentificationStatus == PersonIdentificationStatus.Identified) > 0)
            {
                // Launch destination folder dialog
                string outputFolder = _photoExportService.ChooseDestinationFolder();
                // A cancelled or empty folder choice ends the export with only a log warning.
                if (string.IsNullOrEmpty(outputFolder))
                {
                    Logger.Warn("No destination folder chosen for exporting 'face identifying thumbnails'");
                    return;
                }

                try
                {
                    ExportFaceIdentifyingThumbnailsCommand saveThumbsCmd =
                        new ExportFaceIdentifyingThumbnailsCommand(NordetiaDataProvider.People
                                        .Where(p => p.Value.IdentificationStatus == PersonIdentificationStatus.Identified)
                                        .Select(p => p.Key).ToArray(),
                                    outputFolder);
                    await CommandManager.Execute(saveThumbsCmd);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Exporting all 'face identifying thumnails' caught throw.");
                }
            }
        }

        private void ShowAboutDialog()
        {
            NavigationService.Navigate<AboutViewModel>();
        }

        private async void CheckForUpdates()
        {
            await CheckForUpdatesImpl();
        }

        /// <summary>
        /// Handles three outcomes: true offers the installer and exits if accepted, false reports
        /// that the latest version is installed, and null reports that the check failed.
        /// </summary>
        private async Task CheckForUpdatesImpl()
        {
            bool? isUpdateAvailable = await _updateService.IsUpdateAvailable();
            if (isUpdateAvailable == true)
            {
                var userChoice = _dialogService.ConfirmDialogYesNo(
                                        Nordetia.ViewModels.Resources.Strings.UpdateCheckDialog_NewVersion_Body);
                if (userChoice == DialogResult.Yes)
                {
                    IPlatformServices urlProvider = _platformServices;
                    string url = await _updateService.GetLatestInstallerUrl();
                    urlProvider.LaunchExternalUrl(url);

                    _platformServices.ExitApplication(false);
                }
            }
            else if (isUpdateAvailable != null)
            {
                _dialogService.AlertDialog(Nordetia.ViewModels.Resources.Strings.UpdateCheckDialog_AlreadyHaveLatest_Body);
            }
            else
            {
                _dialogService.AlertDialog(Nordetia.ViewModels.Resources.Strings.UpdateCheckDialog_Failure_Body);
            }
        }
        private void DisplayReleaseNotes()
        {
            _platformServices.LaunchExternalUrl(UrlConstants.ReleaseNotes);
        }

        /// <summary>
        /// DisplayPlans and SubscriptionAndBilling both open the same licensing page through
        /// LaunchLicensingWebpage.
        /// </summary>
        private void DisplayPlans()
        {
            LaunchLicensingWebpage();
        }

        private void ShowRegistration()
        {
            NavigationService.Navigate<RegistrationViewModel>();
        }


        private void ShowLicensing()
        {
            NavigationService.Navigate<LicenseViewModel>();
        }

        private void SubscriptionAndBilling()
        {
            LaunchLicensingWebpage();
        }


        /// <summary>
        /// A support request only builds a local log archive; nothing is sent from here.
        /// </summary>
        private void SubmitSupport()
        {
            CreateLogArchive();
        }

        private void DisplayUserGuide()
        {
            _platformServices.LaunchExternalUrl(UrlConstants.UserGuideOnline);
        }

        private void Undo()
        {
            // The result is not awaited; UndoChangesAsync runs as async void and logs its own
            // failures.
            UndoChangesAsync();
        }

        private async void UndoChangesAsync()
        {
            try
            {
                await CommandManager.Undo();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Undo operation failed");
            }
        }

        private void Redo()
        {
            try
            {
                // Redo is called without await, so the catch covers only exceptions raised during
                // the call itself.
                CommandManager.Redo();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Redo operation failed");
            }
        }

        //NOTE: these commands are not accessible from the main menu, but in the context menu on the unknown people grid
        private async void SaveAllUnknownForLater()
        {
            await AskSaveAllUnknownForLaterAsync();
        }

        /// <summary>
        /// The current workspace is recorded before the prompt. Because the No return sits inside
        /// the try, declining still runs the finally block, which re-navigates to the recorded
        /// workspace and calls Start on the job manager.
        /// </summary>
        private async Task AskSaveAllUnknownForLaterAsync()
        {
            Type workspace = _nordetiaNavigationService.GetActualWorkspace();
            try
            {
                try
                {
                    DialogResult userChoice = _dialogService.ConfirmDialogYesNo(Nordetia.ViewModels.Resources.Strings.UpdateCheckDialog_SaveAllForLater_Body);
                    if (userChoice == DialogResult.No)
                    {
                        return;
                    }

                    Logger.Debug("SaveAllUnknownForLater operation started");
                    // Leaves the unidentified workspace before the bulk command runs; the finally
                    // block navigates back to it.
                    if (workspace == typeof(UnidentifiedWorkspaceViewModel))
                    {
                        await _nordetiaNavigationService.NavigateToWorkspace(typeof(PeopleViewModel), null);
                    }

                    // Background jobs are stopped on a thread-pool thread and awaited before the
                    // command executes.
                    await Task.Run(StopBackgroundJobsForSaveAllAsync);

                    await CommandManager.Execute(new SaveAllUnknownForLaterCommand());
                }
                catch (Exception e)
                {
                    Logger.Error(e, "SaveAllUnknownForLater operation failed");
                }
            }
            finally
            {
                // This runs after success, failure or a declined prompt: the original workspace is
                // restored, then background jobs are restarted.
                await _nordetiaNavigationService.NavigateToWorkspace(workspace, null);
                _backgroundJobManagerService.Start();
                Logger.Debug("SaveAllUnknownForLater operation completed");
            }
        }

        private async void DeleteAllUnknownSavedForLater()
        {
            await DeleteAllUnknownSavedForLaterAsync();
        }
        /// <summary>
        /// Follows the same workspace, stop, execute and restart sequence as
        /// AskSaveAllUnknownForLaterAsync, including the finally block running when the user
        /// declines.
        /// </summary>
        private async Task DeleteAllUnknownSavedForLaterAsync()
        {
            Type workspace = _nordetiaNavigationService.GetActualWorkspace();
            try
            {
                try
                {
                    var userChoice = _dialogService.ConfirmDialogYesNo(Nordetia.ViewModels.Resources.Strings.UpdateCheckDialog_DeleteAllSavedForLater_Body);
                    if (userChoice == DialogResult.No)
                    {
                        return;
                    }

                    Logger.Debug("DeleteAllUnknownSavedForLater operation started");
                    if (workspace == typeof(UnidentifiedWorkspaceViewModel))
                    {
                        await _nordetiaNavigationService.NavigateToWorkspace(typeof(PeopleViewModel), null);
                    }

                    await Task.Run(StopBackgroundJobsForDeleteAllAsync);

                    await CommandManager.Execute(new DeleteAllSavedForLaterCommand());
                }
                catch (Exception e)
                {
                    Logger.Error(e, "DeleteAllUnknownSavedForLater operation failed");
                }
            }
            finally
            {
                await _nordetiaNavigationService.NavigateToWorkspace(workspace, null);
                _backgroundJobManagerService.Start();
                Logger.Debug("DeleteAllUnknownSavedForLater operation completed");
            }
        }

        /// <summary>
        /// Marks the UI busy and stops background jobs. Neither this method nor its delete twin
        /// clears the flag; a later non-started command status does.
        /// </summary>
        private async Task StopBackgroundJobsForSaveAllAsync()
        {
            IsCommandBeingProcessed = true;
            await RaisePropertyChanged(() => IsCommandBeingProcessed);
            await _backgroundJobManagerService.Stop();
        }

        private async Task StopBackgroundJobsForDeleteAllAsync()
        {
            IsCommandBeingProcessed = true;
            await RaisePropertyChanged(() => IsCommandBeingProcessed);
            await _backgroundJobManagerService.Stop();
        }

        private void ShowExtendedImageSupportDialog()
        {
            NavigationService.Navigate<ExtendedImageSupportViewModel>();
        }
        #endregion

        #region - HelperMethods
        /// <summary>
        /// Raised by the welcome view model. It re-runs the license check and, if the check passes,
        /// the full StartApplication sequence.
        /// </summary>
        private async void OnLicenseChanged(object sender, EventArgs e)
        {
            if (await CheckLicenseStoredServerSide(false))
            {
                await StartApplication();
            }
        }

        /// <summary>
        /// Returns whether startup may continue. A missing license or a cancelled one prompts for
        /// registration, and the registration result becomes the return value. An expired license
        /// keeps the true from IsValidLicenseAvailable whatever dialogs are shown. Any exception is
        /// logged and yields false.
        /// </summary>
        private async Task<bool> CheckLicenseStoredServerSide(bool enableServerLicenseCheck)
        {
            try
            {
                _licenseManagerService.LoadLicense();

                LicenseType licenseType = _licenseManagerService.GetLicenseType();

                Logger.Debug("License type is {0}", licenseType);
                bool isLicenseConfirmedValid = _licenseManagerService.IsValidLicenseAvailable();

                if (!isLicenseConfirmedValid)
                {
                    Logger.Info("No license available");

                    DialogResult userDialogChoice = _dialogService.ConfirmDialogOkCancel(Strings.Dashboard_NoLicenseAlert,
                        Strings.Dashboard_NoLicenseAlert_Title);
                    if (userDialogChoice == DialogResult.OK)
                    {
                        // The registration view returns a bool, which replaces the validity
                        // result.
                        isLicenseConfirmedValid = await NavigationService.Navigate<RegistrationViewModel, bool, bool>(true);
                    }
                }
                else if (_licenseManagerService.IsLicenseExpired())
                {
                    Logger.Info("License expired on {0}", _licenseManagerService.GetLicenseExpiryDate());
                    int daysLate = 0;

                    DateTime? licenseExpiryDate = _licenseManagerService.GetLicenseExpiryDate();

                    if (licenseExpiryDate.HasValue)
                        daysLate = (DateTime.Today - _licenseManagerService.GetLicenseExpiryDate().Value).Days + 1;

                    // Passed to the expiry dialog; it opens the clicked link's value as an
                    // external URL and reports it as handled.
                    Func<object, bool> linkLicenseHandler = s =>
                    {
                        _platformServices.LaunchExternalUrl(s.ToString());
                        return true;
                    };

                    LicenseType licenseError = _licenseManagerService.GetLicenseType();

                    switch (licenseError)
                    {
                        case LicenseType.Evaluation:
                            await _dialogService.ShowLicenseExpiryReminderDialog(new LicenseExpiryReminderViewModelParameters()
                            {
                                BodyText = Strings.LicenseReminder_Eval_Expired,
                                LicenseDialogLinkText = Strings.LicenseReminder_LinkText1
                            });
                            break;

                        case LicenseType.Subscription:
                        case LicenseType.Full:
                            // For paid license types the server may hold a renewed license. On
                            // success the renewed dialog shows the expiry date read after
                            // ValidateLicenseWithServer has run; otherwise the expired dialog
                            // shows daysLate and a help link.
                            bool isLicenseConfirmedValidByServer = await ValidateLicenseWithServer();
                            
                            if (isLicenseConfirmedValidByServer)
                            {
                                _dialogService.DispatchAlertDialog(string.Format(
                                        Nordetia.ViewModels.Resources.Strings.Dialog_LicenseRenewed,
                                        _licenseManagerService.GetLicenseExpiryDate()),
                                        Nordetia.ViewModels.Resources.Strings.Dialog_LicenseRenewedTitle);
                            }
                            else
                            {
                                _dialogService.DispatchAlertDialog(string.Format(
                                        Nordetia.ViewModels.Resources.Strings.Dialog_LicenseExpired, daysLate),
                                        Nordetia.ViewModels.Resources.Strings.Dialog_LicenseExpiredTitle,
                                        UrlConstants.LicensingHelp,
                                        Nordetia.ViewModels.Resources.Strings.Dialog_LicenseExpiredLinkText,
                                        Nordetia.ViewModels.Resources.Strings.Dialog_LicenseExpiredHelpLabel,
                                        linkLicenseHandler);
                            }
                            break;

                        // Other license types get no expiry dialog.
                        default:
                            break;
                    }
                }
                else if (_licenseManagerService.CancelledLicense)
                {
                    Logger.Info("Cancelled license");
                    isLicenseConfirmedValid = false;

                    DialogResult userDialogChoice = _dialogService.ConfirmDialogOkCancel(Strings.Dialog_LicenseCancelled,
                        Strings.Dialog_LicenseCancelledTitle);
                    if (userDialogChoice == DialogResult.OK)
                    {
                        isLicenseConfirmedValid = await NavigationService.Navigate<RegistrationViewModel, bool, bool>(true);
                    }
                }

                // For any license type that can have a people count constraint
                if (_licenseManagerService.HasPeopleCountConstraint())
                {
                    _licenseManagerService.UpdatePeopleCountConstraint();

                    _warningMaxPCCReachedVisibility = _licenseManagerService.WarningMaxPCCReachedVisibility();
                    _isPCCWarningMsgOn = _licenseManagerService.IsPCCWarningMsgOn();
                    _isPCCLimitReached = _licenseManagerService.IsPCCLimitReached();
                    _amountOfIdPeople = _licenseManagerService.AmountOfIdPeople();

                    await RaisePropertyChanged(() => WarningMaxPCCReachedVisibility);
                    await RaisePropertyChanged(() => IsPCCWarningMsgOn);
                    await RaisePropertyChanged(() => IsPCCLimitReached);
                    await RaisePropertyChanged(() => AmountOfIdPeople);
                    await RaisePropertyChanged(() => MaxIdPeople);
                    await RaisePropertyChanged(() => PCCLicense);
                    await RaisePropertyChanged(() => NumberOfIdPeople);

                    _jobQueue.EnqueueJob(new RAWCleanupJob());
                }

                return isLicenseConfirmedValid;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Checking the stored license failed");
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the server sends license file content that decodes from base64
        /// and verifies as a Full license. Null responses, invalid requests, missing subscriptions
        /// and empty content all return false. Empty content with an inactive license also marks
        /// the license cancelled.
        /// </summary>
        private async Task<bool> ValidateLicenseWithServer()
        {
            LicensingUtils licensingUtils = Mvx.IoCProvider.Resolve<LicensingUtils>();

            LicenseFileResponse response = await _onboardingApi.GetUpdatedLicenseFile(
                _licenseManagerService.GetLicenseeEmail(), _licenseManagerService.GetSubscriptionId());

            if (response == null || !response.RequestIsValid)
                return false;

            if (!response.FoundSubscription)
                return false;

            if (string.IsNullOrEmpty(response.FileContentBase64))
            {
                Logger.Debug("No license file returned by the server");
                if (!response.ActiveLicense)
                {
                    Logger.Debug("License is no longer active, marking it as cancelled");
                    _licenseManagerService.CancelledLicense = true;
                }
                return false;
            }

            // Convert.FromBase64String throws FormatException on malformed content; the caller's
            // catch turns that into a false result.
            if (await licensingUtils.LoadAndVerifyLicense(Convert.FromBase64String(response.FileContentBase64), LicenseType.Full, false))
                return true;

            return false;
        }

        /// <summary>
        /// Activation is attempted only when not yet activated. A failure is logged and does not
        /// stop startup.
        /// </summary>
        private async Task ActivateSubscription()
        {
            if (!_subscriptionActivationService.SubscriptionIsActivated())
            {
                try
                {
                    await _subscriptionActivationService.ActivateSubscription();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Activating the subscription failed");
                }
            }
        }

        /// <summary>
        /// Asks whether to attach logs, then asks for a folder starting at the desktop. A No or a
        /// non-OK picker result ends quietly. Otherwise it writes the archive under a fixed file
        /// name, reports success or failure, and on success opens the file explorer at the archive.
        /// </summary>
        internal void CreateLogArchive()
        {
            const string configurationArchiveFilename = "brataLia_SupportAttachment.zip";

            ISupportRequestService supportService = Mvx.IoCProvider.Resolve<ISupportRequestService>();

            bool userDeclinedToAttachLog =
                _dialogService.ConfirmDialogYesNo(Strings.Dashboard_SupportCreateLogArchive_Prompt,
                        Strings.Dashboard_SupportCreateLogArchive_Prompt_Title) == DialogResult.No;
            if (userDeclinedToAttachLog)
            {
                return;
            }

            FolderPickerDialogOptions folderDialog = new()
            {
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Title = Strings.Dashboard_SupportCreateLogArchive_DialogTitle
            };

            FilePickerDialogResult outputFile = _dialogService.FolderPickerDialog(folderDialog);
            if (outputFile.DialogResult != DialogResult.OK)
            {
                return;
            }

            // The archive name is constant, so every run targets the same path within the chosen
            // folder.
            string outputFilepath = Path.Combine(outputFile.SelectedPath, configurationArchiveFilename);
            if (!supportService.CreateSupportAttachmentArchive(outputFilepath))
            {
                _dialogService.AlertDialog(Strings.Dashboard_SupportCreateLogArchive_Failure);
            }
            else
            {
                string resultMessage = string.Format(Strings.Dashboard_SupportCreateLogArchive_Success, outputFilepath);
                _dialogService.AlertDialog(resultMessage);

                _platformServices.LaunchFileExplorerWithFile(outputFilepath);
            }
        }

        #region - Helper View-Handling Methods

  

        /// <summary>
        /// Does nothing without a valid license. Evaluation and Free licenses open the licensing
        /// help page; all other types open the login page, with the licensee email appended as a
        /// URL-encoded p query parameter when present.
        /// </summary>
        private void LaunchLicensingWebpage()
        {
            if (!_licenseManagerService.IsValidLicenseAvailable())
                return;

            switch (_licenseManagerService.GetLicenseType())
            {
                case LicenseType.Evaluation:
                case LicenseType.Free:
                    _platformServices.LaunchExternalUrl(UrlConstants.LicensingHelp);
                    break;

                default:
                    string licenseeEmail = _licenseManagerService.GetLicenseeEmail();

                    string url = UrlConstants.LicensingLoginHelp;
                    if (!string.IsNullOrEmpty(licenseeEmail))
                    {
                        // HttpUtility.UrlEncode escapes reserved characters, for example a space
                        // becomes + and @ becomes %40, so the email survives as a single query
                        // value.
                        string escapedEmail = "?p=" + HttpUtility.UrlEncode(licenseeEmail);
                        url += escapedEmail;
                    }
                    _platformServices.LaunchExternalUrl(url);
                    break;
            }
        }

        #endregion

        #endregion
    }
}
