using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View.Common;

[MvxContentPresentation(StackNavigation = false)]
[MvxRegion("BottomPaneRegion")]
[MvxViewFor(typeof(UnidentifiedPeopleCountPaneViewModel))]
public partial class UnidentifiedPeopleCountPane : MvxWpfView
{
    /// <summary>
    /// Shown in the BottomPaneRegion for UnidentifiedPeopleCountPaneViewModel without stack navigation.
    /// </summary>
    public UnidentifiedPeopleCountPane()
    {
        // Constructor.
        InitializeComponent();
    }
}
