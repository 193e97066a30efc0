/*
 * Runs application startup on a background task as soon as the view model is built, pushing each
 * stage number to the UI thread so the bound step text follows along. The startup calls go to the
 * application manager service strictly one after another. When all succeed the view model closes
 * itself with true; if any throws, it logs the error, closes with false and shows an alert. The
 * parameter given to Prepare is ignored.
 */
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using NLog;
using ResourceManagerExtensions;
using System;
using System.Threading.Tasks;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.ViewModels.ApplicationSetup;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels
{
    public class SplashViewModel
        : MvxViewModel<bool, bool>
    {
        private static ILogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IMvxNavigationService _navigationService;
        private IApplicationManagerService _appManagerService;
        private IDialogService _dialogService;
        /// <summary>
        /// Stays 0 until the background task sets the first stage.
        /// </summary>
        private int _currentProgressStep = 0;

        public int CurrentProgressStep
        {
            get => _currentProgressStep;
            set
            {
                // Setting the same stage again raises no notifications.
                if (_currentProgressStep != value)
                {
                    _currentProgressStep = value;
                    RaisePropertyChanged(nameof(CurrentProgressStep));
                    // The step text is derived from this value, so its bindings must be told it
                    // changed too.
                    RaisePropertyChanged(nameof(CurrentStepText));
                }
            }
        }

        /// <summary>
        /// Builds the resource key from the step number; for example, step 2 looks up
        /// SplashScreenStartupText2.
        /// </summary>
        public string CurrentStepText => ResourceManagerExtensions2.GetStringOrFallback(Strings.ResourceManager, $"SplashScreenStartupText{CurrentProgressStep}");

        public SplashViewModel(IMvxNavigationService navigationService,
            IApplicationManagerService appManagerService,
            IDialogService dialogService)
        {
            _navigationService = navigationService;
            _appManagerService = appManagerService;
            _dialogService = dialogService;

            StartLoading();
        }

        /// <summary>
        ///  NOTE: This method is being called from the constructor, pay close attention to ensure that 
        ///  all commands are completely initialized before this method is called or bad things might happen!!! 
        ///  Remember when working on this page, this is a kind of odd chicken-and-egg situation.
        /// </summary>
        public void StartLoading()
        {
            Logger.Trace("SplashViewModel::StartLoading");
            // The task is not awaited, so the constructor returns while startup carries on in the
            // background.
            Task.Run(async () =>
            {
                try
                {
                    // The stage is set on the main thread because it raises property change
                    // notifications seen by the UI.
                    InvokeOnMainThread(() => CurrentProgressStep = (int)SplashScreenStartupStep.CreateDatabase);

                    _appManagerService.InitializeDatabase();

                    InvokeOnMainThread(() => CurrentProgressStep = (int)SplashScreenStartupStep.ConfigureEnvironment);

                    await _appManagerService.ConfigureEnvironment();

                    await _appManagerService.InitializeDataStore();

                    // No later stage is set, so this text stays on screen through the remaining
                    // four calls.
                    InvokeOnMainThread(() => CurrentProgressStep = (int)SplashScreenStartupStep.StartServices);

                    await _appManagerService.StartupSdkProcesses();

                    await _appManagerService.StartupRequiredServices();

                    await _appManagerService.ScheduleJobs();

                    await _appManagerService.StartMonitoringSdkProcesses();

                    // Closing the splash screen which had previously completed it's job
                    InvokeOnMainThread(async () => await _navigationService.Close(this, true));
                }
                catch (Exception appEx)
                {
                    Logger.Error(appEx, "SplashViewModel.StartLoading");
                    // The splash closes with false before the alert is shown, and both run on the
                    // main thread.
                    InvokeOnMainThread(async () => 
                    {
                        await _navigationService.Close(this, false); 
                        _dialogService.AlertDialog("Failed to load application: " + appEx.Message);
                    });
                }
            });
        }

        public override void Prepare(bool parameter)
        {
        }
    }
}
