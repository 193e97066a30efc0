/*
 * Formats a MapDisplayComponents value as latitude and longitude in degrees, minutes and seconds,
 * built through GpsPosition and joined by a single space; conversion runs one way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using Nordetia.Core.Models;
using Nordetia.Core.Imaging.Metadata;
using System.Text;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    public class MapDisplayComponentsToFormattedGeocoords : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The direct cast throws for a value of another type, while null reaches the
            // empty-string branch.
            MapDisplayComponents mapDisplayComponents = (MapDisplayComponents)value;
            if (mapDisplayComponents != null)
            {
                GpsPosition loc = new GpsPosition(
                    mapDisplayComponents.Latitude,
                    mapDisplayComponents.Longitude
                );
                // Latitude comes first and longitude second, each as its DegreesMinutesSeconds
                // text.
                return new StringBuilder(loc.Latitude.DegreesMinutesSeconds)
                    .Append(' ')
                    .Append(loc.Longitude.DegreesMinutesSeconds).ToString();
            } else
            {
                return "";
            }

            
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any edited text is discarded and null is returned.
            return null;
        }
    }
}
