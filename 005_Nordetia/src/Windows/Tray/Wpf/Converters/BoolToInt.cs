/*
 * Maps a boolean to an integer taken from the converter parameter, and maps any non-zero integer
 * back to true.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    public class BoolToInt : IValueConverter
    {
        public readonly int DEFAULT_INT = 1;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int convertTo;
            // A missing or non-numeric parameter falls back to DEFAULT_INT; for example "3" with
            // true gives 3, and false gives 0 whatever the parameter.
            if (!int.TryParse((string)parameter, out convertTo))
                convertTo = DEFAULT_INT;

            return value.Equals(true) ? convertTo : 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Equals(0) compares against a boxed int, so only an int zero gives false.
            return !value.Equals(0);
        }
    }

}
