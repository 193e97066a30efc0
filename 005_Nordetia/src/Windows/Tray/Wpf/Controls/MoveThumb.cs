namespace Nordetia.Windows.Tray.Wpf.Controls {
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;

	/// <summary>
	/// Where the moved content now sits on its canvas.
	/// </summary>
	public class PositionChangedArgs : EventArgs {
		public PositionChangedArgs(double left, double top) {
			Left = left;
			Top = top;
		}

		public double Left { get; private set; }

		public double Top { get; private set; }
	}

	/// <summary>
	/// Thumb that drags the ContentSelector in its DataContext across the parent canvas, keeping
	/// the ContentPresenter inside it, and raises PositionChanged after each step.
	/// </summary>
	public class MoveThumb : Thumb {

		private ContentSelector contentSelector = null;
		private Canvas parentCanvas;
		private ContentPresenter contentPresenter;

		public event EventHandler<PositionChangedArgs> PositionChanged;

		public MoveThumb() {
			DragStarted += new DragStartedEventHandler(this.MoveThumb_DragStarted);
			DragDelta += new DragDeltaEventHandler(this.MoveThumb_DragDelta);
		}

		private void MoveThumb_DragStarted(object sender, DragStartedEventArgs e) {
			contentSelector = this.DataContext as ContentSelector;
			if(contentSelector != null) {
				parentCanvas = contentSelector.GetParentCanvas();
				contentPresenter = contentSelector.GetParentContentPresenter();
			}
		}

		private void MoveThumb_DragDelta(object sender, DragDeltaEventArgs e) {
			if(contentSelector == null || parentCanvas == null || contentPresenter == null) {
				return;
			}

			double left = Canvas.GetLeft(contentPresenter);
			double top = Canvas.GetTop(contentPresenter);
			if(double.IsNaN(left)) {
				left = 0;
			}
			if(double.IsNaN(top)) {
				top = 0;
			}

			// The new corner is held between the canvas origin and the farthest spot where the
			// whole selection still fits.
			double newLeft = Math.Max(0, Math.Min(left + e.HorizontalChange, parentCanvas.ActualWidth - contentSelector.ActualWidth));
			double newTop = Math.Max(0, Math.Min(top + e.VerticalChange, parentCanvas.ActualHeight - contentSelector.ActualHeight));

			Canvas.SetLeft(contentPresenter, newLeft);
			Canvas.SetTop(contentPresenter, newTop);

			PositionChanged?.Invoke(this, new PositionChangedArgs(newLeft, newTop));
		}
	}
}
