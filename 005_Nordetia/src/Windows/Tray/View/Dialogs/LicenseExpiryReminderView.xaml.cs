/*
 * Code-behind for a window that MvvmCross pairs with LicenseExpiryReminderViewModel and shows
 * modally; the constructor only loads the XAML layout.
 */
using MvvmCross.ViewModels;
using System.Windows;
using Nordetia.ViewModels;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;

namespace Nordetia.Windows.Tray.View.Dialogs
{
    [MvxWindowPresentation(Modal = true)]
    [MvxViewFor(typeof(LicenseExpiryReminderViewModel))]
    public partial class LicenseExpiryReminderView : MvxWindow
    {
        public LicenseExpiryReminderView()
        {
            InitializeComponent();
        }
    }
}
