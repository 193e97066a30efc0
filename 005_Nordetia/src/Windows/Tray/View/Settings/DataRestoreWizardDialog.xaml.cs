/*
 * Modal window that MvvmCross pairs with DataRestoreDialogViewModel; its closing handler keeps the
 * window open while the view model's CanClose is false.
 */
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using System.Windows;
using Nordetia.ViewModels;

namespace Nordetia.Windows.Tray.View.Settings
{
    [MvxWindowPresentation(Modal = true)]
    [MvxViewFor(typeof(DataRestoreDialogViewModel))]
    public partial class DataRestoreWizardDialog : MvxWindow
    {
        public DataRestoreWizardDialog()
        {
            InitializeComponent();
        }

        private void ImageExportDialogWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The direct cast requires DataContext to hold a DataRestoreDialogViewModel when
            // closing starts; setting Cancel stops the close.
            if (!((DataRestoreDialogViewModel)DataContext).CanClose)
            {
                e.Cancel = true;
            }
        }
    }
}
