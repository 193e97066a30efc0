/*
 * Code-behind for the suggestions workspace: it lays out a gallery of suggested faces and turns
 * keyboard, wheel and mouse input into SuggestionsWorkspaceViewModel commands. UpdateScreenSize
 * derives faces per row, rows and the display capacity from the measured gallery and the thumbnail
 * width setting. It also sizes the image panel through the workspace view state manager and places
 * the suggested person's name. It runs on initialization, on scroll viewer resize and after a drag
 * completes. Input handlers act only while PersonChooser has no height, so an open chooser keeps
 * its own input, and most paths end by queuing focus back to the SuggestionsWorkspace element.
 */
namespace Nordetia.Windows.Tray.View
{
    using Nordetia.Core.Services.Entities;
    using Nordetia.Windows.Tray.Services;
    using MvvmCross;
    using MvvmCross.Platforms.Wpf.Presenters.Attributes;
    using MvvmCross.Platforms.Wpf.Views;
    using MvvmCross.ViewModels;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Nordetia.ViewModels;
    using Nordetia.Windows.Tray.Infrastructure;

    /// <summary>
    /// Interaction logic for SuggestionsWorkspaceView.xaml
    /// </summary>
    [MvxViewFor(typeof(SuggestionsWorkspaceViewModel))]
    [MvxRegion(nameof(DashboardView.CurrentWorkspace))]
    [MvxContentPresentation(StackNavigation = false)]
    public partial class SuggestionsWorkspaceView : MvxWpfView
    {
        /// <summary>
        /// The settings service.
        /// </summary>
        private readonly ISettingsService settingsService;

        /// <summary>
        /// The workspace view state manager service
        /// </summary>
        private IWorkspaceViewStateManagerService workspaceViewStateManagerService;

        /// <summary>
        /// Initializes a new instance of the <see cref="SuggestionsWorkspaceView" /> class.
        /// </summary>
        public SuggestionsWorkspaceView()
        {
            this.settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            // Both services are resolved before InitializeComponent, so they exist for any handler
            // the XAML wires up.
            this.workspaceViewStateManagerService = Mvx.IoCProvider.Resolve<IWorkspaceViewStateManagerService>();

            this.InitializeComponent();
        }

        /// <summary>
        /// The view has initialized.
        /// </summary>
        /// <param name="e">The arguments.</param>
        protected override void OnInitialized(EventArgs e)
        {
            // Before the first layout the measured sizes are zero. So if a view model is already
            // attached, this gives one row and zero faces per row until a SizeChanged event
            // recalculates.
            UpdateScreenSize();

            base.OnInitialized(e);

            this.SetFocusOnView();
        }

        /// <summary>
        /// Maps the child's render bounds into the scroll viewer's coordinates and tests them
        /// against the viewer's own area from its origin, so any overlap counts as visible. The
        /// child must be a descendant of scrollViewer, otherwise TransformToAncestor throws.
        /// </summary>
        protected bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
        {
            var trans = child.TransformToAncestor(scrollViewer);
            var bounds = trans.TransformBounds(new Rect(new Point(0, 0), child.RenderSize));

            var scrollViewerRect = new Rect(new Point(0, 0), scrollViewer.RenderSize);

            return scrollViewerRect.IntersectsWith(bounds);
        }

        private void SuggestionsScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateScreenSize();
        }

        private void UpdateScreenSize()
        {
            // While the person chooser is displayed, the image panel would be sized too small.
            if (!this.PersonChooser.IsVisible)
            {
                var viewModel = (SuggestionsWorkspaceViewModel)this.DataContext;

                if (viewModel != null)
                {
                    var imageWidth = this.settingsService.GetSettings().FaceThumbnailWidthSetting;
                    var effectiveFaceImageWidth = imageWidth + 20;
                    // Example with a thumbnail width of 100: each face takes 120 wide and 100 + 50
                    // + 64 = 214 high. A 1000 by 500 gallery gives 8 faces per row and 500 / 214
                    // truncated to 2 rows, so a capacity of 16.
                    var effectiveFaceImageHeight = imageWidth + (imageWidth / 2) + 64;

                    var calculatedRows = (int)(this.ItemGalleryContainerHeight.ActualHeight / effectiveFaceImageHeight);
                    // At least one row is kept. A gallery shorter than one face, for example 150
                    // high with the numbers above, still gets one row rather than a capacity of 0.
                    calculatedRows = calculatedRows == 0 ? 1 : calculatedRows;

                    var calculatedFaces = (int)(this.ItemGalleryContainerWidth.ActualWidth / effectiveFaceImageWidth);

                    // ScreenSizeChanged stays true while the layout fields, capacity and image
                    // panel are written. It is set back to false once the panel has been sized.
                    viewModel.ScreenSizeChanged = true;
                    viewModel.facesByRow = calculatedFaces;
                    viewModel.rowsByCluster = calculatedRows;

                    // The capacity is assigned only when the product differs, so the setter does
                    // not run for a resize that keeps the same grid.
                    if (viewModel.MaxSuggestionDisplay != calculatedFaces * calculatedRows)
                    {
                        viewModel.MaxSuggestionDisplay = calculatedFaces * calculatedRows;
                    }

                    // The image panel is capped at a third of the view width (500 for a 1500 wide
                    // view) before the view state manager sizes it under the ImagePanelWidth key
                    // for this width.
                    this.ImagePanel.MaxWidth = (int)(this.ActualWidth / 3);
                    this.workspaceViewStateManagerService.SetImagePanelSize(
                        this.ImagePanel,
                        SuggestionsViewStateKeys.ImagePanelWidth,
                        this.ActualWidth);

                    viewModel.ScreenSizeChanged = false;

                    // A gallery narrower than 1100, or an image panel at its cap, left-aligns the
                    // name and gives it the gallery width minus 500, not below 0 (1000 gives 500). Otherwise
                    // the name is centred with the gallery width minus 980 (1400 gives 420).
                    // MaxWidth is only set in the left-aligned case.
                    if (this.ItemGalleryContainerWidth.ActualWidth < 1100
                        || this.ImagePanel.ActualWidth == this.ImagePanel.MaxWidth)
                    {
                        this.WrpSuggestedPersonName.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        this.IsThisPersonNameText.Width = Math.Max(0, this.ItemGalleryContainerWidth.ActualWidth - 500);
                        this.IsThisPersonNameText.MaxWidth = this.IsThisPersonNameText.Width;
                    }
                    else
                    {
                        this.WrpSuggestedPersonName.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        this.IsThisPersonNameText.Width = this.ItemGalleryContainerWidth.ActualWidth - 980;
                    }
                }

                // Focus is requeued whenever the chooser is hidden, even when no view model is
                // attached yet.
                this.SetFocusOnView();
            }
        }

        private void SuggestionsWorkspaceView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are acted on only while PersonChooser is under one pixel high. While it is
            // open, every key passes through untouched and focus is left alone.
            if (this.PersonChooser.ActualHeight < 1)
            {
                // Arrow keys shift keyboard focus
                if (e.Key == Key.Right)
                {
                    // Ctrl+Right moves the face selection, and a plain Right advances the person
                    // carousel when its next icon is visible. Either way the key is marked
                    // handled.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).MoveToTheRightFaceCommand?.Execute();
                    }
                    else
                    {
                        // This scheme doesn't take into account the existence of other photos not in the suggestions gallery, but that's okay.
                        if (this.NextPersonCarouselIcon.IsVisible)
                        {
                            this.NextPersonCarouselIcon.Command?.Execute(null);
                        }
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.Left)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).MoveToTheLeftFaceCommand?.Execute();
                    }
                    else
                    {
                        // This scheme doesn't take into account the existence of other photos not in the suggestions gallery, but that's okay.
                        if (this.PreviousPersonCarouselIcon.IsVisible)
                        {
                            this.PreviousPersonCarouselIcon.Command?.Execute(null);
                        }
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    // Escape first undoes pending actions through the reset button when it is
                    // enabled, and only otherwise clears the selections.
                    if (this.ResetButton.IsEnabled)
                    {
                        this.ResetButton.Command?.Execute(null);
                    }
                    else
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).ClearSelectionsCommand?.Execute();
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.Return)
                {
                    // Return commits only when the commit button is enabled. It is not marked
                    // handled, so it keeps routing afterwards.
                    if (this.CommitButton.IsEnabled)
                    {
                        this.CommitButton.Command?.Execute(null);
                    }
                }
                else if (e.Key == Key.A)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).SelectAllFacesWithNoIntendedAction?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.S)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).BeginCommitIntendedActionsCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.R)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).ResetIntendedActionsCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.Delete)
                {
                    // If control-delete, then if one image is selected, select every image before marking as delete.
                    // This makes it easier to see what a selection is going to do before you commit it.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        if (((SuggestionsWorkspaceViewModel)DataContext).PhotoDetailsPaneViewModel.NoImageSelected)
                        {
                            (this.DataContext as SuggestionsWorkspaceViewModel).MarkRemainingFacesAsDeletedCommand?.Execute();
                        }
                        else
                        {
                            (this.DataContext as SuggestionsWorkspaceViewModel).MarkSelectedFacesAsDeletedCommand?.Execute();
                        }
                    }
                    else
                    {
                        (this.DataContext as SuggestionsWorkspaceViewModel).MarkSelectedFacesAsDeletedCommand?.Execute();
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.D)
                {
                    // Ctrl+D chooses between the same two delete commands as Ctrl+Delete. The key
                    // is marked handled with or without Ctrl.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        if (((SuggestionsWorkspaceViewModel)DataContext).PhotoDetailsPaneViewModel.NoImageSelected)
                        {
                            (this.DataContext as SuggestionsWorkspaceViewModel).MarkRemainingFacesAsDeletedCommand?.Execute();
                        }
                        else
                        {
                            (this.DataContext as SuggestionsWorkspaceViewModel).MarkSelectedFacesAsDeletedCommand?.Execute();
                        }
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.N)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        // With no image selected, Ctrl+N runs the assign-another command for the
                        // remaining suggestions. Otherwise it opens the person chooser with a null
                        // argument, and the handlers here stop acting until the chooser collapses
                        // again.
                        if (((SuggestionsWorkspaceViewModel)DataContext).PhotoDetailsPaneViewModel.NoImageSelected)
                        {
                            (this.DataContext as SuggestionsWorkspaceViewModel).AssignAnotherToRemainingSuggestionsCommand?.Execute();
                        }
                        else
                        {
                            (this.DataContext as SuggestionsWorkspaceViewModel).DisplayPersonChooser(null);
                        }

                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.K)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).MarkRemainingSuggestionsAsAcceptedCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.X)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).MarkRemainingSuggestionsAsRejectedCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.Down)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).MoveToTheDownFaceCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.Up)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).MoveToTheUpFaceCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                {
                    if (Keyboard.IsKeyDown(Key.Left))
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).DisplayMorePreviousSuggestionsForContextCommand?.Execute();
                        e.Handled = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.Right))
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).DisplayMoreNextSuggestionsForContextCommand?.Execute();
                        e.Handled = true;
                    }
                }
                // Runs after every key while the chooser is collapsed, whether or not the key was
                // handled.
                this.SetFocusOnView();
            }
        }

        /// <summary>
        /// Sets the focus on view.
        /// </summary>
        private void SetFocusOnView()
        {
            // Queued at Input priority so it runs after the current input event. Focus is cleared
            // and then given to SuggestionsWorkspace, so keys keep tunnelling through this view's
            // PreviewKeyDown.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { Keyboard.ClearFocus(); this.SuggestionsWorkspace.Focus(); }));
        }

        private void SuggestionsWorkspaceView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (this.PersonChooser.ActualHeight < 1)
            {
                // The wheel drives the carousel only in two cases: while the details pane is under
                // 40 wide, or while no image is selected and no suggestion action is pending.
                // Otherwise the event is left unhandled and focus is not moved.
                if (this.SuggestionsImageDetailsPane.ActualWidth < 40
                    || ((((((SuggestionsWorkspaceViewModel)DataContext).PhotoDetailsPaneViewModel.NoImageSelected)
                    && !((SuggestionsWorkspaceViewModel)DataContext).AtLeastOneIntendedSuggestionAction))))
                {
                    // Alt with either wheel direction shows more next suggestions. Without Alt, a
                    // positive delta moves to the next person and a negative one to the previous,
                    // each only when its icon is visible.
                    if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                    {
                        ((SuggestionsWorkspaceViewModel)DataContext).DisplayMoreNextSuggestionsForContextCommand?.Execute();
                    }
                    else if (e.Delta > 0 && this.NextPersonCarouselIcon.IsVisible)
                    {
                        // This scheme doesn't take into account the existence of other photos not in the suggestions gallery, but that's okay.
                        this.NextPersonCarouselIcon.Command?.Execute(null);
                    }
                    else if (e.Delta < 0 && this.PreviousPersonCarouselIcon.IsVisible)
                    {
                        // This scheme doesn't take into account the existence of other photos not in the suggestions gallery, but that's okay.
                        this.PreviousPersonCarouselIcon.Command?.Execute(null);
                    }

                    e.Handled = true;

                    this.SetFocusOnView();
                }
            }
        }

        /// <summary>
        /// Recomputes the grid, capacity and image panel cap once a drag has completed, using the
        /// sizes measured at that point.
        /// </summary>
        private void OnDragComplete(object sender, DragCompletedEventArgs e)
        {
            this.UpdateScreenSize();
        }

        /// <summary>
        /// Allows you to set a filter with the title of person you're looking for
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The routed event arguments.</param>
        private void IsThisPersonNameText_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The click sets the filter only while the chooser is collapsed. The click is then
            // marked handled and focus returns to the workspace.
            if (this.PersonChooser.ActualHeight < 1)
            {
                ((SuggestionsWorkspaceViewModel)DataContext).SetFilterCommand?.Execute();
                e.Handled = true;
                this.SetFocusOnView();
            }
        }

        /// <summary>
        /// Clears the filter by returning the person name back to 'Is this ..?'
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The routed event arguments.</param>
        private void IsThisPersonNameTextClear_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same guard as the filter click above. Here ClearFilterCommand runs, and the click is
            // marked handled.
            if (this.PersonChooser.ActualHeight < 1)
            {
                ((SuggestionsWorkspaceViewModel)DataContext).ClearFilterCommand?.Execute();
                e.Handled = true;
                this.SetFocusOnView();
            }
        }
    }
}
