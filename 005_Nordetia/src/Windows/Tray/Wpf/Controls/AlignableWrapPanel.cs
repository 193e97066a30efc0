using System;
using System.Windows;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.Wpf.Controls
{
	/// <summary>
	/// Wrap panel that lays children out left to right in lines and places each line by
	/// HorizontalContentAlignment (left, centre or right). ArrangeLine places one line and can be
	/// overridden.
	/// </summary>
	public class AlignableWrapPanel : Panel
	{
		public static readonly DependencyProperty HorizontalContentAlignmentProperty = DependencyProperty.Register("HorizontalContentAlignment", typeof(HorizontalAlignment), typeof(AlignableWrapPanel), new FrameworkPropertyMetadata(HorizontalAlignment.Left, FrameworkPropertyMetadataOptions.AffectsArrange));

		public HorizontalAlignment HorizontalContentAlignment
		{
			get { return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); }
			set { SetValue(HorizontalContentAlignmentProperty, value); }
		}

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

				if (curLineSize.Width + sz.Width > constraint.Width)
				{
					panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
					panelSize.Height += curLineSize.Height;
					curLineSize = sz;

					// A child wider than the constraint gets a line of its own.
					if (sz.Width > constraint.Width)
					{
						panelSize.Width = Math.Max(sz.Width, panelSize.Width);
						panelSize.Height += sz.Height;
						curLineSize = new Size();
					}
				}
				else
				{
					curLineSize.Width += sz.Width;
					curLineSize.Height = Math.Max(sz.Height, curLineSize.Height);
				}
			}

			panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
			panelSize.Height += curLineSize.Height;
			return panelSize;
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			int firstInLine = 0;
			Size curLineSize = new Size();
			double accumulatedHeight = 0;
			UIElementCollection children = InternalChildren;

			for (int i = 0; i < children.Count; i++)
			{
				Size sz = children[i].DesiredSize;

				if (curLineSize.Width + sz.Width > arrangeBounds.Width)
				{
					ArrangeLine(accumulatedHeight, curLineSize, arrangeBounds.Width, firstInLine, i);

					accumulatedHeight += curLineSize.Height;
					curLineSize = sz;

					firstInLine = i;
					if (sz.Width > arrangeBounds.Width)
					{
						ArrangeLine(accumulatedHeight, sz, arrangeBounds.Width, i, i + 1);
						accumulatedHeight += sz.Height;
						curLineSize = new Size();
						firstInLine = i + 1;
					}
				}
				else
				{
					curLineSize.Width += sz.Width;
					curLineSize.Height = Math.Max(sz.Height, curLineSize.Height);
				}
			}

			if (firstInLine < children.Count)
			{
				ArrangeLine(accumulatedHeight, curLineSize, arrangeBounds.Width, firstInLine, children.Count);
			}

			return arrangeBounds;
		}

		/// <summary>
		/// Places children start to end - 1 in one line at height y.
		/// </summary>
		protected virtual void ArrangeLine(double y, Size lineSize, double boundsWidth, int start, int end)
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
				child.Arrange(new Rect(x, y, child.DesiredSize.Width, lineSize.Height));
				x += child.DesiredSize.Width;
			}
		}
	}
}
