using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// The dashboard, shown as the main window's content. It holds the regions the other views are
    /// shown in: TopNavRegion (the top nav bars), CurrentWorkspace (the workspaces) and
    /// BottomPaneRegion (the count panes).
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxViewFor(typeof(DashboardViewModel))]
    public partial class DashboardView : MvxWpfView
    {
        public DashboardView()
        {
            InitializeComponent();
        }
    }
}
