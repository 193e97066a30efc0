/*
 * Maps a boolean to a region name: true gives "CurrentWorkspace" and any other value gives
 * "AuxiliaryWorkspace". ConvertBack returns true only for the string "CurrentWorkspace".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Nordetia.Windows.Tray.View
{
    public class SuggestionWorkspaceGridSpanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.Equals(true) ? "CurrentWorkspace" : "AuxiliaryWorkspace";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value.Equals("CurrentWorkspace");
        }
    }
}
