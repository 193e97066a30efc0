using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Nordetia.Core.Models;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    /// <summary>
    /// Between a MetadataFaceRegion, whose X/Y hold the centre of the box, and a Rect that holds its
    /// top-left corner; both in display-space image pixels. Example: centre (100, 80), 40x60 is the
    /// Rect (80, 50, 40, 60).
    /// </summary>
    public class FaceRegionToRect : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MetadataFaceRegion region)
                return new Rect(region.X - region.Width / 2.0, region.Y - region.Height / 2.0, region.Width, region.Height);

            return Rect.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Rect rect && !rect.IsEmpty)
                return new MetadataFaceRegion { X = (int)(rect.X + rect.Width / 2), Y = (int)(rect.Y + rect.Height / 2), Width = (int)rect.Width, Height = (int)rect.Height };

            return Binding.DoNothing;
        }
    }
}
