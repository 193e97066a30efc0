using System;
using System.Windows;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.Wpf.Controls
{
	/// <summary>
	/// Base of AnimatingWrapPanel, the only panel built on it: splits the children into lines left
	/// to right and has the subclass place each line (its ArrangeLine reads
	/// HorizontalContentAlignment). The subclass measures too.
	/// </summary>
	public abstract class AlignableWrapPanel : Panel
	{
		public static readonly DependencyProperty HorizontalContentAlignmentProperty = DependencyProperty.Register("HorizontalContentAlignment", typeof(HorizontalAlignment), typeof(AlignableWrapPanel), new FrameworkPropertyMetadata(HorizontalAlignment.Left, FrameworkPropertyMetadataOptions.AffectsArrange));

		public HorizontalAlignment HorizontalContentAlignment
		{
			get { return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); }
			set { SetValue(HorizontalContentAlignmentProperty, value); }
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
		protected abstract void ArrangeLine(double y, Size lineSize, double boundsWidth, int start, int end);
	}
}
