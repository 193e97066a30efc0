/*
 * Code-behind for the people-details face gallery workspace, bound to
 * PeopleDetailsFaceGalleryViewModel and shown in the CurrentWorkspace region. It turns key presses
 * on the workspace into view-model commands. On every scroll-viewer resize or splitter drag, it
 * recomputes how many thumbnails fit, as faces per row times rows, from the thumbnail width stored
 * in settings. It pushes those counts to the view model and sizes the image panel through the
 * workspace view-state service. Keyboard focus is handed back to the workspace after navigation
 * and resizes, except while a name is being edited, so this handler keeps receiving keys.
 */
using NLog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Nordetia.Core.Services.Entities;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Services;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using Nordetia.Windows.Tray.Infrastructure;
using MvvmCross.ViewModels;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// Interaction logic for PeopleDetailsFaceGallery.xaml
    /// </summary>
    [MvxContentPresentation(StackNavigation = false)]
    [MvxRegion("CurrentWorkspace")]
    [MvxViewFor(typeof(PeopleDetailsFaceGalleryViewModel))]
    public partial class PeopleDetailsFaceGallery : MvxWpfView
    {
        #region Constructor

        /// <summary>
        /// Looked up once for the type and passed as the identifier to SetImagePanelSize.
        /// </summary>
        private static readonly string _LocalId = global::StringTable.StringTable.GetResourceString(39756);

        private ILogger _logger;
        private IWorkspaceViewStateManagerService WorkspaceViewStateManagerService;
        private readonly ISettingsService _SettingsService;
        public PeopleDetailsFaceGallery()
            : base()
        {
            _logger = LogManager.GetCurrentClassLogger();
            WorkspaceViewStateManagerService = MvvmCross.Mvx.IoCProvider.Resolve<IWorkspaceViewStateManagerService>();

            _SettingsService = MvvmCross.Mvx.IoCProvider.Resolve<ISettingsService>();
            InitializeComponent();
        }
      
        #endregion
        #region Event handler
     
        /// <summary>
        /// Leaving the name box ends edit mode in the view model. This also lets ComputeNbFaceMax
        /// resume handing focus back to the workspace.
        /// </summary>
        private void NewNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ((PeopleDetailsFaceGalleryViewModel)DataContext).IsEditNameEnabled = false;
        }

        private void PeopleDetailsScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ComputeNbFaceMax();
        }

        private void PeopleDetailsFaceGalleryWorkspace_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the name box has focus, every key is left alone so typing, arrows and Delete
            // act on the text.
            if (NewNameTextBox == Keyboard.FocusedElement)
            {
                return;
            }

            // Right and Left are always consumed and followed by UpdateFocus. With Ctrl they move
            // the face. Left with Shift goes to the previous view. Otherwise they page, but only
            // if the matching page icon is visible.
            if (e.Key == Key.Right)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleDetailsFaceGalleryViewModel)DataContext).MoveToTheRightFaceCommand?.Execute();
                }
                else
                {
                    if (NextPageIcon.IsVisible)
                    {
                        NextPageIcon.Command?.Execute(null);
                    }
                }
                // Focus goes back to the workspace so the next arrow press reaches this handler
                // again.
                UpdateFocus();
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Left)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleDetailsFaceGalleryViewModel)DataContext).MoveToTheLeftFaceCommand?.Execute();
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    ((PeopleDetailsFaceGalleryViewModel)DataContext).MoveToPreviousViewCommand?.Execute();
                }
                else
                {
                    if (PreviousPageIcon.IsVisible)
                    {
                        PreviousPageIcon.Command?.Execute(null);
                    }
                }
                UpdateFocus();
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Down)
            {
                // Up, Down and A act only with Ctrl. Without it the key is not handled and
                // continues its normal routing.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleDetailsFaceGalleryViewModel)DataContext).MoveToTheDownFaceCommand?.Execute();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Up)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleDetailsFaceGalleryViewModel)DataContext).MoveToTheUpFaceCommand?.Execute();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.A)
            {
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    ((PeopleDetailsFaceGalleryViewModel)DataContext).SelectAllFacesCommand?.Execute();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Delete)
            {
                // Delete is gated on EditNameButton being enabled. Ctrl+N below uses the same gate
                // and also needs at least one selected face.
                if (EditNameButton.IsEnabled == true)
                {
                    ((PeopleDetailsFaceGalleryViewModel)DataContext).DeleteFacesCommand.Execute();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Escape)
            {
                ((PeopleDetailsFaceGalleryViewModel)DataContext).ClearSelectionsCommand?.Execute();
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.N)
            {
                if (EditNameButton.IsEnabled == true && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    if (((PeopleDetailsFaceGalleryViewModel)DataContext).isAtLeastOneFaceSelected)
                    {
                        (DataContext as PeopleDetailsFaceGalleryViewModel).DisplayPersonChooser();
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        private void PeopleDetailsFaceGalleryWorkspace_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus() only succeeds on a focusable element, so Focusable is set first. This lets
            // the workspace take focus on load, so keys reach PreviewKeyDown.
            PersonDetailsFaceGalleryWorkspace.Focusable = true;
            PersonDetailsFaceGalleryWorkspace.Focus();
        }

        private void UpdateFocus()
        {
            // Queued at Input priority so it runs after the current event has finished. Focus is
            // cleared first, then given to the workspace.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                Keyboard.ClearFocus();
                PersonDetailsFaceGalleryWorkspace.Focus();
            }));
        }
               
        private void ComputeNbFaceMax()
        {
            // While the person chooser is visible, nothing is recomputed and focus is left where
            // it is.
            if (!(PersonChooser.IsVisible))
            {
                PeopleDetailsFaceGalleryViewModel vm = (PeopleDetailsFaceGalleryViewModel)DataContext;
                if (vm != null)
                {
                    int databaseZoom = _SettingsService.GetSettings().FaceThumbnailWidthSetting;

                    // Extra width per thumbnail is 12 at zoom 75, 8 at 100, 125 or 150, and 18 for
                    // any other setting.
                    int borderSizeW = 18;
                    switch (databaseZoom)
                    {
                        case 75:
                            borderSizeW = 12;
                            break;
                        case 100:
                        case 125:
                        case 150:
                            borderSizeW = 8;
                            break;
                    }


                    // Example at zoom 100: width 100+8=108 and height 100+50+38=188. A 400×550
                    // container gives 400/188 → 2 rows and 550/108 → 5 faces, so MaxFaceDisplay is
                    // 10. Rows are floored at 1, but faces per row are not, so a container
                    // narrower than one thumbnail gives 0.
                    int defaultThumbnailWidthWithMargin = databaseZoom + borderSizeW;
                    int defaultThumbnailHeightWithMargin = databaseZoom + databaseZoom / 2 + 38;

                    // Nombre de face affichable par cluster
                    int rowsByCluster = (int)(ItemGalleryContainerHeight.ActualHeight / defaultThumbnailHeightWithMargin) == 0 ? 1 : (int)(ItemGalleryContainerHeight.ActualHeight / defaultThumbnailHeightWithMargin);

                    // Nombre de visage par ligne / la largeur affiche deux fois l'espace a cote du gridsplitter, mais avec celle du dessus on trouve le meme resultat
                    int facesByRow = (int)(ItemGalleryContainerWidth.ActualWidth / defaultThumbnailWidthWithMargin);

                    // ScreenSizeChanged reads true only while these three values are assigned,
                    // then is reset to false.
                    vm.ScreenSizeChanged = true;
                    vm.facesByRow = facesByRow;//Use to calculate when Zoom modifie
                    vm.rowsByCluster = rowsByCluster;
                    vm.MaxFaceDisplay = facesByRow * rowsByCluster;      //maximum face is rows*facebyrow

                    // The image panel is capped at a third of the view width, for example 900 wide
                    // allows 300, before the view-state service sizes it for that width.
                    ImagePanel.MaxWidth = (int)(ActualWidth / 3);
                    WorkspaceViewStateManagerService.SetImagePanelSize(ImagePanel, _LocalId, ActualWidth);

                    vm.ScreenSizeChanged = false;
                }
                // Skipped while a name is edited: clearing focus would fire the name box's
                // LostFocus and end the edit.
                if (vm != null && !vm.IsEditNameEnabled)
                {
                    UpdateFocus();
                }
            }
        }

        /// <summary>
        /// A finished splitter drag runs the same recomputation as a scroll-viewer resize.
        /// </summary>
        private void PeopleDetailsFaceGalleryWorkspace_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            ComputeNbFaceMax();
        }
       

        /// <summary>
        /// Each click flips the icon between descending and ascending and sets the matching tooltip
        /// (the unsort text while ascending is shown). It then runs SortFavViewCommand. The icon
        /// itself is the only record here of the current state.
        /// </summary>
        private void FavIcon_MouseDown(object sender, RoutedEventArgs e)
        {
            if (SortFav.Icon == FontAwesome.WPF.FontAwesomeIcon.SortAmountDesc)
            {
                SortFav.Icon = FontAwesome.WPF.FontAwesomeIcon.SortAmountAsc;
                SortFavPanel.ToolTip = Properties.Resources.PeopleDetails_Faces_UnsortFavlink_ToolTip;
            }
            else
            {
                SortFav.Icon = FontAwesome.WPF.FontAwesomeIcon.SortAmountDesc;
                SortFavPanel.ToolTip = Properties.Resources.PeopleDetails_Faces_SortFavlink_ToolTip;
            }
            ((PeopleDetailsFaceGalleryViewModel)DataContext).SortFavViewCommand.Execute();
        }
        
        private void EditNameButton_Click(object sender, RoutedEventArgs e)
        {
            // Focus is queued at Input priority, after the click has been processed. Leaving the
            // box later ends editing through NewNameTextBox_LostFocus.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                NewNameTextBox.Focus();
            }));
        }
        #endregion

    }
}
