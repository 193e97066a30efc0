using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// The Settings workspace: libraries, scanning, metadata and data maintenance, shown in the dashboard's CurrentWorkspace region.
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxRegion("CurrentWorkspace")]
    [MvxViewFor(typeof(Nordetia.ViewModels.SettingsViewModel))]
    public partial class SettingsView : MvxWpfView
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
