/*
 * Turns true into the opacity given as the converter parameter, and anything else into full
 * opacity 1.0.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    public class BoolToOpacity : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // double.Parse uses the current culture; for example, parameter "0.5" with true gives
            // 0.5.
            return value != null && value is bool && (bool)value ? double.Parse((string)parameter) : 1.0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is ignored here and the parameter itself is parsed as a bool.
            return bool.Parse((string)parameter);
        }
    }
}
