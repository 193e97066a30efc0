using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View.Common;

[MvxContentPresentation(StackNavigation = false)]
[MvxRegion("BottomPaneRegion")]
[MvxViewFor(typeof(PeopleDetailsImageCountPaneViewModel))]
public partial class PeopleDetailsImageCountPane : MvxWpfView
{
    /// <summary>
    /// Shown in the BottomPaneRegion for PeopleDetailsImageCountPaneViewModel without stack navigation.
    /// </summary>
    public PeopleDetailsImageCountPane()
    {
        // Constructor.
        InitializeComponent();
    }
}
