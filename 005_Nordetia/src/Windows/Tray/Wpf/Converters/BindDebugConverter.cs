/*
 * Passes the bound value through unchanged in both directions, ignoring the target type, parameter
 * and culture, so a binding behaves as if no converter were set.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    [ValueConversion(typeof(object), typeof(object))]
    class BindDebugConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
