using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View.Common;

[MvxContentPresentation(StackNavigation = false)]
[MvxRegion("BottomPaneRegion")]
[MvxViewFor(typeof(SuggestionsPersonPickerCountPaneViewModel))]
public partial class SuggestionsPersonPickerCountPane : MvxWpfView
{
    /// <summary>
    /// Shown in the BottomPaneRegion for SuggestionsPersonPickerCountPaneViewModel without stack navigation.
    /// </summary>
    public SuggestionsPersonPickerCountPane()
    {
        // Constructor.
        InitializeComponent();
    }
}
