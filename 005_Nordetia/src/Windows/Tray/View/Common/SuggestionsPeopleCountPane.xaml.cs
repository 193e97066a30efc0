/*
 * MvvmCross view for SuggestionsPeopleCountPaneViewModel. It is placed in BottomPaneRegion as
 * content without stack navigation, and beyond loading its XAML it holds no logic.
 */
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View.Common;

[MvxContentPresentation(StackNavigation = false)]
[MvxRegion("BottomPaneRegion")]
[MvxViewFor(typeof(SuggestionsPeopleCountPaneViewModel))]
public partial class SuggestionsPeopleCountPane : MvxWpfView
{
    public SuggestionsPeopleCountPane()
    {
        // Constructor.
        InitializeComponent();
    }
}
