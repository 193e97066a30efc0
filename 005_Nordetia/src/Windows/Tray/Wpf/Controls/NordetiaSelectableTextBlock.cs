/*
 * Adds an IsSelected flag to a TextBlock so that styles can highlight the text while it is
 * selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.Wpf.Controls
{

    public class NordetiaSelectableTextBlock : TextBlock
    {
        /// <summary>
        /// BindsTwoWayByDefault means a binding with no explicit Mode also writes values set on the
        /// control back to its source; the default is false.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.RegisterAttached("IsSelected", typeof(bool), typeof(NordetiaSelectableTextBlock), new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
    }
}
