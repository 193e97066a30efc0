/*
 * Hides the element when the bound value is true and shows it for anything else, including null;
 * the reverse direction turns a non-visible state into true.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    internal class InverseBoolToVisHide : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value is bool && (bool)value ? Visibility.Hidden : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed both give true; Visible and any non-Visibility value give
            // false.
            return value != null && value is Visibility && (Visibility)value != Visibility.Visible;
        }
    }
}
