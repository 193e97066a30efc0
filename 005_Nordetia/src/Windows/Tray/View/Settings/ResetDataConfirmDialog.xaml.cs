/*
 * Code-behind for a window that MvvmCross pairs with ResetDataConfirmDialogViewModel and shows
 * modally; the constructor only loads the XAML layout.
 */
using MvvmCross.ViewModels;
using System.Windows;
using Nordetia.ViewModels;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;

namespace Nordetia.Windows.Tray.View.Settings
{
    [MvxWindowPresentation(Modal = true)]
    [MvxViewFor(typeof(ResetDataConfirmDialogViewModel))]
    public partial class ResetDataConfirmDialog : MvxWindow
    {
        public ResetDataConfirmDialog()
        {
            InitializeComponent();
        }
    }
}
