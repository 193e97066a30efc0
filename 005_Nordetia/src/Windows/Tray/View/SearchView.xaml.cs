/*
 * Code-behind for the search view that MvvmCross shows in the "CurrentWorkspace" region for
 * SearchViewModel, without stack navigation. Its mouse handlers turn left clicks on the folder and
 * entire-collection radio options, and on items of the export drop-down, into calls on commands of
 * the view model held in DataContext. The export drop-down is closed before the chosen item's
 * command runs. Every handler casts DataContext to SearchViewModel, so DataContext must hold that
 * type whenever these events fire.
 */
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using NLog;
using Telerik.Windows.Controls;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;
using System.Windows;
using System.Windows.Input;

namespace Nordetia.Windows.Tray.View
{
    [MvxRegion("CurrentWorkspace")]
    [MvxViewFor(typeof(SearchViewModel))]
    [MvxContentPresentation(StackNavigation = false)]
    public partial class SearchView : MvxWpfView
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public SearchView()
        {
            InitializeComponent();
            // Both date pickers are cleared right after the XAML is loaded, so no date text is
            // shown until the user enters one.
            StartDatePicker.Text = string.Empty;
            EndDatePicker.Text = string.Empty;
        }

        private void ChooseDirectory(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The folder command runs only if the option is not yet checked when the click
                // arrives, and a null IsChecked counts as unchecked. A click on the option that is
                // already chosen therefore does not open folder selection again.
                if (!(ChooseFolderRadioOption.IsChecked ?? false))
                {
                    ((SearchViewModel)DataContext).SelectSearchFolderCommand?.Execute();
                }
            }
        }

        private void EntireCollectionOptionChange(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The base directory is cleared only when switching to this option, not on
                // repeated clicks while it is already checked.
                if (!(EntireCollectionRadioOption.IsChecked ?? false))
                {
                    ((SearchViewModel)DataContext).ClearBaseDirectoryCommand?.Execute();
                }
            }
        }

        private void SelectExportAction(object sender, MouseButtonEventArgs e)
        {
            if (sender is RadListBoxItem item)
            {
                // e.Source may not be a DependencyObject, and then null is passed on. The
                // drop-down is closed before any command runs.
                CloseExportDropDown(e.Source as DependencyObject);
                // Dispatch goes by the item's Name. An item whose name is not listed only closes
                // the drop-down.
                switch (item.Name)
                {
                    case "ExportAll":
                        ((SearchViewModel)DataContext).ExportAllCommand?.Execute();
                        break;
                    case "ExportSelected":
                        ((SearchViewModel)DataContext).ExportSelectedCommand?.Execute();
                        break;
                    case "ViewTagAll":
                        ((SearchViewModel)DataContext).OpenAllInNordetiaViewerCommand?.Execute();
                        break;
                    case "ViewTagSelected":
                        ((SearchViewModel)DataContext).OpenSelectedInNordetiaViewerCommand?.Execute();
                        break;
                    case "RotateLeftItem":
                        ((SearchViewModel)DataContext).RotateImageLeftCommand?.Execute();
                        break;
                    case "RotateRightItem":
                        ((SearchViewModel)DataContext).RotateImageRightCommand?.Execute();
                        break;
                }
            }
        }

        private static void CloseExportDropDown(DependencyObject child)
        {
            // Looks for an enclosing RadDropDownButton above the clicked element. When none is
            // found, nothing is closed.
            var parent = XamlCodeBackingUtil.FindParent<RadDropDownButton>(child);
            if (parent != null)
            {
                parent.IsOpen = false;
            }
        }
    }
}
