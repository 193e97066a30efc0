// Stand-in for MvvmCross: the setup that fills the IoC container, runs the app's Initialize and starts it.
using System;
using System.Threading.Tasks;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace MvvmCross.Core
{
    public abstract class MvxSetup
    {
        private static readonly object Sync = new object();
        private static Func<MvxSetup> _factory;
        private static MvxSetup _instance;
        private bool _initialized;

        public static void RegisterSetupType<TSetup>() where TSetup : MvxSetup, new()
        {
            lock (Sync)
            {
                _factory = () => new TSetup();
                _instance = null;
            }
        }

        /// <summary>The setup of the registered type, built on first use.</summary>
        public static MvxSetup Instance
        {
            get
            {
                lock (Sync)
                {
                    if (_instance == null)
                    {
                        if (_factory == null)
                        {
                            throw new InvalidOperationException("No setup type is registered; call RegisterSetupType first");
                        }

                        _instance = _factory();
                    }

                    return _instance;
                }
            }
        }

        /// <summary>
        /// Runs once: InitializeFirstChance, the framework services, the platform services, the
        /// app's Initialize, then InitializeLastChance.
        /// </summary>
        public void Initialize()
        {
            lock (Sync)
            {
                if (_initialized)
                {
                    return;
                }

                _initialized = true;
            }

            InitializeFirstChance();

            var ioc = Mvx.IoCProvider;
            ioc.LazyConstructAndRegisterSingleton<IMvxMessenger, MvxMessengerHub>();
            ioc.LazyConstructAndRegisterSingleton<IMvxViewModelLoader, MvxViewModelLoader>();
            ioc.LazyConstructAndRegisterSingleton<IMvxNavigationService, MvxNavigationService>();
            InitializePlatformServices();

            IMvxApplication app = CreateApp();
            ioc.RegisterSingleton(app);
            app.Initialize();

            InitializeLastChance();
        }

        /// <summary>Shows the first screen the app registered with RegisterAppStart, if any.</summary>
        public Task StartAsync()
        {
            return Mvx.IoCProvider.TryResolve(out IMvxAppStart appStart) ? appStart.StartAsync() : Task.CompletedTask;
        }

        protected virtual void InitializeFirstChance()
        {
        }

        /// <summary>Registers the platform's presenter, view lookup and main-thread dispatcher.</summary>
        protected virtual void InitializePlatformServices()
        {
        }

        protected abstract IMvxApplication CreateApp();

        protected virtual void InitializeLastChance()
        {
        }
    }

    public static class MvxSetupExtensions
    {
        /// <summary>Names the setup type the platform application builds on startup.</summary>
        public static void RegisterSetupType<TSetup>(this object platformApplication) where TSetup : MvxSetup, new()
        {
            MvxSetup.RegisterSetupType<TSetup>();
        }
    }
}
