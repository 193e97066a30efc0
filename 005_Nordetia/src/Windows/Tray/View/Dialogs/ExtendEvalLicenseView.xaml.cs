/*
 * Code-behind for a window that MvvmCross pairs with ExtendEvalLicenseViewModel and shows modally;
 * the constructor only loads the XAML layout.
 */
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using System.Windows;

namespace Nordetia.Windows.Tray.View.Dialogs
{
    [MvxWindowPresentation(Modal = true)]
    [MvxViewFor(typeof(ExtendEvalLicenseViewModel))]
    public partial class ExtendEvalLicenseView : MvxWindow
    {
        public ExtendEvalLicenseView()
        {
            InitializeComponent();
        }
    }
}
