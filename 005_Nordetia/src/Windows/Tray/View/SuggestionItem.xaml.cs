/*
 * A WPF view for one suggestion item that ties animations to its bound SuggestionItemViewModel. It
 * listens to whichever view model is the current DataContext and starts the commit storyboard when
 * IsProcessingAction becomes true. The storyboard completion handlers queue the matching
 * view-model command (confirm, negatory or commit) on the dispatcher. On Loaded, a narrow
 * thumbnail switches the action buttons and source dot to compact sizes taken from the view model.
 */
using MvvmCross.Platforms.Wpf.Views;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Nordetia.ViewModels;

namespace Nordetia.Windows.Tray.View
{
	public partial class SuggestionItem : MvxWpfView
	{
		public SuggestionItem()
		{
			InitializeComponent();
			// Following DataContextChanged lets the property subscription move with the view model
			// when the control is rebound.
			DataContextChanged += OnDataContextChanged;
		}

		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue is SuggestionItemViewModel oldViewModel)
			{
				// Unsubscribing the old view model stops it from starting this control's
				// storyboard after rebinding.
				oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
			}
			if (e.NewValue is SuggestionItemViewModel newViewModel)
			{
				newViewModel.PropertyChanged += OnViewModelPropertyChanged;
			}
		}

		/// <summary>
		/// The workspace's commit marks the items with an intended action as processing; the
		/// commit storyboard then begins, and its completion runs CommitCommand.
		/// </summary>
		private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only a change to true starts the storyboard; setting IsProcessingAction back to
			// false does not stop it. The cast is sound because only SuggestionItemViewModel
			// instances are subscribed.
			if (e.PropertyName == nameof(SuggestionItemViewModel.IsProcessingAction) && ((SuggestionItemViewModel)sender).IsProcessingAction)
			{
				((Storyboard)Resources["CommitStoryboard"]).Begin(this);
			}
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
		}

		private void OnConfirmCompleted(object sender, EventArgs e)
		{
			var confirmClosure = new ConfirmClosure();
			// The view model is read when the animation finishes, not when it began, so a
			// DataContext replaced or cleared in between changes which command runs, or skips it.
			confirmClosure.viewModel = (base.DataContext as SuggestionItemViewModel);
			if (confirmClosure.viewModel != null)
			{
				// Background priority defers the command until queued higher-priority dispatcher
				// work has run, and the handler returns first.
				base.Dispatcher.BeginInvoke(new Action(confirmClosure.ExecuteConfirm), DispatcherPriority.Background);
			}
		}

		private void OnRejectCompleted(object sender, EventArgs e)
		{
			var rejectClosure = new RejectClosure();
			rejectClosure.viewModel = (base.DataContext as SuggestionItemViewModel);
			if (rejectClosure.viewModel != null)
			{
				base.Dispatcher.BeginInvoke(new Action(rejectClosure.ExecuteReject), DispatcherPriority.Background);
			}
		}

		private void OnCommitCompleted(object sender, EventArgs e)
		{
			var commitClosure = new CommitClosure();
			commitClosure.viewModel = (base.DataContext as SuggestionItemViewModel);
			if (commitClosure.viewModel != null)
			{
				base.Dispatcher.BeginInvoke(new Action(commitClosure.ExecuteCommit), DispatcherPriority.Background);
			}
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			var suggestionItemViewModel = base.DataContext as SuggestionItemViewModel;
			if (suggestionItemViewModel != null)
			{
				// For example, FaceThumbnailSizeW of 80 applies the compact sizes, while 100 or
				// more keeps the XAML sizes. This check runs only on Loaded, so later size changes
				// are not reapplied.
				if (suggestionItemViewModel.FaceThumbnailSizeW < 100)
				{
					this.wrpPanelActionButtons.Width = suggestionItemViewModel.WrapPanelWidth;
					this.confirmButton.Height = suggestionItemViewModel.ButtonHeight;
					this.confirmButton.Width = suggestionItemViewModel.ButtonWidth;
					this.confirmButton.Margin = suggestionItemViewModel.ButtonMargin;
					this.rejectButton.Height = suggestionItemViewModel.ButtonHeight;
					this.rejectButton.Width = suggestionItemViewModel.ButtonWidth;
					this.rejectButton.Margin = suggestionItemViewModel.ButtonMargin;
					this.reassignButton.Height = suggestionItemViewModel.ButtonHeight;
					this.reassignButton.Width = suggestionItemViewModel.ButtonWidth;
					this.reassignButton.Margin = suggestionItemViewModel.ButtonMargin;
					this.sourceDot.Height = suggestionItemViewModel.SourceDotSize;
					this.sourceDot.Width = suggestionItemViewModel.SourceDotSize;
				}
			}
		}

		private sealed class ConfirmClosure
		{
			public SuggestionItemViewModel viewModel;

			internal void ExecuteConfirm()
			{
				viewModel.ConfirmCommand.Execute();
			}
		}

		private sealed class RejectClosure
		{
			public SuggestionItemViewModel viewModel;

			internal void ExecuteReject()
			{
				viewModel.NegatoryCommand.Execute();
			}
		}

		private sealed class CommitClosure
		{
			public SuggestionItemViewModel viewModel;

			internal void ExecuteCommit()
			{
				// The null-conditional skips a missing CommitCommand, unlike the confirm and
				// negatory calls.
				viewModel.CommitCommand?.Execute();
			}
		}
	}
}
