using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Nordetia.ViewModels;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// One face of the unidentified workspace. Like SuggestionItem, its commit storyboard begins
    /// when the workspace's commit marks the face as processing, and its completion runs the face's
    /// CommitCommand.
    /// </summary>
    public partial class UnidentifiedFaceItem : UserControl
    {
        public UnidentifiedFaceItem()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is UnidentifiedFaceViewModel oldFace)
            {
                oldFace.PropertyChanged -= OnFacePropertyChanged;
            }
            if (e.NewValue is UnidentifiedFaceViewModel newFace)
            {
                newFace.PropertyChanged += OnFacePropertyChanged;
            }
        }

        private void OnFacePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(UnidentifiedFaceViewModel.IsProcessingAction) && ((UnidentifiedFaceViewModel)sender).IsProcessingAction)
            {
                ((Storyboard)Resources["CommitStoryboard"]).Begin(this);
            }
        }

        private void OnCommitCompleted(object sender, EventArgs e)
        {
            // The face is taken now, so a later DataContext change does not redirect the command.
            var face = DataContext as UnidentifiedFaceViewModel;
            if (face != null)
            {
                Dispatcher.BeginInvoke(new Action(() => face.CommitCommand.Execute()), DispatcherPriority.Background);
            }
        }
    }
}
