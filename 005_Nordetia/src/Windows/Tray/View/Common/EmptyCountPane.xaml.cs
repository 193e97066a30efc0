/*
 * MvvmCross view for EmptyCountPaneViewModel. It is shown in BottomPaneRegion as content without
 * stack navigation, and its code only loads its XAML.
 */
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View.Common;

[MvxContentPresentation(StackNavigation = false)]
[MvxRegion("BottomPaneRegion")]
[MvxViewFor(typeof(EmptyCountPaneViewModel))]
public partial class EmptyCountPane : MvxWpfView
{
    public EmptyCountPane()
    {
        // Constructor.
        InitializeComponent();
    }
}
