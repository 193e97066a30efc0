using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// The top nav bar for PeopleDetailsTopNavViewModel, shown in the dashboard's TopNavRegion. It replaces the
    /// region's content on every workspace switch.
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxRegion("TopNavRegion")]
    [MvxViewFor(typeof(PeopleDetailsTopNavViewModel))]
    public partial class PeopleDetailsTopNavView : MvxWpfView
    {
        public PeopleDetailsTopNavView()
        {
            InitializeComponent();
        }
    }
}
