/*
 * Maps true to Visible and everything else, including null and non-bool values, to Hidden, and
 * maps Visible back to true.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    public class BoolToVisHide : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden still reserves the element's layout space, unlike Collapsed.
            return value != null && value is bool && (bool)value ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value is Visibility && (Visibility)value == Visibility.Visible;
        }
    }
}
