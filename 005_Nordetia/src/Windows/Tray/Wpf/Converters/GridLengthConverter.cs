/*
 * Wraps WPF's own GridLengthConverter so that bound strings or numbers can size grid rows and
 * columns.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    public class GridLengthConverter : IValueConverter
    {
        private System.Windows.GridLengthConverter _gridLengthConverter;

        public GridLengthConverter()
        {
            // One system converter is created with each instance and reused for every conversion.
            _gridLengthConverter = new System.Windows.GridLengthConverter();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // For example, "2*" becomes a star length of 2, "Auto" an auto length, and 120 a pixel
            // length of 120.
            return _gridLengthConverter.ConvertFrom(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The GridLength is converted back to the binding's target type, such as string.
            return _gridLengthConverter.ConvertTo(value, targetType);
        }
    }
}
