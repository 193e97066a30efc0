using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// The Stats workspace: the catalogue's data quality report, shown in the dashboard's CurrentWorkspace region.
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxRegion("CurrentWorkspace")]
    [MvxViewFor(typeof(Nordetia.ViewModels.Stats.StatsViewModel))]
    public partial class StatsView : MvxWpfView
    {
        public StatsView()
        {
            InitializeComponent();
        }
    }
}
