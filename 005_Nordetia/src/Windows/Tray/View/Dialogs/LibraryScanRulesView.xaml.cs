using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;

namespace Nordetia.Windows.Tray.View.Dialogs
{
    [MvxWindowPresentation(Modal = true)]
    [MvxViewFor(typeof(Nordetia.ViewModels.Dialogs.LibraryScanRulesViewModel))]
    public partial class LibraryScanRulesView : MvxWindow
    {
        /// <summary>
        /// Modal window for LibraryScanRulesViewModel. MvvmCross creates it for that view model
        /// and blocks the owner until it closes.
        /// </summary>
        public LibraryScanRulesView()
        {
            InitializeComponent();
        }
    }
}
