/*
 * Code-behind for the face count pane of the people-details view. MvvmCross maps it to
 * PeopleDetailsFaceCountPaneViewModel and places it in the BottomPaneRegion region with stack
 * navigation off. It does nothing beyond loading its XAML.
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
    /// Interaction logic for PeopleDetailsFaceCountPane.xaml
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxRegion("BottomPaneRegion")]
    [MvxViewFor(typeof(PeopleDetailsFaceCountPaneViewModel))]
    public partial class PeopleDetailsFaceCountPane : MvxWpfView
    {
        #region Constructor
        public PeopleDetailsFaceCountPane() : base()
        {
            InitializeComponent();
        }

        #endregion

    }
}
