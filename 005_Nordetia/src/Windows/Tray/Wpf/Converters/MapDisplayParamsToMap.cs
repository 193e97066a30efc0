/*
 * Builds the HTML of the map page for a MapDisplayComponents value. The template is read from the
 * application's packed content, then its #{...} placeholders are filled with the assembly
 * directory, the centre position and the bounding box. The template is read again on every
 * conversion, so nothing is cached between calls. Any other value yields a fixed fallback string
 * in place of HTML, and ConvertBack always returns null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using Nordetia.Core.Models;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    /// <summary>
    /// Builds the HTML of the map page from the given map display components.
    /// </summary>
    [ValueConversion(typeof(MapDisplayComponents), typeof(object))]
    public class MapDisplayParamsToMap : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The as-cast turns both null and values of other types into null, so neither case
            // throws.
            MapDisplayComponents mapDisplayComponents = value as MapDisplayComponents;
            if (mapDisplayComponents != null)
            {
                String html;
                // The template must be packed as a content resource at assets/map.html; disposing
                // the reader also closes the stream it wraps.
                using (TextReader textReader =
                    new StreamReader(Application.GetContentStream(new Uri("pack://application:,,,/assets/map.html", UriKind.Absolute)).Stream)
                )
                {
                    html = textReader.ReadToEnd();
                }
                // The directory part of the assembly's CodeBase, with backslashes turned into
                // forward slashes and a trailing '/' added, replaces #{basePath} in the page.
                String assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase).Replace('\\', '/') + '/';
                // Numbers are written with the invariant culture, so the page always receives '.'
                // as the decimal separator.
                return html
                    .Replace("#{basePath}", assemblyPath)
                    .Replace("#{longitude}", mapDisplayComponents.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Replace("#{latitude}", mapDisplayComponents.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Replace("#{boundingBoxLat1}", mapDisplayComponents.BoundingBoxLat1.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Replace("#{boundingBoxLat2}", mapDisplayComponents.BoundingBoxLat2.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Replace("#{boundingBoxLon1}", mapDisplayComponents.BoundingBoxLon1.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Replace("#{boundingBoxLon2}", mapDisplayComponents.BoundingBoxLon2.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Without map components, a fixed web address string is returned instead of page HTML.
            return "http://www.google.com";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
