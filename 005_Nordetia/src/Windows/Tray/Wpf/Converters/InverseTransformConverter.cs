/*
 * Returns the inverse of a bound Transform, so applying the result cancels the original, and
 * returns the identity for any other value.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    internal class InverseTransformConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Inverse is null when the transform cannot be inverted, such as a scale of 0.
            if(value is Transform)
                return ((Transform)value).Inverse;

            // Null or non-Transform values fall back to Identity, which leaves coordinates
            // unchanged.
            return Transform.Identity;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();      
        }
    }
}
