/*
 * Adds a boolean IsSelected dependency property, defaulting to false, to a Border so that styles
 * or triggers can change the border's look while it is selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.Wpf.Controls
{

    public class NordetiaSelectableBorder : Border
    {
        /// <summary>
        /// No change callback or metadata flags are registered, so setting this value changes
        /// nothing visible unless a style or trigger reads it.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.RegisterAttached("IsSelected", typeof(bool), typeof(NordetiaSelectableBorder), new FrameworkPropertyMetadata(false));

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
    }
}
