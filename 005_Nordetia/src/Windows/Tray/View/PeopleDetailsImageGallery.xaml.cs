using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// The photos of one person, shown in the dashboard's CurrentWorkspace region.
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxRegion("CurrentWorkspace")]
    [MvxViewFor(typeof(Nordetia.ViewModels.PeopleDetailsImageGalleryViewModel))]
    public partial class PeopleDetailsImageGallery : MvxWpfView
    {
        public PeopleDetailsImageGallery()
        {
            InitializeComponent();
        }
    }
}
