// Stand-in for MvvmCross.Platforms.Wpf: the WPF application that runs the registered setup on startup.
using System;
using System.Windows;
using System.Windows.Threading;
using MvvmCross.Core;
using MvvmCross.Platforms.Wpf.Core;

namespace MvvmCross.Platforms.Wpf.Views
{
    /// <summary>
    /// Once the main window exists, runs the registered setup with that window as the root
    /// content, calls ApplicationInitialized, then shows the app's first screen.
    /// </summary>
    public class MvxApplication : Application
    {
        private bool _setupStarted;

        public MvxApplication()
        {
            RegisterSetup();
        }

        /// <summary>Override to call RegisterSetupType for the app's setup.</summary>
        protected virtual void RegisterSetup()
        {
        }

        /// <summary>Runs after the setup has filled the IoC container, before the first screen is shown.</summary>
        public virtual void ApplicationInitialized()
        {
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The StartupUri window is created after Startup; this runs once it is loaded.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RunSetup));
        }

        protected override void OnActivated(EventArgs e)
        {
            RunSetup();
            base.OnActivated(e);
        }

        private async void RunSetup()
        {
            if (_setupStarted || MainWindow == null)
            {
                return;
            }

            _setupStarted = true;
            MvxSetup setup = MvxSetup.Instance;
            (setup as MvxWpfSetup)?.PlatformInitialize(Dispatcher, MainWindow);
            setup.Initialize();
            ApplicationInitialized();
            // async void: a failure to show the first screen reaches DispatcherUnhandledException.
            await setup.StartAsync();
        }
    }
}
