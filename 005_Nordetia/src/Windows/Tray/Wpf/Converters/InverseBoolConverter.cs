/*
 * Negates a bool in both directions, so a flag can drive a property that needs its opposite.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or non-bool input returns false instead of throwing, and ConvertBack does the
            // same.
            if (value != null && value is bool)
                return !(bool)value;

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is bool)
                return !(bool)value;

            return false;
        }
    }
}
