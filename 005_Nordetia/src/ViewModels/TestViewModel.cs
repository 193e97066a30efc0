/*
 * Exposes bindable commands for trying platform services by hand: dialogs, navigation, the
 * background job manager and job queue, user notifications, and the license validity scheduled
 * event. Eleven commands are created on first read and cached in backing fields, so every later
 * read returns the same instance. The license check path saves a LicenseValidityCheck event that
 * is already due inside a database context scope. It then waits two seconds and passes the event
 * to a handler chosen by the factory. Clearing deletes every event of that type in a separate
 * scope.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Commands;
using Nordetia.Core.Services.Platform;
using FilePickerDialogResult = Nordetia.Core.Services.Platform.FilePickerDialogResult;
using Nordetia.Core.Services.Jobs;
using MvvmCross.Navigation;
using Nordetia.Core.ScheduledEvents;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Nordetia.Base.Resources;
using Nordetia.ViewModels.Test;

namespace Nordetia.ViewModels
{
    public class TestViewModel : WorkspaceViewModel
    {
        /// <summary>
        /// Services supplied by the constructor; they are only assigned there, so each one is fixed
        /// for the life of the view model.
        /// </summary>
        private readonly IDialogService _dialogService;
        private readonly IBackgroundJobManagerService _backgroundJobManager;
        private readonly IJobQueue _jobQueue;
        private readonly IUserNotificationService _userNotificationService;
        private readonly IScheduledEventHandlerFactory _scheduledEventHandlerFactory;
        private readonly IScheduledEventsService _scheduledEventsService;

        /// <summary>
        /// Backing fields for the lazily built commands; each stays null until its property is
        /// first read, and that instance is then reused.
        /// </summary>
        private MvxCommand _showFolderPickerDialogCommand;
        private MvxCommand _showWelcomeDialogCommand;
        private MvxCommand _pauseJobManagerCommand;
        private MvxCommand _resumeJobManagerCommand;
        private MvxCommand _enqueueLowPriorityJob;
        private MvxCommand _enqueueNormalPriorityJob;
        private MvxCommand _enqueueHighPriorityJob;
        private MvxCommand _showNotificationBalloon;
        private MvxCommand _launchMockLicenseManagerConfigDialog;
        private MvxCommand _triggerLicenseExpiryCheckCommand;
        private MvxCommand _clearLicenseExpiryJobCommand;

        public MvxCommand ShowFolderPickerDialogCommand => _showFolderPickerDialogCommand ?? (_showFolderPickerDialogCommand = new MvxCommand(ShowFolderPickerDialog));
        public MvxCommand ShowWelcomeDialogCommand => _showWelcomeDialogCommand ?? (_showWelcomeDialogCommand = new MvxCommand(ShowWelcomeDialog));
        /// <summary>
        /// This command is not cached: each read builds a new MvxCommand&lt;string&gt;, so separate
        /// reads get separate instances.
        /// </summary>
        public MvxCommand<string> ShowMessageBoxCommand => new MvxCommand<string>(ShowMessageBox);
        /// <summary>
        /// Pause and resume bind to the two methods below, which call the same Pause method on the
        /// job manager with different arguments.
        /// </summary>
        public MvxCommand PauseJobManagerCommand => _pauseJobManagerCommand ?? (_pauseJobManagerCommand = new MvxCommand(PaueJobManager));
        public MvxCommand ResumeJobManagerCommand => _resumeJobManagerCommand ?? (_resumeJobManagerCommand = new MvxCommand(ResumJobManager));
        /// <summary>
        /// The three enqueue commands differ only in which test job class they put on the queue.
        /// </summary>
        public MvxCommand EnqueueLowPriorityJob => _enqueueLowPriorityJob ?? (_enqueueLowPriorityJob = new MvxCommand(LowPriorityJobForEnqueuingClickAction));
        public MvxCommand EnqueueNormalPriorityJob => _enqueueNormalPriorityJob ?? (_enqueueNormalPriorityJob = new MvxCommand(NormalPriorityJobForEnqueuingClickAction));
        public MvxCommand EnqueueHighPriorityJob => _enqueueHighPriorityJob ?? (_enqueueHighPriorityJob = new MvxCommand(HighPriorityJobForEnqueuingClickAction));
        public MvxCommand ShowNotificationBalloon => _showNotificationBalloon ?? (_showNotificationBalloon = new MvxCommand(ShowNotificationBalloonClickAction));
        public MvxCommand LaunchMockLicenseManagerConfigDialog => _launchMockLicenseManagerConfigDialog ?? (_launchMockLicenseManagerConfigDialog = new MvxCommand(LaunchMockLicenseManagerConfigDialogAction));
        public MvxCommand TriggerLicenseExpiryCheckCommand => _triggerLicenseExpiryCheckCommand ?? (_triggerLicenseExpiryCheckCommand = new MvxCommand(TriggerLicenseExpiryCheckAction));
        public MvxCommand ClearLicenseExpiryJobCommand => _clearLicenseExpiryJobCommand ?? (_clearLicenseExpiryJobCommand = new MvxCommand(ClearLicenseExpiryJobAction)); 

        public TestViewModel(IDialogService dialogService,
            IBackgroundJobManagerService backgroundJobManager,
            IJobQueue jobQueue,
            IUserNotificationService userNotificationService,
            IScheduledEventHandlerFactory scheduledEventHandlerFactory,
            IScheduledEventsService scheduledEventsService)
        {
            _dialogService = dialogService;
            _backgroundJobManager = backgroundJobManager;
            _jobQueue = jobQueue;

            // Records CommonTopNavViewModel as the top navigation view model type for this view
            // model.
            topNavViewModelType = typeof(CommonTopNavViewModel);
            _userNotificationService = userNotificationService;
            _scheduledEventHandlerFactory = scheduledEventHandlerFactory;
            _scheduledEventsService = scheduledEventsService;
        }

        private void ShowFolderPickerDialog()
        {
            // Starts the picker in the local video storage path, with the localized folder
            // selector title.
            FolderPickerDialogOptions dialogOptions = new FolderPickerDialogOptions
            {
                InitialDirectory = Statics.LocalVideoStoragePath,
                Title = TextResources.FolderSelectorDialogTitle
            };

            FilePickerDialogResult result = _dialogService.FolderPickerDialog(dialogOptions);
        }

        private void ShowWelcomeDialog()
        {
            // Navigation to the welcome screen is requested without awaiting the returned task.
            NavigationService.Navigate<WelcomeViewModel>();
        }

        /// <summary>
        /// Displays a <see cref="MessageBox">MessageBox</see>, varying outputs depending on the provided
        /// key string. The key should match a <see cref="MessageBoxType">MessageBoxType</see> Enum Name.
        /// Errors should be caught and managed by the caller 
        /// (<see cref="ShowMessageBoxCommand">this VM's ShowMessageBoxCommand</see>)
        /// </summary>
        private void ShowMessageBox(string key)
        {
            // Keys are matched case-sensitively against exact literals. Any other string,
            // including null, falls through to default and shows nothing.
            switch (key)
            {
                case "Info":
                    _dialogService.AlertDialog(TextResources.MessageInfoMessage);
                    break;
                case "Warning":
                    // Warning passes a title to the alert, while Info uses the single-argument
                    // overload.
                    _dialogService.AlertDialog(TextResources.MessageWarningMessage, TextResources.MessageWarningTitle);
                    break;
                case "Confirm":
                    _dialogService.ConfirmDialogYesNo(TextResources.MessageQuestionMessage);
                    break;
                case "Error":
                    // Error uses a yes/no confirm dialog with the warning title, not a plain
                    // alert.
                    _dialogService.ConfirmDialogYesNo(TextResources.MessageErrorMessage, TextResources.MessageWarningTitle);
                    break;
                case "Internal":
                    // Internal shows no dialog; it throws, so the exception with the localized
                    // internal message goes to whoever invoked the command.
                    throw new Exception(TextResources.MessageInternalMessage);
                default:
                    break;
            }
        }

        private async Task HandleScheduledEventTriggered(ScheduledEvent scheduledEvent)
        {
            // When an event triggers due, it will have a trigger date
            // that has passed, if we trigger it again, it will be
            // immediately ready to trigger. Throttle to allow time to 
            // be updated.
            await Task.Delay(2000);
            // The factory chooses a handler for this event, and the handler's task is awaited, so
            // its exceptions reach CreateOrUpdateScheduledEventForLicenseCheck.
            IScheduledEventHandler eventHandler = _scheduledEventHandlerFactory.CreateEventHandler(scheduledEvent);
            await eventHandler.HandleScheduledEventTriggered(scheduledEvent);
        }

        private async Task CreateOrUpdateScheduledEventForLicenseCheck()
        {
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                // Finds a LicenseValidityCheck event by comparing event types as integers. If
                // several exist, only the first one returned is rescheduled.
                var scheduledEvent = _scheduledEventsService.GetQueryable().FirstOrDefault(e => (int)e.EventType == (int)ScheduledEventType.LicenseValidityCheck);
                if (scheduledEvent == null)
                {
                    // A new event starts active with a trigger time one second in the past, so it
                    // is already due when it is handled.
                    scheduledEvent = new ScheduledEvent
                    {
                        Active = true,
                        CreatedOn = DateTime.Now,
                        EventType = ScheduledEventType.LicenseValidityCheck,
                        TriggerOnDate = DateTime.Now.AddSeconds(-1)
                    };

                    _scheduledEventsService.Add(scheduledEvent);
                }
                else
                {
                    // An existing event is moved to one second before now, making it due again.
                    // For example, a call at 10:00:00 sets 09:59:59.
                    scheduledEvent.TriggerOnDate = DateTime.Now.AddSeconds(-1);
                    _scheduledEventsService.Update(scheduledEvent);
                }

                // The event is saved before it is handled, so the stored trigger date is already
                // updated when the handler runs.
                await dbContextScope.SaveChangesAsync();

                // The handler runs on a thread-pool thread through Task.Run. It is awaited inside
                // the using block, so the scope is disposed only after handling finishes.
                Task eventTask = Task.Run(() => HandleScheduledEventTriggered(scheduledEvent));
                await eventTask;
            }
        }

        /// <summary>
        /// Delete helper with a single parameter, so it can be passed directly to List.ForEach.
        /// </summary>
        private void DeleteEvent(ScheduledEvent scheduledEvent) => _scheduledEventsService.Delete(scheduledEvent);

        private async Task DeleteLicenseExpiryEvents()
        {
            using (var dbContextScope = DbContextScopeFactory.Create())
            {
                // ToList fetches all matching events before any are deleted, and one
                // SaveChangesAsync commits the deletions together. With no matches, the list is
                // empty and nothing is removed.
                var scheduledEvents = _scheduledEventsService.GetQueryable().Where(e => (int)e.EventType == (int)ScheduledEventType.LicenseValidityCheck).ToList();
                scheduledEvents.ForEach(DeleteEvent);
                await dbContextScope.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Declared async void so it fits MvxCommand's Action delegate; the command returns before
        /// the deletion finishes.
        /// </summary>
        private async void ClearLicenseExpiryJobAction()
        {
            await DeleteLicenseExpiryEvents();
        }

        /// <summary>
        /// Puts the job manager in to paused state
        /// </summary>
        private void PaueJobManager()
        {
            Debug.WriteLine("Pause Manager");
            // Pause with no argument pauses the manager; ResumJobManager passes false to the same
            // method to resume it.
            _backgroundJobManager.Pause();
        }
        /// <summary>
        /// Resumes the job manager and begins processing jobs
        /// </summary>
        private void ResumJobManager()
        {
            Debug.WriteLine("Resume Manager");
            // Pause(false) undoes the pause set by PaueJobManager.
            _backgroundJobManager.Pause(false);
        }

        #region Test job enqueue commands
        private void LowPriorityJobForEnqueuingClickAction()
        {
            // Each click adds a new job instance, so repeated clicks queue several jobs of the
            // same priority.
            _jobQueue.EnqueueJob(new Core.Services.Jobs.Test.LowPriorityTestJob());
        }
        private void NormalPriorityJobForEnqueuingClickAction()
        {
            _jobQueue.EnqueueJob(new Core.Services.Jobs.Test.NormalPriorityTestJob());
        }
        private void HighPriorityJobForEnqueuingClickAction()
        {
            _jobQueue.EnqueueJob(new Core.Services.Jobs.Test.HighPriorityTestJob());
        }
        #endregion

        /// <summary>
        /// Triggers the <see cref="IUserNotificationService.ShowNotification(string, string)">ShowNotification method</see> on the
        /// Platform's implementation of <see cref="IUserNotificationService">IUserNotificationService</see>
        /// </summary>
        private void ShowNotificationBalloonClickAction()
        {
            // Uses fixed literal text for the title and message rather than text resources.
            _userNotificationService.ShowNotification("The Notification Title", "This notification's message");
        }

        private async void LaunchMockLicenseManagerConfigDialogAction()
        {
            // Awaits navigation to the mock license configuration screen; as async void, the
            // command returns before navigation completes.
            await NavigationService.Navigate<MockLicenseConfigViewModel>();
        }

        private async void TriggerLicenseExpiryCheckAction()
        {
            // Reschedules or creates the license validity event and then runs its handler, as
            // described in CreateOrUpdateScheduledEventForLicenseCheck.
            await CreateOrUpdateScheduledEventForLicenseCheck();
            
        }
    }
}
