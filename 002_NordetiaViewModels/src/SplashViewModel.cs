/*
 * Runs the startup sequence on a background thread as soon as the view model is constructed.
 * CurrentProgressStep moves through 1 to 3 on the main thread so the bound step text updates. The
 * view model then closes itself with true on success, or false after any failure, and that bool is
 * its result.
 */
using System.Diagnostics.CodeAnalysis;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels;

public class SplashViewModel
    : MvxViewModel<bool, bool>
{
    /// <summary>
    /// Etc., logging.
    /// </summary>
    private readonly static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Navigation, ie., change view model programmatically.
    /// </summary>
    private readonly IMvxNavigationService navigationService;

    private IApplicationManagerService applicationManagerService;

    private readonly IDialogService dialogService;

    private int _currentProgressStep;
    /// <summary>
    /// Raises both properties only on a real change, since the step text is derived from the step
    /// number.
    /// </summary>
    public int CurrentProgressStep
    {
        get => _currentProgressStep;
        set
        {
            if (_currentProgressStep != value)
            {
                _currentProgressStep = value;
                RaisePropertyChanged(() => CurrentProgressStep);
                RaisePropertyChanged(nameof(CurrentStepText));
            }
        }
    }
    
    /// <summary>
    /// Looks up a resource key built from the step; for example, step 2 reads
    /// "Splash_LoadingStep2". Before loading starts the step is 0.
    /// </summary>
    public string CurrentStepText => Strings.ResourceManager.GetStringSafe($"Splash_LoadingStep{CurrentProgressStep}");

    public SplashViewModel(IMvxNavigationService navigationService,
        IApplicationManagerService appManagerService,
        IDialogService dialogService)
    {
        this.navigationService = navigationService;
        this.applicationManagerService = appManagerService;
        this.dialogService = dialogService;

        // Loading starts inside the constructor, before Prepare or any initialization runs.
        StartLoading();
    }

    public void StartLoading()
    {
        logger.Trace("StartLoading()");

        // The task is not awaited; every exception is handled inside it, so failures come back
        // only through the close result and the alert.
        _ = Task.Run(async () =>
        {
            try
            {
                InvokeOnMainThread(() => CurrentProgressStep = 1);
                applicationManagerService.InitializeDatabase();

                InvokeOnMainThread(() => CurrentProgressStep = 2);
                await applicationManagerService.ConfigureEnvironment();
                await applicationManagerService.InitializeDataStore();

                InvokeOnMainThread(() => CurrentProgressStep = 3);
                await applicationManagerService.StartupSdkProcesses();
                await applicationManagerService.StartupRequiredServices();

                // Job scheduling and process monitoring run after step 3 without moving to a new
                // step.
                await applicationManagerService.ScheduleJobs();
                await applicationManagerService.StartMonitoringSdkProcesses();

                InvokeOnMainThread(async () =>
                {
                    await navigationService.Close(this, true);
                });
            }
            catch (Exception ex)
            {
                // Any failing step skips all later steps. The view closes with false first and the
                // alert with the exception message follows.
                logger.Error(ex, "Error initializing application!");

                InvokeOnMainThread(async () =>
                {
                    await navigationService.Close(this, false);
                    dialogService.AlertDialog(
                        "A FATAL error occurred while loading Tag That Photo!\r\nMessage: " + ex.Message
                    );
                });
            }
        });
    }

    /// <summary>
    /// The navigation parameter is accepted but not used.
    /// </summary>
    public override void Prepare(bool parameter)
    {
    }
}
