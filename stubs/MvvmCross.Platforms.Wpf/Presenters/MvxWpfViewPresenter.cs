// Stand-in for MvvmCross.Platforms.Wpf: shows views as windows or as the root content, and closes them.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Presenters
{
    public interface IMvxWpfViewPresenter : IMvxViewPresenter
    {
    }

    public class MvxWpfViewPresenter : IMvxWpfViewPresenter
    {
        private readonly ContentControl _contentControl;

        // Content views replaced by a StackNavigation view, shown again when it closes.
        private readonly Stack<object> _contentStack = new Stack<object>();

        public MvxWpfViewPresenter(ContentControl contentControl)
        {
            _contentControl = contentControl;
        }

        /// <summary>Builds the view and presents it as its attribute says; a Window without one becomes a window.</summary>
        public virtual Task<bool> Show(MvxViewModelRequest request)
        {
            var viewType = Mvx.IoCProvider.Resolve<IMvxViewsContainer>().GetViewType(request.ViewModelType);
            var attribute = viewType.GetCustomAttributes(typeof(MvxBasePresentationAttribute), true).FirstOrDefault();
            FrameworkElement element = Mvx.IoCProvider.Resolve<IMvxWpfViewLoader>().CreateView(request);

            if (attribute is MvxWindowPresentationAttribute windowAttribute)
            {
                return ShowWindow(element, windowAttribute, request);
            }

            if (element is Window)
            {
                return ShowWindow(element, new MvxWindowPresentationAttribute(), request);
            }

            return ShowContentView(element, attribute as MvxContentPresentationAttribute ?? new MvxContentPresentationAttribute(), request);
        }

        /// <summary>Closes the window, content or region content that shows the view model.</summary>
        public virtual Task<bool> Close(IMvxViewModel viewModel)
        {
            foreach (Window window in Application.Current.Windows.OfType<Window>().ToList())
            {
                if (window != _contentControl && ReferenceEquals(window.DataContext, viewModel))
                {
                    // The window's Closed handling calls the view model's ViewDestroy.
                    window.Close();
                    return Task.FromResult(true);
                }
            }

            if (_contentControl.Content is FrameworkElement content && ReferenceEquals(content.DataContext, viewModel))
            {
                _contentControl.Content = _contentStack.Count > 0 ? _contentStack.Pop() : null;
                viewModel.ViewDestroy();
                return Task.FromResult(true);
            }

            foreach (Window window in Application.Current.Windows.OfType<Window>())
            {
                ContentControl host = FindHost(window, viewModel);
                if (host != null)
                {
                    host.Content = null;
                    viewModel.ViewDestroy();
                    return Task.FromResult(true);
                }
            }

            return Task.FromResult(false);
        }

        /// <summary>No hint is handled here; a derived presenter may handle its own.</summary>
        public virtual Task<bool> ChangePresentation(MvxPresentationHint hint)
        {
            return Task.FromResult(false);
        }

        protected virtual Task<bool> ShowWindow(FrameworkElement element, MvxWindowPresentationAttribute attribute, MvxViewModelRequest request)
        {
            Window window = element as Window;
            if (window == null)
            {
                window = new Window
                {
                    Content = element,
                    DataContext = element.DataContext,
                    SizeToContent = SizeToContent.WidthAndHeight
                };
                window.Closed += (sender, e) => (element.DataContext as IMvxViewModel)?.ViewDestroy();
            }

            if (attribute.Modal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }

            return Task.FromResult(true);
        }

        protected virtual Task<bool> ShowContentView(FrameworkElement element, MvxContentPresentationAttribute attribute, MvxViewModelRequest request)
        {
            if (attribute.StackNavigation && _contentControl.Content != null)
            {
                _contentStack.Push(_contentControl.Content);
            }
            else if (!attribute.StackNavigation)
            {
                _contentStack.Clear();
            }

            _contentControl.Content = element;
            return Task.FromResult(true);
        }

        /// <summary>The outermost ContentControl whose content shows the view model.</summary>
        private static ContentControl FindHost(DependencyObject node, IMvxViewModel viewModel)
        {
            if (node is ContentControl control
                && control.Content is FrameworkElement content
                && ReferenceEquals(content.DataContext, viewModel))
            {
                return control;
            }

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                ContentControl host = FindHost(VisualTreeHelper.GetChild(node, i), viewModel);
                if (host != null)
                {
                    return host;
                }
            }

            return null;
        }
    }
}
