// Stand-in for MvvmCross.Platforms.Wpf: view base classes that pass the view lifecycle to their view model.
using System;
using System.Windows;
using System.Windows.Controls;
using MvvmCross.ViewModels;

namespace MvvmCross.Platforms.Wpf.Views
{
    public class MvxWpfView : UserControl
    {
        public MvxWpfView()
        {
            Loaded += (sender, e) => MvxViewLifecycle.Appear(this);
            Unloaded += (sender, e) => MvxViewLifecycle.Disappear(this);
        }
    }

    public class MvxWindow : Window
    {
        public MvxWindow()
        {
            Loaded += (sender, e) => MvxViewLifecycle.Appear(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            MvxViewLifecycle.Disappear(this);
            MvxViewLifecycle.OwnViewModel(this)?.ViewDestroy();
        }
    }

    internal static class MvxViewLifecycle
    {
        /// <summary>
        /// The view model set on this view itself; a view model inherited from a parent belongs
        /// to the parent's view.
        /// </summary>
        public static IMvxViewModel OwnViewModel(FrameworkElement view)
        {
            return view.ReadLocalValue(FrameworkElement.DataContextProperty) == DependencyProperty.UnsetValue
                ? null
                : view.DataContext as IMvxViewModel;
        }

        public static void Appear(FrameworkElement view)
        {
            IMvxViewModel viewModel = OwnViewModel(view);
            viewModel?.ViewAppearing();
            viewModel?.ViewAppeared();
        }

        public static void Disappear(FrameworkElement view)
        {
            IMvxViewModel viewModel = OwnViewModel(view);
            viewModel?.ViewDisappearing();
            viewModel?.ViewDisappeared();
        }
    }
}
