// Stands in for Telerik UI for WPF controls (not served): plain WPF controls under the Telerik names.
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// An item of a list box.
    /// </summary>
    public class RadListBoxItem : ListBoxItem
    {
    }

    /// <summary>
    /// A button that opens drop-down content.
    /// </summary>
    public class RadDropDownButton : Button
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(RadDropDownButton), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Whether the drop-down part is showing.
        /// </summary>
        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }
    }
}
