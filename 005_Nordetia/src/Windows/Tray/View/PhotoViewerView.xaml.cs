using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// The photo viewer, a window of its own beside the main window; its position and size are the
    /// view model's.
    /// </summary>
    [MvxWindowPresentation]
    [MvxViewFor(typeof(PhotoViewerViewModel))]
    public partial class PhotoViewerView : MvxWindow
    {
        public PhotoViewerView()
        {
            InitializeComponent();
        }
    }
}
