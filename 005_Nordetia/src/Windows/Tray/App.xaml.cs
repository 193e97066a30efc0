/*
 * Runs a WPF tray application: Main checks the license, starts file logging and lets only the
 * first instance build the App. Later launches hand their arguments to
 * SignalExternalCommandLineArgs instead. Parsed arguments are kept in fields until MvvmCross has
 * finished setup, then moved into the app service. Closing the main window only hides it, and the
 * process ends only through the tray's Quit item or ExitApplication. OnExit then starts the
 * application manager's shutdown task, and Main waits on that task before the single-instance
 * cleanup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Bootstrap;
using Microsoft.Shell;
using MvvmCross;
using MvvmCross.Core;
using MvvmCross.Platforms.Wpf.Views;
using Telerik.Windows.Controls;
using Nordetia.Core.Commands;
using Nordetia.Core.Services;
using Nordetia.Core.Services.App;
using Nordetia.Core.Services.Platform;
using Nordetia.Windows.Tray.Properties;
using xIrKBM7pxDVuoxMCC3B;
using Color = System.Windows.Media.Color;

namespace Nordetia.Windows.Tray
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    [LicenseProvider(typeof(LicenseValidator))]
    public partial class App : MvxApplication, ISingleInstanceApp
    {
        /// <summary>
        /// Static so that Main can log before any App instance exists; it is assigned only after
        /// file logging is configured.
        /// </summary>
        private static NLog.ILogger _log;
        private System.Windows.Forms.NotifyIcon _notifyIcon = null;
        /// <summary>
        /// Set only by OnCloseApp, just before the window is closed, so OnMainWindowClosing lets
        /// that close go through instead of cancelling it.
        /// </summary>
        private bool _normalExitDetected = false;
        /// <summary>
        /// Guards OnActivated so the window's Closing and Activated handlers are attached once,
        /// however often the app is activated.
        /// </summary>
        private bool _isActivated;
        private bool _isMainWindowActivated = false;
        /// <summary>
        /// Comes from the silent-mode argument and is used once: the first OnActivated with a main
        /// window minimizes it and clears the flag.
        /// </summary>
        private bool _startAsLastSessionMinimized = false;
        private string _campaign;
        private string _detCvUrl;
        private string _recPcaUrl;
        /// <summary>
        /// Assigned in OnExit and waited on in Main after Run returns.
        /// </summary>
        private Task _applicationShutdownTask;
        /// <summary>
        /// Holds only the most recent balloon handler; each ShowNotificationBalloonTip replaces it.
        /// </summary>
        private Func<Task> _notificationBallonFunc;
        /// <summary>
        /// Resolved lazily on the first Ctrl hotkey, because the IoC container is not ready when
        /// the App is built.
        /// </summary>
        private ICommandManagerService _commandManager;

        /// <summary>
        /// The order matters: license check first, then logging, then the logger, then the
        /// single-instance test. Only the first instance goes on to build and run the App.
        /// </summary>
        [STAThread]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Main(string[] args)
        {
            // license keys
            LicenseManager.Validate(typeof(App));
            LogConfigurator.ConfigureFileLogging();

            _log = NLog.LogManager.GetCurrentClassLogger();

            if (SingleInstance<App>.InitializeAsFirstInstance(Tray.Services.PlatformServices.UniqueApplicationName))
            {
                // Each registry read returns null if the key or value is absent. string.Format
                // renders null as empty, so with all three missing tKey is "--".
                var tmy = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\TorroTix\tagmyday", "Build", null);
                var tpv = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\TorroTix\tagmyday", "TheProductVersion", null);
                var bn = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\TorroTix\tagmyday", "BuildNumber", null);
                var tKey = string.Format("{0}-{1}-{2}", tmy, tpv, bn);

                _log.Info("-----------------------------------------------");
                _log.Info("START <<connector.example — Desktop Connector>>");
                _log.Info("Version: {0}", Assembly.GetExecutingAssembly().GetName().Version);
                _log.Info("{0}", tKey);

                _log.Info("-----------------------------------------------");

                // Creating the App makes it Application.Current. ApplyFluentTheme relies on this
                // later.
                var app = new App();

                // A first launch with no arguments keeps the field defaults: not minimized, and no
                // campaign or URL overrides.
                if (args != null && args.Length > 0)
                {
                    ExecutionParameters argsParser = new ExecutionParameters(args);

                    // These values stay in fields only until ApplicationInitialized copies them
                    // into the service.
                    app._startAsLastSessionMinimized = argsParser.GetSilentMode();
                    app._campaign = argsParser.Campaign;
                    app._detCvUrl = argsParser.GetDetCvApiUrl();
                    app._recPcaUrl = argsParser.GetRecPcaApiUrl();


                    _log.Info("MINIMIZED ARG: {0}", argsParser.GetSilentMode());
                    if (!string.IsNullOrEmpty(argsParser.Campaign))
                        _log.Info("CAMPAIGN ARG: {0}", argsParser.Campaign);
                    if (!string.IsNullOrEmpty(argsParser.GetDetCvApiUrl()))
                        _log.Info("DetCv URL ARG: {0}", argsParser.GetDetCvApiUrl());
                    if (!string.IsNullOrEmpty(argsParser.GetRecPcaApiUrl()))
                        _log.Info("RecPca URL ARG: {0}", argsParser.GetRecPcaApiUrl());

                    // A file path on the first launch is refused. The message is shown and Main
                    // returns before Run, so no window or tray icon is ever created.
                    if (!string.IsNullOrEmpty(argsParser.GetFilePath()))
                    {
                        _log.Info("CLI ARG: {0}", argsParser.GetFilePath());
                        MessageBox.Show("cannot process file arg: " + argsParser.GetFilePath(), "ok", MessageBoxButton.OK, MessageBoxImage.Stop);
                        return;
                    }
                }

                // Closing the last window does not end the process. Only the Shutdown call in
                // OnCloseApp does.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                app.InitializeComponent();

                // Must run after InitializeComponent, because it reads colour resources that
                // App.xaml defines.
                ApplyFluentTheme();

                // Run returns after OnExit has run, and OnExit has set _applicationShutdownTask.
                // The Wait blocks this thread until the application manager's shutdown finishes.
                app.Run();
                app._applicationShutdownTask.Wait();

                SingleInstance<App>.Cleanup();
                _log.Debug("SingleInstance cleanup done.");
                return;
            }
            // Reached in a second instance: InitializeAsFirstInstance returned false, and this
            // process exits without creating an App.
            _log.Debug("SingleInstance is running already.");
        }

        /// <summary>
        /// Called in the first instance with the arguments of a later launch. A file path is opened
        /// in the photo viewer; any other arguments, or none, bring the main window forward.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            bool restoreApp = true;

            if (args != null && args.Count > 0)
            {
                var arguments = args.ToArray();
                var argsParser = new ExecutionParameters(arguments);

                // When a later instance forwards a file path, it is opened in the photo viewer
                // and the main window stays as it is.
                if (!string.IsNullOrEmpty(argsParser.GetFilePath()))
                {
                    _log.Info("CLI ARG, do not restore the app: " + argsParser.GetFilePath());
                    restoreApp = false;

                    // The service is resolved here, on the calling thread, and the viewer call is
                    // posted to the UI dispatcher. The async lambda is not awaited, so this method
                    // returns before the image is shown.
                    var navigationUtilitiesService = Mvx.IoCProvider.Resolve<INavigationUtilitiesService>();

                    Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        await navigationUtilitiesService.DisplayImageFileInPhotoViewer(argsParser.GetFilePath());
                    }));
                }
            }

            if (restoreApp)
            {
                ActivateMainWindow();
            }

            // Always returns true, whichever branch ran.
            return true;
        }

    /// <summary>
    /// Tells MvvmCross to use AppSetup for registering services and views.
    /// </summary>
    protected override void RegisterSetup()
        {
            this.RegisterSetupType<AppSetup>();
        }

        /// <summary>
        /// Runs after MvvmCross setup, when the IoC container can resolve services. Only non-empty
        /// values are copied, so any that are missing keep the service's own defaults.
        /// </summary>
        public override void ApplicationInitialized()
        {
            base.ApplicationInitialized();

            IAppExecutionParametersService appService = Mvx.IoCProvider.Resolve<IAppExecutionParametersService>();
            if (!string.IsNullOrEmpty(_campaign))
            {
                appService.SetCampaignTag(_campaign);
            }

            if (!string.IsNullOrEmpty(_detCvUrl))
            {
                appService.DetCvApiUrl = _detCvUrl;
            }

            if (!string.IsNullOrEmpty(_recPcaUrl))
            {
                appService.RecPcaApiUrl = _recPcaUrl;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {

            base.OnStartup(e);

            // The tray icon is created on every startup, whether or not the window starts
            // minimized. It is the way back to a hidden window.
            this._notifyIcon = new System.Windows.Forms.NotifyIcon();
            _notifyIcon.DoubleClick += OnTaskbarNotifyIconDoubleClick;
            _notifyIcon.Icon = Tray.Properties.Resources.nordetia; // from Resources.Designer.cs
            _notifyIcon.Visible = true;
            _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;
            CreateContextMenu();

            // A class handler on Window receives PreviewKeyUp from every window in the app, so the
            // undo and redo hotkeys work in any of them.
            EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyUpEvent, new KeyEventHandler(OnPreviewDashboardHotkeys));
        }

        protected override void OnActivated(EventArgs e)
        {
            _log.Trace("OnActivated");

            base.OnActivated(e);

            // Activation can come before MainWindow is assigned. In that case nothing is done, and
            // a later activation still sees the flags unchanged.
            if (this.MainWindow != null)
            {
                // NOTE: this gets called everytime an external activation of'
                //       the app is detected.
                if (this._startAsLastSessionMinimized)
                {
                    // Hiding the taskbar button leaves only the tray icon to reach the window,
                    // much as if it had been closed.
                    this.MainWindow.WindowState = System.Windows.WindowState.Minimized;
                    this.MainWindow.ShowInTaskbar = false;

                    this._startAsLastSessionMinimized = false;
                }


                // Without this flag, every activation would add another Closing and Activated
                // handler, and each would then run once per attachment.
                if (!this._isActivated)
                {
                    this._isActivated = true;

                    // set the closing handler
                    this.MainWindow.Closing += OnMainWindowClosing;

                    this.MainWindow.Activated += OnMainWindowActivated;
                }
            }
        }

        /// <summary>
        /// Builds the tray menu with two items split by a separator. Open goes to
        /// ActivateMainWindow, and Quit goes through the confirmation prompt.
        /// </summary>
        private void CreateContextMenu()
        {
            _notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();

            _notifyIcon.ContextMenuStrip.Items.Add(Tray.Properties.Resources.Menu_OpenTagThatPhotoDashboard, GetImageFromLocation("pack://application:,,,/Nordetia.Windows.Tray;component/Resources/MenuDashboardIcon12.png")).Click += new EventHandler(Open_Dashboard);
            _notifyIcon.ContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _notifyIcon.ContextMenuStrip.Items.Add(Tray.Properties.Resources.Menu_Quit, GetImageFromLocation("pack://application:,,,/Nordetia.Windows.Tray;component/Resources/MenuQuitIcon12.png")).Click += new EventHandler(Quit);
        }

        /// <summary>
        /// Turns a WPF pack URI image into a System.Drawing image for WinForms menu items. The
        /// frame is encoded to PNG in memory, then read back as a GDI+ Bitmap.
        /// </summary>
        private System.Drawing.Image GetImageFromLocation(string location)
        {
            using (MemoryStream memory = new MemoryStream())
            {

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(new Uri(location)));
                encoder.Save(memory);

                // A GDI+ Bitmap loaded from a stream needs that stream for its whole life. The
                // copy made here does not, so it outlives the disposed MemoryStream.
                using (var bitmap = new Bitmap(memory))
                {
                    return new System.Drawing.Bitmap(bitmap);
                }
            }
        }

        /// <summary>
        /// The flag must be set before Close, or OnMainWindowClosing would cancel the close and
        /// just hide the window.
        /// </summary>
        private void OnCloseApp()
        {
            this._normalExitDetected = true;
            if (this.MainWindow != null)
            {
                this.MainWindow.Close();
            }
            // Disposing the icon removes it from the tray at once. After this line the field is
            // null, so later balloon calls would fail.
            this._notifyIcon.Dispose();
            this._notifyIcon = null;
            // This call ends the app because ShutdownMode is OnExplicitShutdown. It triggers
            // OnExit.
            this.Shutdown();
        }

        #region Event handler
        private void OnTaskbarNotifyIconDoubleClick(object sender, EventArgs e)
        {
            ActivateMainWindow();
        }

        private void Open_Dashboard(object sender, EventArgs e)
        {
            ActivateMainWindow();
        }

        private void Quit(object sender, EventArgs e)
        {
            ExitApplication(true);
        }

        /// <summary>
        /// With withMsgBox true, a No answer leaves everything as it was. With false, the app
        /// closes at once.
        /// </summary>
        public void ExitApplication(bool withMsgBox = true)
        {
            if (withMsgBox)
            {

                if (System.Windows.MessageBox.Show(Tray.Properties.Resources.App_QuitPrompt, Tray.Properties.Resources.App_Title, System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                {
                    OnCloseApp();
                }
            }
            else
            {
                OnCloseApp();
            }
        }
        public void ActivateMainWindow()
        {
            // The taskbar button is restored first, because OnMainWindowClosing and a silent start
            // both hide it.
            this.MainWindow.ShowInTaskbar = true;
            // A visible window is restored if minimized and brought to the front. A window hidden
            // by the closing handler is shown again instead.
            if (this.MainWindow.IsVisible)
            {
                if (this.MainWindow.WindowState == System.Windows.WindowState.Minimized)
                {
                    this.MainWindow.WindowState = System.Windows.WindowState.Normal;
                }
                this.MainWindow.Activate();
            }
            else
            {
                this.MainWindow.Show();
            }
        }

        /// <summary>
        /// True after the window's Activated event, and false again once a user close has hidden
        /// it.
        /// </summary>
        public bool IsMainWindowActivated()
        {
            return this._isMainWindowActivated;
        }

        /// <summary>
        /// Handles key-up, not key-down, so each press fires once. Only Ctrl on its own counts:
        /// Ctrl+Shift+Z, for example, is ignored. Z maps to Undo and Y to Redo on the dashboard
        /// command manager.
        /// </summary>
        private async void OnPreviewDashboardHotkeys(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                bool shiftIsDown = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                bool altIsDown = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
                bool wndIsDown = (Keyboard.Modifiers & ModifierKeys.Windows) == ModifierKeys.Windows;

                if (!shiftIsDown && !altIsDown && !wndIsDown)
                {
                    if (this._commandManager == null)
                    {
                        var appManager = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
                        _commandManager = appManager.DashboardCommandManager;
                    }

                    // Any exception from the command is logged and shown here, so it does not
                    // escape the async void handler.
                    if (e.Key == Key.Z)
                    {
                        _log.Trace("HOTKEY Ctl+Z → UNDO");

                        try
                        {
                            await _commandManager.Undo();
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, "TRAY :: OnDashboardShortcutsExecuted :: UndoCommand");
                            MessageBox.Show("Something really bad happened: " + ex.Message);
                        }
                    }
                    else if (e.Key == Key.Y)
                    {
                        _log.Trace("HOTKEY Ctl+Y → REDO");

                        try
                        {
                            await _commandManager.Redo();
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, "TRAY :: OnDashboardShortcutsExecuted :: RedoCommand");
                            MessageBox.Show("Something really bad happened: " + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when the main window is closing.
        /// </summary>
        private void OnMainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _log.Trace("MAIN WINDOW CLOSING - NORMAL EXIT DETECTED: {0}", this._normalExitDetected);
            // A close that did not come from OnCloseApp, such as the window's close button, is
            // cancelled. The window is hidden, so the app stays alive in the tray.
            if (!this._normalExitDetected)
            {
                this._isMainWindowActivated = false;

                // cancel closing
                e.Cancel = true;

                this.MainWindow.ShowInTaskbar = false;
                // and just hide the main window
                this.MainWindow.Hide();
            }
        }

        /// <summary>
        /// Called when the main window is being activated.
        /// </summary>
        private void OnMainWindowActivated(object sender, EventArgs e)
        {
            _log.Trace("MAIN WINDOW ACTIVATED");

            // Set on every activation, including ones that come from ActivateMainWindow.
            this._isMainWindowActivated = true;
        }
        #endregion

        /// <summary>
        /// Logs the exception, then tries to show it in a dialog. If resolving or showing the
        /// dialog throws, that second failure is only logged.
        /// </summary>
        private void OnUnhandledDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _log.Error(e.Exception, "UNHANDLED DISPATCHER EXCEPTION");
            try
            {
                MvvmCross.Mvx.IoCProvider.Resolve<IDialogService>().ExceptionDialog(e.Exception, Tray.Properties.Resources.Dialog_UnhandledExceptionText);
            }
            catch (Exception exc)
            {
                _log.Error(exc, "Go ahead head and nut-punch me.");
            }
        }


        /// <summary>
        /// The shutdown work goes to Task.Run, so its continuations run on pool threads rather than
        /// the UI dispatcher. That keeps them clear of the Wait in Main, which blocks the UI
        /// thread.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            try
            {
                _log.Debug("try to invoke application manager to shut down...");
                // Errors inside the task are caught and logged, so the Wait in Main completes
                // normally either way. The outer catch covers only a failure to start the task.
                _applicationShutdownTask = Task.Run(async () =>
                {
                    try
                    {
                        var appManager = MvvmCross.Mvx.IoCProvider.Resolve<IApplicationManagerService>();
                        await appManager.ShutdownApplication();
                        _log.Info("application shutting down successful!");
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "application shutting down error: ");
                    }
                });

                _log.Debug("application manager invoked...");
            }
            catch (Exception exc)
            {
                _log.Error(exc, "application manager has thrown");
            }
        }

        /// <summary>
        /// A null title shows as "Notification" and a null text as empty. The handler runs only if
        /// the user clicks this balloon.
        /// </summary>
        public void ShowNotificationBalloonTip(string title, string text, Func<Task> handler)
        {
            this._notifyIcon.BalloonTipTitle = title ?? "Notification";
            this._notifyIcon.BalloonTipText = text ?? "";
            // The timeout is given in milliseconds: 10 * 1000 is ten seconds.
            this._notifyIcon.ShowBalloonTip(10 * 1000);

            this._notificationBallonFunc = handler;
        }

        private void OnBalloonTipClicked(object sender, EventArgs e)
        {
            // No handler means a click does nothing. The lambda reads the field when it runs, so
            // it uses whichever handler was stored last.
            if (this._notificationBallonFunc != null)
            {
                // Must use the dispatcher when using an async void method... Any callee has to be Task or Awaitable
                this.Dispatcher.BeginInvoke(new Action(async () => 
                    { 
                        await this._notificationBallonFunc(); 
                    }));
            }
        }

        /// <summary>
        /// Sets the Telerik Fluent theme for the whole application, then fills the palette with
        /// fixed RGB values and opacities.
        /// </summary>
        private static void ApplyFluentTheme()
        {
            StyleManager.ApplicationTheme = new FluentTheme();

            FluentPalette.Palette.AccentColor = Color.FromRgb(76, 0, 255);
            FluentPalette.Palette.AccentMouseOverColor = Color.FromRgb(38, 0, 170);
            FluentPalette.Palette.AccentPressedColor = Color.FromRgb(76, 0, 255);
            FluentPalette.Palette.AccentFocusedColor = Color.FromRgb(38, 0, 170);
            FluentPalette.Palette.AlternativeColor = Color.FromRgb(116, 116, 124);
            FluentPalette.Palette.BasicColor = Color.FromRgb(136, 136, 143);
            FluentPalette.Palette.BasicSolidColor = Color.FromRgb(116, 116, 124);
            FluentPalette.Palette.ComplementaryColor = Color.FromRgb(148, 148, 153);
            FluentPalette.Palette.MainColor = Color.FromRgb(232, 232, 233);
            FluentPalette.Palette.MarkerColor = Color.FromRgb(167, 167, 174);
            FluentPalette.Palette.MarkerInvertedColor = Color.FromRgb(47, 47, 54);
            FluentPalette.Palette.MarkerMouseOverColor = Color.FromRgb(167, 167, 174);
            FluentPalette.Palette.MouseOverColor = Color.FromRgb(38, 0, 170);
            FluentPalette.Palette.PressedColor = Color.FromRgb(76, 0, 255);
            FluentPalette.Palette.PrimaryBackgroundColor = Color.FromRgb(47, 47, 54);
            FluentPalette.Palette.PrimaryColor = Color.FromRgb(31, 31, 37);
            FluentPalette.Palette.PrimaryMouseOverColor = Color.FromRgb(47, 47, 54);
            FluentPalette.Palette.ReadOnlyBackgroundColor = Color.FromRgb(200, 200, 204);
            FluentPalette.Palette.ReadOnlyBorderColor = Color.FromRgb(116, 116, 124);
            FluentPalette.Palette.ValidationColor = Color.FromRgb(255, 0, 0);
            FluentPalette.Palette.DisabledOpacity = 0.3;
            FluentPalette.Palette.ReadOnlyOpacity = 0.5;
            FluentPalette.Palette.InputOpacity = 0.6;

            // These accent assignments replace the fixed accent values above with colours from the
            // application resources. A missing key would make the cast fail.
            FluentPalette.Palette.AccentColor = (Color)Application.Current.Resources["NordetiaFluentAccentColor"];
            FluentPalette.Palette.AccentPressedColor = (Color)Application.Current.Resources["NordetiaFluentAccentPressedColor"];
            FluentPalette.Palette.AccentFocusedColor = (Color)Application.Current.Resources["NordetiaFluentAccentFocusedColor"];
            FluentPalette.Palette.AccentMouseOverColor = (Color)Application.Current.Resources["NordetiaFluentAccentFocusedColor"];
        }
    }
}
