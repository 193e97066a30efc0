/*
 * Code-behind for one face thumbnail in the people-details face gallery, bound by MvvmCross to
 * PeopleDetailsFaceGalleryItemViewModel and presented with stack navigation. When the refresh
 * storyboard completes, it queues the view model's NegatoryCommand. When the image border loads,
 * it copies icon, button and dot sizes and margins from the view model onto named XAML elements.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.ViewModels;
using Nordetia.Core.Services.Entities;
using Nordetia.ViewModels;
using Nordetia.Windows.Tray.Services;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// Interaction logic for FaceGalleryItem.xaml
    /// </summary>
    
    [MvxContentPresentation(StackNavigation = true)]
    [MvxViewFor(typeof(PeopleDetailsFaceGalleryItemViewModel))]
    public partial class PeopleDetailsFaceGalleryItem : MvxWpfView
    {
        #region Constructor
        public PeopleDetailsFaceGalleryItem() : base()
        {
            InitializeComponent();
        }

        #endregion
        #region Event handlers

        private void StartRefreshStoryBoard_Completed(object sender, EventArgs e)
        {
            var faceViewModel = this.DataContext as PeopleDetailsFaceGalleryItemViewModel;
            if (faceViewModel != null)
            {
                // Queued at Background priority so the command runs after the storyboard's
                // completion and any pending higher-priority dispatcher work. Nothing runs when
                // the DataContext is not this view model.
                Dispatcher.BeginInvoke(new Action(() =>
                    faceViewModel.NegatoryCommand.Execute()
                ), System.Windows.Threading.DispatcherPriority.Background, null);
            }
        }

        #endregion

        private void ImageBorder_Loaded(object sender, RoutedEventArgs e)
        {
            var faceViewModel = this.DataContext as PeopleDetailsFaceGalleryItemViewModel;
            // Resizing applies only below a thumbnail width of 100. At 100 or more, or with no
            // matching DataContext, the sizes from the XAML stay as they are.
            if (faceViewModel != null && faceViewModel.FaceThumbnailSizeW < 100)
            {
                favIcon.Margin = faceViewModel.FavIconMargin;
                mainFaceIcon.Margin = faceViewModel.MainFaceIconMargin;
                favIcon.Height = faceViewModel.IconHeight;
                mainFaceIcon.Height = faceViewModel.IconHeight;

                reassignButton.Height = faceViewModel.ButtonHeight;
                reassignButton.HorizontalContentAlignment = HorizontalAlignment.Left;
                rejectButton.Height = faceViewModel.ButtonHeight;
                rejectButton.HorizontalContentAlignment = HorizontalAlignment.Right;

                sourceDot.Height = faceViewModel.SourceDotSize;
                sourceDot.Width = faceViewModel.SourceDotSize;
            }
        }
    }
}
