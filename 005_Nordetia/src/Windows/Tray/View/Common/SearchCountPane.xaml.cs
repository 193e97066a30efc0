using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View.Common;

[MvxContentPresentation(StackNavigation = false)]
[MvxRegion("BottomPaneRegion")]
[MvxViewFor(typeof(SearchCountPaneViewModel))]
public partial class SearchCountPane : MvxWpfView
{
    /// <summary>
    /// Shown in the BottomPaneRegion for SearchCountPaneViewModel without stack navigation.
    /// </summary>
    public SearchCountPane()
    {
        // Constructor.
        InitializeComponent();
    }
}
