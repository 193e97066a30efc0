/*
 * Lays out children in wrapping rows and, when EnableAnimation is true, slides them to new slots
 * instead of jumping. MeasureOverride sizes the rows and gives each child a TranslateTransform;
 * ArrangeLine then places each row by arranging children at the origin and animating those
 * transforms. A set of already-placed children picks between instant placement and a 650 ms eased
 * move, and OnVisualChildrenChanged fades new children in and removes departed ones from that set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Nordetia.Windows.Tray.Wpf.Controls
{
	public class AnimatingWrapPanel : AlignableWrapPanel
	{
		public static readonly DependencyProperty EnableAnimationProperty = DependencyProperty.Register("EnableAnimation", typeof(bool), typeof(AnimatingWrapPanel), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

		public bool EnableAnimation
		{
			get { return (bool)GetValue(EnableAnimationProperty); }
			set { SetValue(EnableAnimationProperty, value); }
		}

		/// <summary>
		/// A width limit of 100 with children 40, 50 and 30 wide gives rows of 90 and 30, so the
		/// panel asks for 90 wide and both row heights stacked.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			Size curLineSize = new Size();
			Size panelSize = new Size();

			UIElementCollection children = InternalChildren;

			for (int i = 0; i < children.Count; i++)
			{
				UIElement child = children[i];

				child.Measure(constraint);

				Size sz = child.DesiredSize;

				if (curLineSize.Width + sz.Width > constraint.Width) //need to switch to another line
				{
					panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
					panelSize.Height += curLineSize.Height;
					curLineSize = sz;

					// A child wider than the limit, e.g. 150 against 100, takes a full row alone
					// and the next child starts a fresh row.
					if (sz.Width > constraint.Width) // if the element is wider then the constraint - give it a separate line
					{
						panelSize.Width = Math.Max(sz.Width, panelSize.Width);
						panelSize.Height += sz.Height;
						curLineSize = new Size();
					}
				}
				else //continue to accumulate a line
				{
					curLineSize.Width += sz.Width;
					curLineSize.Height = Math.Max(sz.Height, curLineSize.Height);
				}

				// ArrangeLine animates this transform, so every child needs one; an existing one
				// is kept.
				var translateTransform = child.RenderTransform as TranslateTransform;
				if (translateTransform == null)
				{
					translateTransform = new TranslateTransform();
					child.RenderTransform = translateTransform;
				}
			}

			// The loop never closes the last row, so it is added here.
			panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
			panelSize.Height += curLineSize.Height;
			return panelSize;
		}

		/// <summary>
		/// Row offset follows content alignment: a 60-wide row in a width of 100 starts at 20 when
		/// centered and at 40 when right-aligned.
		/// </summary>
		protected override void ArrangeLine(double y, Size lineSize, double boundsWidth, int start, int end)
		{
			double x = 0;

			if (HorizontalContentAlignment == HorizontalAlignment.Center)
			{
				x = (boundsWidth - lineSize.Width) / 2;
			}
			else if (HorizontalContentAlignment == HorizontalAlignment.Right)
			{
				x = boundsWidth - lineSize.Width;
			}

			UIElementCollection children = InternalChildren;

			for (int i = start; i < end; i++)
			{
				UIElement child = children[i];

				if (EnableAnimation)
				{
					var oldChild = _arrangedElements.Contains(child);

					var translateTransform = child.RenderTransform as TranslateTransform;
					// With animation, the slot stays at the origin and only the transform's X and
					// Y set the visible position.
					child.Arrange(new Rect(0, 0, child.DesiredSize.Width, lineSize.Height));

					// A new child gets a zero-length animation so it appears in its slot at once,
					// then is recorded so later layouts slide it.
					if (oldChild == false)
					{
						translateTransform.BeginAnimation(TranslateTransform.XProperty, CreateDoubleAnimation(x, x, TimeSpan.FromMilliseconds(0)), HandoffBehavior.SnapshotAndReplace);
						translateTransform.BeginAnimation(TranslateTransform.YProperty, CreateDoubleAnimation(y, y, TimeSpan.FromMilliseconds(0)), HandoffBehavior.SnapshotAndReplace);
						_arrangedElements.Add(child);
					}
					else
					{
						// Having no From, together with SnapshotAndReplace, starts the move from
						// the child's current animated position.
						translateTransform.BeginAnimation(TranslateTransform.XProperty, AnimateDoubleAnimation(x, TimeSpan.FromMilliseconds(650)), HandoffBehavior.SnapshotAndReplace);
						translateTransform.BeginAnimation(TranslateTransform.YProperty, AnimateDoubleAnimation(y, TimeSpan.FromMilliseconds(650)), HandoffBehavior.SnapshotAndReplace);
					}
				}
				else
				{
					child.Arrange(new Rect(x, y, child.DesiredSize.Width, lineSize.Height));
				}

				x += child.DesiredSize.Width;
			}
		}

		private DoubleAnimation AnimateDoubleAnimation(double pos, TimeSpan duration)
		{
			return new DoubleAnimation
			{
				To = pos,
				Duration = duration,
				EasingFunction = new CubicEase
				{
					EasingMode = EasingMode.EaseOut
				}
			};
		}

		private DoubleAnimation CreateDoubleAnimation(double from, double to, TimeSpan duration)
		{
			return new DoubleAnimation
			{
				From = from,
				To = to,
				Duration = duration,
				EasingFunction = new CubicEase
				{
					EasingMode = EasingMode.EaseOut
				}
			};
		}

		private readonly HashSet<UIElement> _arrangedElements = new HashSet<UIElement>();

		/// <summary>
		/// Removing a child from the set makes it jump into place again if it is added back.
		/// </summary>
		protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
		{
			base.OnVisualChildrenChanged(visualAdded, visualRemoved);
			if (EnableAnimation)
			{
				if (visualAdded != null && visualAdded is UIElement)
				{
					var visualObj = visualAdded as UIElement;
					if (visualObj != null)
					{
						var doubleAnimation = CreateDoubleAnimation(0, 1, TimeSpan.FromMilliseconds(900));
                        visualObj.BeginAnimation(OpacityProperty, doubleAnimation, HandoffBehavior.Compose);
                    }
				}
			}
			if (visualRemoved != null)
			{
				var visualObj = visualRemoved as UIElement;
				if (visualObj != null && _arrangedElements.Contains(visualObj))
				{
					_arrangedElements.Remove(visualObj);
				}
			}
		}
	}
}
