/*
 * Code-behind for the people count pane. MvvmCross maps it to PeopleCountPaneViewModel and places
 * it in the region named BottomPaneRegion with stack navigation off. Its only logic is loading its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.ViewModels;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// Interaction logic for PeopleCountPane.xaml
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxRegion("BottomPaneRegion")]
    [MvxViewFor(typeof(PeopleCountPaneViewModel))]
    public partial class PeopleCountPane : MvxWpfView
    {
        #region Constructor
        public PeopleCountPane() : base()
        {
            InitializeComponent();
        }

        #endregion

    }
}
