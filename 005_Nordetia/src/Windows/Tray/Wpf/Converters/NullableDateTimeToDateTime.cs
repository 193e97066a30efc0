/*
 * Turns a nullable DateTime into a plain one, putting the current local time in its place when it
 * has no value.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    public class NullableDateTimeToDateTime : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast accepts null or a boxed DateTime; a value of any other type throws.
            DateTime? nullableDateTime = (DateTime?)value;

            return (nullableDateTime.HasValue && nullableDateTime.HasValue) ? nullableDateTime.Value : DateTime.Now;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only an unboxing is done here, so a null value throws.
            return (DateTime)value;
        }
    }
}
