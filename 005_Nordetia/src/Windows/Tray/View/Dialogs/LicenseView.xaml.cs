using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;

namespace Nordetia.Windows.Tray.View.Dialogs
{
    [MvxWindowPresentation(Modal = true)]
    [MvxViewFor(typeof(Nordetia.ViewModels.LicenseViewModel))]
    public partial class LicenseView : MvxWindow
    {
        /// <summary>
        /// Modal window for LicenseViewModel. MvvmCross creates it for that view model
        /// and blocks the owner until it closes.
        /// </summary>
        public LicenseView()
        {
            InitializeComponent();
        }
    }
}
