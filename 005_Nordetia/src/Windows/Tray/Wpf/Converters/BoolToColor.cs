using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;


namespace Nordetia.Windows.Tray.Wpf.Converters
{
    /**
     * Converts a boolean to a color.
     * 
     * You can provide two colors and separate them using a semicolon. If no semicolon is found, a given default will be used
     * for false.
     * 
     * true: <first param>
     * false: <second param>
     * 
     * default = MediumTurquoise
     **/
    [ValueConversion(typeof(bool), typeof(String))]
    class BoolToColor : IValueConverter
    {
        //provide the default color for false values
        private readonly string _default = "MediumTurquoise";
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is required; with no ';' only the true colour is given and false uses
            // the default.
            string[] data = ((string)parameter).Split(';');
            string trueColor = data[0];
            string falseColor = (data.Length > 1) ? data[1] : _default;

            if (!value.Equals(true)) return falseColor;

            return trueColor;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string[] data = ((string)parameter).Split(';');
            string trueColor = data[0];

            // Returns true only when the value equals the true colour string exactly, so any other
            // colour maps back to false.
            return value.Equals(trueColor);
        }
    }
}
