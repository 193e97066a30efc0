using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// The suggestions person picker workspace: one card per person with suggestions, shown in the dashboard's CurrentWorkspace region.
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxRegion("CurrentWorkspace")]
    [MvxViewFor(typeof(Nordetia.ViewModels.SuggestionsPersonPickerViewModel))]
    public partial class SuggestionsPersonPickerView : MvxWpfView
    {
        public SuggestionsPersonPickerView()
        {
            InitializeComponent();
        }
    }
}
