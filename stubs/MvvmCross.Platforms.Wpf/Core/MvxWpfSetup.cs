// Stand-in for MvvmCross.Platforms.Wpf: the WPF setup (presenter, view lookup, UI-thread dispatcher).
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using MvvmCross.Base;
using MvvmCross.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Core
{
    public abstract class MvxWpfSetup : MvxSetup
    {
        private Dispatcher _uiThreadDispatcher;
        private ContentControl _root;

        /// <summary>Given by the application before Initialize: the UI dispatcher and the root content.</summary>
        public void PlatformInitialize(Dispatcher uiThreadDispatcher, ContentControl root)
        {
            _uiThreadDispatcher = uiThreadDispatcher;
            _root = root;
        }

        protected virtual IMvxWpfViewPresenter CreateViewPresenter(ContentControl contentControl)
        {
            return new MvxWpfViewPresenter(contentControl);
        }

        protected override void InitializePlatformServices()
        {
            var ioc = Mvx.IoCProvider;
            if (_uiThreadDispatcher != null)
            {
                ioc.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(new MvxWpfMainThreadDispatcher(_uiThreadDispatcher));
            }

            ioc.LazyConstructAndRegisterSingleton<IMvxViewsContainer, MvxWpfViewsContainer>();
            ioc.LazyConstructAndRegisterSingleton<IMvxWpfViewLoader, MvxWpfViewLoader>();

            IMvxWpfViewPresenter presenter = CreateViewPresenter(_root);
            ioc.RegisterSingleton(presenter);
            ioc.RegisterSingleton<IMvxViewPresenter>(presenter);
        }

        private sealed class MvxWpfMainThreadDispatcher : IMvxMainThreadAsyncDispatcher
        {
            private readonly Dispatcher _dispatcher;

            public MvxWpfMainThreadDispatcher(Dispatcher dispatcher)
            {
                _dispatcher = dispatcher;
            }

            /// <summary>Inline on the UI thread; posted from any other thread.</summary>
            public Task ExecuteOnMainThreadAsync(Action action)
            {
                if (_dispatcher.CheckAccess())
                {
                    action();
                    return Task.CompletedTask;
                }

                return _dispatcher.InvokeAsync(action).Task;
            }
        }
    }

    /// <summary>A WPF setup whose view-model application is TApplication.</summary>
    public abstract class MvxWpfSetup<TApplication> : MvxWpfSetup
        where TApplication : class, IMvxApplication, new()
    {
        protected override IMvxApplication CreateApp()
        {
            return new TApplication();
        }
    }
}
