using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{ /// <summary>
  /// Convert a boolean value to one of two strings given in the parameter, separated by ';'
  /// when true return the first string
  /// when false return the second string
  /// </summary>
    [ValueConversion(typeof(bool), typeof(String))]
    class BoolToCustomStringValues : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // retrieve the string presentation for the boolean values
            string[] data = ((string)parameter).Split(';');
            // The parameter must contain a ';', otherwise indexing the second entry throws; a null
            // value throws here as well.
            if (!value.Equals(true)) return data[1];

            return data[0];
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return false; // we don't care about this.
        }
    }
}
