/*
 * Code-behind for the people gallery view, shown in the dashboard's workspace region. It sizes the
 * gallery from the container's measured area and the face thumbnail width setting. The results
 * (faces per row, rows and the page capacity) are written into the PeopleViewModel, and they are
 * recomputed on resize and before arrow-key moves. Keyboard and wheel input become view model
 * commands or page-icon commands. Focus is then handed back through a queued dispatcher call, so
 * the view keeps receiving keys.
 */
namespace Nordetia.Windows.Tray.View
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using MvvmCross;
    using MvvmCross.Platforms.Wpf.Presenters.Attributes;
    using MvvmCross.Platforms.Wpf.Views;
    using MvvmCross.ViewModels;
    using Nordetia.Core.Services.Entities;
    using Nordetia.ViewModels;
    using Nordetia.Windows.Tray.Infrastructure;

    /// <summary>
    /// Interaction logic for PeopleView.xaml
    /// </summary>
    [MvxViewFor(typeof(PeopleViewModel))]
    [MvxRegion(nameof(DashboardView.CurrentWorkspace))]
    [MvxContentPresentation(StackNavigation = false)]
    public partial class PeopleView : MvxWpfView
    {
        /// <summary>
        /// The settings service
        /// </summary>
        private readonly ISettingsService settingsService;

        /// <summary>
        /// Initializes a new instance of the <see cref="PeopleView"/> class.
        /// </summary>
        public PeopleView()
        {
            // Resolved before InitializeComponent, so the field is already set if a handler wired
            // in the XAML, such as SizeChanged, runs early.
            this.settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();

            this.InitializeComponent();
        }

        /// <summary>
        /// Handles the people view key down events.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event arguments.</param>
        private void PeopleView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right)
            {
                // Sizes are refreshed before the move, so the view model's facesByRow and
                // rowsByCluster match the current layout when the selection moves by row or
                // column.
                this.UpdateScreenSize();

                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleViewModel)DataContext).MoveToTheRightFaceCommand?.Execute();
                }
                else
                {
                    // Without Ctrl the arrow pages instead. The page icon's visibility decides
                    // whether paging is possible, so nothing runs while the icon is hidden.
                    if (this.NextPageIcon.IsVisible)
                    {
                        this.NextPageIcon.Command?.Execute(null);
                    }
                }

                // Marked handled so the arrow stops routing to the focused control. Focus is then
                // restored asynchronously.
                e.Handled = true;
                this.SetFocusOnView();
            }
            else if (e.Key == Key.Left)
            {
                // Left mirrors Right: Ctrl moves the face selection, otherwise the previous-page
                // icon's command runs when the icon is visible.
                this.UpdateScreenSize();

                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleViewModel)DataContext).MoveToTheLeftFaceCommand?.Execute();
                }
                else
                {
                    if (this.PreviousPageIcon.IsVisible)
                    {
                        this.PreviousPageIcon.Command?.Execute(null);
                    }
                }

                e.Handled = true;
                this.SetFocusOnView();
            }
            else if (e.Key == Key.Escape)
            {
                ((PeopleViewModel)DataContext).ClearSelectedPeople();
            }
            else if (e.Key == Key.Return)
            {
                ((PeopleViewModel)DataContext).DisplayFacesForSelectedFaceCommand?.Execute();
                // Marked handled so Return stops routing once the faces for the selected face are
                // requested.
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // Up and Down act only with Ctrl. A plain arrow is left unhandled.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleViewModel)DataContext).MoveToTheDownFaceCommand?.Execute();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Up)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleViewModel)DataContext).MoveToTheUpFaceCommand?.Execute();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.A)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleViewModel)DataContext).SelectAllFacesCommand?.Execute();
                    e.Handled = true;
                }
            }
        }

        private void SetFocusOnView()
        {
            // Queued at Input priority, so it runs after the current input event has finished.
            // Focus is cleared first and then given to NameFilterText, which keeps the view's
            // PreviewKeyDown in the key route.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { Keyboard.ClearFocus(); this.NameFilterText.Focus(); }));
        }

        private void WorkspaceView_Loaded(object sender, RoutedEventArgs e)
        {
            // The workspace element is made focusable and focused on load, so key presses tunnel
            // through this view's PreviewKeyDown from the start.
            this.PeopleWorkspace.Focusable = true;
            this.PeopleWorkspace.Focus();
        }

        private void PeopleView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.UpdateScreenSize();
        }

        private void UpdateScreenSize()
        {
            var viewModel = (PeopleViewModel)DataContext;

            if (viewModel != null)
            {
                var imageWidth = this.settingsService.GetSettings().FaceThumbnailWidthSetting;
                // Example with a thumbnail width of 100: each face takes 125 wide and 100 + 50 +
                // 40 = 190 high. A 1000 by 800 container then gives 8 faces per row, 800 / 190
                // truncated to 4 rows, and a capacity of 32.
                var effectiveFaceImageWidth = imageWidth + 25;
                var effectiveFaceImageHeight = imageWidth + (imageWidth / 2) + 40;

                // The cast truncates, so a partial row is dropped. A container shorter than one
                // face height gives 0 rows and so a capacity of 0.
                var calculatedRows = (int)(this.ItemGalleryContainerHeight.ActualHeight / effectiveFaceImageHeight);

                // Calculate number of faces per row.
                var calculatedFaces = (int)(this.ItemGalleryContainerWidth.ActualWidth / effectiveFaceImageWidth);

                viewModel.facesByRow = calculatedFaces;
                viewModel.rowsByCluster = calculatedRows;

                viewModel.MaxPeopleDisplay = calculatedFaces * calculatedRows;
            }
        }

        /// <summary>
        /// Handles the 'Sort by' drop down combo box selection changes.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs" /> instance containing the event data.</param>
        private void SortCategoryComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Hands focus back to NameFilterText once a sort option is picked.
            this.SetFocusOnView();
        }

        private void PeopleView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A positive delta pages forward and a negative one pages back, each only when its
            // icon is visible. The event is marked handled either way, so the wheel never reaches
            // the content underneath.
            if (e.Delta > 0 && this.NextPageIcon.IsVisible)
            {
                this.NextPageIcon.Command?.Execute(null);
            }
            else if (e.Delta < 0 && this.PreviousPageIcon.IsVisible)
            {
                this.PreviousPageIcon.Command?.Execute(null);
            }

            e.Handled = true;

            this.SetFocusOnView();
        }
    }
}
