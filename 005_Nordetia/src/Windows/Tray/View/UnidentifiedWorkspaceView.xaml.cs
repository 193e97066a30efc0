/*
 * Code-behind for the UnidentifiedWorkspaceViewModel view in the "CurrentWorkspace" region. It
 * fits the face gallery to the space on screen, using the face thumbnail width setting, and writes
 * faces per row, rows and the maximum face count into the view model. It also maps keyboard
 * shortcuts and mouse-wheel turns to view-model commands. Initialization, resizing, drag
 * completion, arrow navigation and wheel turns recompute the gallery size first. Input is ignored
 * while the person chooser takes space on screen. After most actions, keyboard focus is sent back
 * to the workspace element through the dispatcher.
 */
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using NLog;
using Telerik.Windows.Controls;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Infrastructure;
using Nordetia.Windows.Tray.Services;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Nordetia.Windows.Tray.View
{
    [MvxViewFor(typeof(UnidentifiedWorkspaceViewModel))]
    [MvxContentPresentation(StackNavigation = false,
        ViewModelType = typeof(UnidentifiedWorkspaceViewModel))]
    [MvxRegion("CurrentWorkspace")]
    public partial class UnidentifiedWorkspaceView : MvxWpfView
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// These services are resolved from the MvvmCross IoC container when the view is
        /// constructed, so they must be registered before the view is created.
        /// </summary>
        private readonly ISettingsService _settingsService = MvvmCross.Mvx.IoCProvider.Resolve<ISettingsService>();
        private IApplicationManagerService _applicationManager = MvvmCross.Mvx.IoCProvider.Resolve<IApplicationManagerService>();
        /// <summary>
        /// Receives the image panel together with this view's name and current width each time the
        /// gallery is resized.
        /// </summary>
        private IWorkspaceViewStateManagerService _stateManagerService = MvvmCross.Mvx.IoCProvider.Resolve<IWorkspaceViewStateManagerService>();

        public object UnidentifiedClusterList { get; private set; }

        public UnidentifiedWorkspaceView()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs e)
        {
            // This runs before base.OnInitialized. If DataContext is still null here, only the
            // focus request happens. If layout has not run yet, the zero sizes give one row, zero
            // faces per row and a MaxFaceDisplayed of 1.
            UpdateDisplayedFacesQuantity();
            SetDelayedFocus();
            base.OnInitialized(e);
        }

        private void SetDelayedFocus()
        {
            // Input priority runs after work queued at Normal, DataBind, Render and Loaded
            // priority, so focus moves once pending binding and layout have run rather than right
            // away.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => Keyboard.Focus(UnidentifiedWorkspace)));
        }

        public void UpdateDisplayedFacesQuantity()
        {
            // While the person chooser is visible, nothing is recomputed and focus is left alone.
            if (!PersonChooser.IsVisible)
            {
                var vm = (UnidentifiedWorkspaceViewModel) DataContext;

                if (vm != null)
                {
                    // Item sizes come from the thumbnail width. With a setting of 100, an item is
                    // 120 wide and 100 + 50 + 50 = 200 high.
                    var faceMaxSize = _settingsService.GetSettings().FaceThumbnailWidthSetting;
                    var cellRightMostProperties = 20;
                    var cellRowHeaderWithHExtra = 50;

                    var itemWidthSize = faceMaxSize + cellRightMostProperties;
                    var itemHeightSize = faceMaxSize + (faceMaxSize / 2) + cellRowHeaderWithHExtra;

                    // Twelve pixels are added to the container height before dividing. With an
                    // ActualHeight of 400, (400 + 12) / 200 = 2.06, which truncates to 2 rows.
                    var galleryAvailableHeight = ItemGalleryContainerHeight.ActualHeight + 12;
                    var galleryHeight = (int) (galleryAvailableHeight / itemHeightSize);
                    // Rows are clamped to at least one. Faces per row are not, so a container
                    // narrower than one item gives 0.
                    var finalGalleryHeight = galleryHeight == 0 ? 1 : galleryHeight;

                    var galleryAvailableWidth = ItemGalleryContainerWidth.ActualWidth;
                    // With an ActualWidth of 500 and items 120 wide, 500 / 120 truncates to 4
                    // faces per row, so the maximum becomes 4 × 2 = 8.
                    var galleryWidth = (int) (galleryAvailableWidth / itemWidthSize);
                    var finalGalleryWidth = galleryWidth;

                    // ScreenSizeChanged is true only while the layout values below are written and
                    // is reset to false afterwards.
                    vm.ScreenSizeChanged = true;
                    vm.facesByRow = finalGalleryWidth;
                    vm.rowsByCluster = finalGalleryHeight;
                    if (vm.MaxFaceDisplayed != finalGalleryWidth * finalGalleryHeight)
                    {
                        // A product of 0, when no face fits across, is stored as 1, so at least
                        // one face is always allowed.
                        vm.MaxFaceDisplayed = (finalGalleryWidth * finalGalleryHeight) > 0 ? (finalGalleryWidth * finalGalleryHeight) : 1;
                    }

                    // The image panel may take at most a third of the view width, for example 300
                    // of 900.
                    ImagePanel.MaxWidth = (int) (ActualWidth / 3);
                    _stateManagerService.SetImagePanelSize(ImagePanel, nameof(UnidentifiedWorkspaceView), ActualWidth);

                    vm.ScreenSizeChanged = false;
                }
                // Focus is requested even when there is no view model.
                SetDelayedFocus();
            }
        }

        protected bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
        {
            // Maps the child's bounds into the scroll viewer's coordinates and tests them against
            // the viewer's own rectangle at the origin, so any overlap counts as visible.
            // TransformToAncestor throws if scrollViewer is not an ancestor of child.
            var childTransform = child.TransformToAncestor(scrollViewer);
            var childSize = child.RenderSize;
            var rectangle = childTransform.TransformBounds(new Rect(new Point(0, 0), childSize));
            var result = new Rect(new Point(0, 0), scrollViewer.RenderSize);
            return result.IntersectsWith(rectangle);
        }

        /// <summary>
        /// Shortcuts are checked in a fixed order: specific keys first, then any key pressed with
        /// Alt. Every branch casts DataContext to UnidentifiedWorkspaceViewModel.
        /// </summary>
        private void KeyboardHandler(object sender, KeyEventArgs e)
        {
            /* The keyboard control shortcuts deactivate when the person chooser window shows up */
            if (PersonChooser.ActualHeight < 1)
            {
                // Right recomputes the gallery size before moving. Ctrl+Right moves the face
                // selection. Plain Right shows the next person only when carousel arrows are
                // displayed.
                if (e.Key == Key.Right)
                {
                    UpdateDisplayedFacesQuantity();
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((UnidentifiedWorkspaceViewModel) DataContext).MoveToTheRightFaceCommand?.Execute();
                    }
                    else
                    {
                        if (((UnidentifiedWorkspaceViewModel) DataContext).IsDisplayingCarouselNavigationArrows)
                        {
                            ((UnidentifiedWorkspaceViewModel)DataContext).DisplayNextPersonCommand?.Execute();
                        }
                    }

                    // The arrow key is marked handled even when no command ran, so other controls
                    // do not act on it.
                    e.Handled = true;
                    SetDelayedFocus();
                }
                else if (e.Key == Key.Left)
                {
                    UpdateDisplayedFacesQuantity();
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((UnidentifiedWorkspaceViewModel)DataContext).MoveToTheLeftFaceCommand?.Execute();
                    }
                    else
                    {
                        if (((UnidentifiedWorkspaceViewModel) DataContext).IsDisplayingCarouselNavigationArrows)
                        {
                            ((UnidentifiedWorkspaceViewModel)DataContext).DisplayPreviousPersonCommand?.Execute();
                        }
                    }

                    e.Handled = true;
                    SetDelayedFocus();
                }
                else if (e.Key == Key.Return)
                {
                    // Return runs the commit button's command only when the button is enabled. The
                    // key is not marked handled.
                    if (CommitButton.IsEnabled)
                    {
                        CommitButton.Command?.Execute(null);
                    }
                    SetDelayedFocus();
                }
                else if (e.Key == Key.D)
                {
                    // Ctrl+D marks the remaining faces as deleted when no image is selected, and
                    // the selected faces otherwise. D is marked handled with or without Ctrl.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        if (((UnidentifiedWorkspaceViewModel) DataContext).PhotoDetailsPane.NoImageSelected)
                        {
                            ((UnidentifiedWorkspaceViewModel)DataContext).MarkRemainingFacesAsDeletedCommand?.Execute();
                        }
                        else
                        {
                            ((UnidentifiedWorkspaceViewModel) DataContext).MarkSelectedFacesAsDeletedCommand?.Execute();
                        }
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.Delete)
                {
                    // Delete does nothing while the delete button is disabled. Ctrl+Delete behaves
                    // like Ctrl+D, and plain Delete marks only the selected faces.
                    if (MarkForDeletionButton.IsEnabled)
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        {
                            if (((UnidentifiedWorkspaceViewModel) DataContext).PhotoDetailsPane.NoImageSelected)
                            {
                                ((UnidentifiedWorkspaceViewModel)
                                    DataContext).MarkRemainingFacesAsDeletedCommand?.Execute();
                            }
                            else
                            {
                                ((UnidentifiedWorkspaceViewModel)
                                    DataContext).MarkSelectedFacesAsDeletedCommand?.Execute();
                            }
                        }
                        else
                        {
                            ((UnidentifiedWorkspaceViewModel) DataContext).MarkSelectedFacesAsDeletedCommand?.Execute();
                        }
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.L)
                {
                    // Ctrl+L works only while the save-for-later button is enabled. Plain L is
                    // still swallowed.
                    if (MarkSaveForLaterButton.IsEnabled)
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        {
                            ((UnidentifiedWorkspaceViewModel)DataContext).MarkSelectedFacesAsSavedForLaterCommand?.Execute();
                        }
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.N)
                {
                    // Ctrl+N also depends on the delete button being enabled. With no faces
                    // selected it marks the remaining faces to be named; otherwise it opens the
                    // person chooser, which then turns these shortcuts off.
                    if (MarkForDeletionButton.IsEnabled)
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                        {
                            if (((UnidentifiedWorkspaceViewModel) DataContext).SelectedFaces.Count == 0)
                            {
                                ((UnidentifiedWorkspaceViewModel) DataContext).MarkRemainingFacesToNameCommand?.Execute();
                            }
                            else
                            {
                                ((UnidentifiedWorkspaceViewModel)DataContext).DisplayPersonChooser();
                            }
                        }
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.A)
                {
                    // A, S, R, Up and Down act and are marked handled only together with Ctrl.
                    // Without Ctrl they pass on to other handlers.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((UnidentifiedWorkspaceViewModel) DataContext).SelectAllFacesWithNoIntendedAction?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.S)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((UnidentifiedWorkspaceViewModel) DataContext).BeginCommitIntendedActionsCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.R)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((UnidentifiedWorkspaceViewModel) DataContext).ResetIntendedActionsCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.Escape)
                {
                    // Escape resets the queued actions through the reset button when it is
                    // enabled, and otherwise clears the selections.
                    if (ResetButton.IsEnabled)
                    {
                        ResetButton.Command?.Execute(null);
                    }
                    else
                    {
                        ((UnidentifiedWorkspaceViewModel) DataContext).ClearSelectionsCommand?.Execute();
                    }

                    e.Handled = true;
                }
                else if (e.Key == Key.Down)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((UnidentifiedWorkspaceViewModel)DataContext).MoveToTheDownFaceCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if (e.Key == Key.Up)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        ((UnidentifiedWorkspaceViewModel)DataContext).MoveToTheUpFaceCommand?.Execute();
                        e.Handled = true;
                    }
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                {
                    // The gallery size is refreshed before more context faces are requested. Other
                    // Alt combinations are left unhandled.
                    UpdateDisplayedFacesQuantity();
                    if (Keyboard.IsKeyDown(Key.Left))
                    {
                        ((UnidentifiedWorkspaceViewModel) DataContext).DisplayMorePreviousFacesForContextCommand
                            ?.Execute();
                        e.Handled = true;
                    }
                    else if (Keyboard.IsKeyDown(Key.Right))
                    {
                        ((UnidentifiedWorkspaceViewModel) DataContext).DisplayMoreNextFacesForContextCommand
                            ?.Execute();
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Every size change of the view recomputes the gallery layout.
        /// </summary>
        private void ResizeHandler(object sender, SizeChangedEventArgs e)
        {
            UpdateDisplayedFacesQuantity();
        }

        private void DisplayNextOrPrevPersons(object sender, MouseWheelEventArgs e)
        {
            // Wheel turns are ignored while the person chooser takes space on screen.
            if (PersonChooser.ActualHeight < 1)
            {
                // The wheel acts only when the details pane is narrower than 40 pixels, or when no
                // image is selected and no face action is queued.
                if (UnidentifiedImageDetailsPane.ActualWidth < 40 || (((UnidentifiedWorkspaceViewModel) DataContext).PhotoDetailsPane.NoImageSelected && !((UnidentifiedWorkspaceViewModel) DataContext).IsAtLeastOneIntendedFaceActionQueued))
                {
                    /* The mouse wheel can only have an effect on the persons when the unknown faces are hidden */
                    if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                    {
                        ((UnidentifiedWorkspaceViewModel) DataContext).DisplayMoreNextFacesForContextCommand?.Execute();
                    }
                    else
                    {
                        if (((UnidentifiedWorkspaceViewModel) DataContext).IsDisplayingCarouselNavigationArrows)
                        {
                            // A positive delta shows the next person. A zero or negative delta
                            // shows the previous one.
                            if (e.Delta > 0)
                            {
                                ((UnidentifiedWorkspaceViewModel)DataContext).DisplayNextPersonCommand?.Execute();
                            }
                            else
                            {
                                ((UnidentifiedWorkspaceViewModel)DataContext).DisplayPreviousPersonCommand?.Execute();
                            }
                        }
                    }

                    // Only in this branch is the event marked handled and the layout and focus
                    // refreshed. Otherwise the wheel event passes on to other handlers.
                    e.Handled = true;
                    UpdateDisplayedFacesQuantity();
                    SetDelayedFocus();
                }
            }
        }

        /// <summary>
        /// When a thumb drag completes, the gallery layout is recomputed once for the new size.
        /// </summary>
        private void UpdateDisplayedFacesQuantityDelayed(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            UpdateDisplayedFacesQuantity();
        }
    }
}
