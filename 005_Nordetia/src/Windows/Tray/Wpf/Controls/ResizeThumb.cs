/*
 * Resizes a canvas-hosted element while keeping its aspect ratio and keeping it inside the parent
 * canvas. When a drag starts, the thumb takes the ContentSelector from its DataContext, along with
 * that selector's canvas and ContentPresenter, and fixes the ratio. Each drag delta picks a case
 * from the thumb's own vertical and horizontal alignment and works out a new size and top-left
 * corner. It writes the size to the selector and the position to the presenter. If the DataContext
 * is not a ContentSelector, deltas change nothing.
 */
namespace Nordetia.Windows.Tray.Wpf.Controls {
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;

	public class ResizeThumb : Thumb {

		private ContentSelector contentSelector = null;
		private Canvas parentCanvas;
		private ContentPresenter contentPresenter;
		/// <summary>
		/// Width divided by height, captured once per drag. Heights come from width / ratio and
		/// widths from height * ratio.
		/// </summary>
		private double ratio;


		public ResizeThumb() {
			DragStarted += new DragStartedEventHandler(this.ResizeThumb_DragStarted);
			DragDelta += new DragDeltaEventHandler(this.ResizeThumb_DragDelta);
			DragCompleted += new DragCompletedEventHandler(this.ResizeThumb_DragCompleted);

		}
		private void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e) {
			contentSelector = this.DataContext as ContentSelector;
			if(contentSelector != null) {
				parentCanvas = contentSelector.GetParentCanvas();
				contentPresenter = contentSelector.GetParentContentPresenter();

				// For 90 or 270 degrees the InitialSize sides swap in the ratio. For example, 400
				// by 200 gives 2 unrotated but 0.5 when turned.
				if(contentSelector.ImageRotation == 90.0 || contentSelector.ImageRotation == 270.0) {
					ratio = contentSelector.InitialSize.Height / contentSelector.InitialSize.Width;
				} else {
					ratio = contentSelector.InitialSize.Width / contentSelector.InitialSize.Height;
				}
			}


		}


		private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e) {

			if(contentSelector != null) {


				double oldTop = Canvas.GetTop(contentPresenter);
				double oldLeft = Canvas.GetLeft(contentPresenter);

				double newTop = oldTop;
				double newLeft = oldLeft;

				double newWidth = 0;
				double newHeight = 0;
				double horizontalChange = 0.0;
				double verticalChange = 0.0;



				switch(this.VerticalAlignment) {
					case VerticalAlignment.Bottom:
						switch(this.HorizontalAlignment) {
							case HorizontalAlignment.Left:
								// A rightward drag shrinks the width, so the change is capped at
								// the room above MinWidth (width 300, minimum 100 and a drag of
								// 250 give 200). The left edge may not pass 0.
								horizontalChange = System.Math.Min(e.HorizontalChange, (contentSelector.Width - contentSelector.MinWidth));
								if(oldLeft + horizontalChange < 0) {
									horizontalChange = -oldLeft;
								}

								newLeft = oldLeft + horizontalChange;
								newWidth = contentSelector.Width - horizontalChange;
								newHeight = newWidth * (1 / ratio);


								// If the new height would pass the canvas bottom, the height is
								// cut to fit and the width follows from the ratio.
								if(oldTop + newHeight > parentCanvas.ActualHeight) {
									newHeight = parentCanvas.ActualHeight - oldTop;
									newWidth = newHeight * ratio;
								}
								break;
							case HorizontalAlignment.Center:
							case HorizontalAlignment.Right:
								// Dragging up shrinks only as far as MinHeight. Downward growth is
								// cut at the canvas bottom, then the width follows and is cut at
								// the right edge.
								verticalChange = e.VerticalChange;
								if(verticalChange < 0) {
									verticalChange = -System.Math.Min(-verticalChange, contentSelector.Height - contentSelector.MinHeight);
								}

								if(oldTop + (contentSelector.Height + verticalChange) > parentCanvas.ActualHeight) {
									newHeight = parentCanvas.ActualHeight - oldTop;
								} else {
									newHeight = contentSelector.Height + verticalChange;
								}


								newWidth = newHeight * ratio;

								if(oldLeft + newWidth > parentCanvas.ActualWidth) {
									newWidth = parentCanvas.ActualWidth - oldLeft;
									newHeight = newWidth * (1 / ratio);
								}
								break;

						}
						break;
					case VerticalAlignment.Top:
						switch(this.HorizontalAlignment) {
							case HorizontalAlignment.Left:

								horizontalChange = System.Math.Min(e.HorizontalChange, (contentSelector.Width - contentSelector.MinWidth));
								if(oldLeft + horizontalChange < 0) {
									horizontalChange = -oldLeft;
								}

								newLeft = oldLeft + horizontalChange;
								newWidth = contentSelector.Width - horizontalChange;
								newHeight = newWidth * (1 / ratio);
								// The top moves up by as much as the height grew, so the bottom
								// edge stays put. The top is floored at 0.
								newTop = oldTop - (newHeight - contentSelector.Height);
								if(newTop < 0) {
									newTop = 0;
								}

								break;
							case HorizontalAlignment.Center:
							case HorizontalAlignment.Right:
								// Dragging down shrinks the height, capped by MinHeight, and the
								// top follows the drag but may not go above 0.
								verticalChange = System.Math.Min(e.VerticalChange, (contentSelector.Height - contentSelector.MinHeight));

								if(oldTop + verticalChange < 0) {
									verticalChange = -oldTop;
								}

								newHeight = contentSelector.Height - verticalChange;
								newTop = oldTop + verticalChange;
								newWidth = newHeight * ratio;

								if(oldLeft + newWidth > parentCanvas.ActualWidth) {
									// When the width would pass the right edge, the top returns to
									// its old value and the height is derived from the cut width.
									newTop = oldTop;
									newWidth = parentCanvas.ActualWidth - oldLeft;
									newHeight = newWidth * (1 / ratio);
								}
								break;

						}

						break;
					case VerticalAlignment.Center:
						switch(this.HorizontalAlignment) {
							case HorizontalAlignment.Left:
								horizontalChange = System.Math.Min(e.HorizontalChange, (contentSelector.Width - contentSelector.MinWidth));
								if(oldLeft + horizontalChange < 0) {
									horizontalChange = -oldLeft;
								}

								newLeft = oldLeft + horizontalChange;
								newWidth = contentSelector.Width - horizontalChange;
								newHeight = newWidth * (1 / ratio);
								if(oldTop + newHeight > parentCanvas.ActualHeight) {
									newHeight = parentCanvas.ActualHeight - oldTop;
									newWidth = newHeight * ratio;
								}
								break;
							case HorizontalAlignment.Right:

								// Like the bottom-right case but driven by horizontal drag.
								// Leftward shrinking stops at MinWidth, the width is cut at the
								// right edge, then the height is cut at the bottom.
								horizontalChange = e.HorizontalChange;
								if(horizontalChange < 0) {
									horizontalChange = -System.Math.Min(-horizontalChange, contentSelector.Width - contentSelector.MinWidth);
								}

								if(oldLeft + (contentSelector.Width + horizontalChange) > parentCanvas.ActualWidth) {
									newWidth = parentCanvas.ActualWidth - oldLeft;
								} else {
									newWidth = contentSelector.Width + horizontalChange;
								}
								newHeight = newWidth * (1 / ratio);
								if(oldTop + newHeight > parentCanvas.ActualHeight) {
									newHeight = parentCanvas.ActualHeight - oldTop;
									newWidth = newHeight * ratio;
								}
								break;
						}

						break;
				}


				contentSelector.Width = newWidth;
				contentSelector.Height = newHeight;

				// A final cap, applied after the size is written, so neither side exceeds the
				// canvas.
				if(newWidth > parentCanvas.ActualWidth) {
					contentSelector.Width = parentCanvas.ActualWidth;
				}

				if(newHeight > parentCanvas.ActualHeight) {
					contentSelector.Height = parentCanvas.ActualHeight;
				}

				Canvas.SetLeft(contentPresenter, newLeft);
				Canvas.SetTop(contentPresenter, newTop);


			}

		}

		private void ResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e) {
		}
	}
}
