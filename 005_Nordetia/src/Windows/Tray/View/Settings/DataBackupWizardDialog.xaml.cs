/*
 * Modal window that MvvmCross pairs with DataBackupDialogViewModel; its closing handler keeps the
 * window open while the view model's CanClose is false.
 */
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.ViewModels;
using MvvmCross.Platforms.Wpf.Views;
using System.Windows;
using Nordetia.ViewModels;

namespace Nordetia.Windows.Tray.View.Settings
{
    [MvxWindowPresentation(Modal = true)]
    [MvxViewFor(typeof(DataBackupDialogViewModel))]
    public partial class DataBackupWizardDialog : MvxWindow
    {
        public DataBackupWizardDialog()
        {
            InitializeComponent();
        }

        private void ImageExportDialogWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The direct cast requires DataContext to hold a DataBackupDialogViewModel when
            // closing starts; setting Cancel stops the close.
            if (!((DataBackupDialogViewModel)DataContext).CanClose)
            {
                e.Cancel = true;
            }
        }
    }
}
