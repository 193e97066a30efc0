/*
 * Picks one of three brushes from the application resources to colour a face, based on two bound
 * values: a selection flag and a PersonIdentificationStatus. Selection takes priority over
 * identification status. The brush is looked up by key on each conversion, so a change to the
 * resource dictionary shows on the next update. Conversion runs one way only.
 */
using System;
using System.Windows.Data;
using Nordetia.Repository.Models;
using System.Windows;
using System.Windows.Media;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    internal class FaceStateToColorConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // With fewer than two values, this identified-face key stays the default.
            string themeKey = "FaceIdentifiedThemeBrushKey";
            if (values.Length >= 2)
            {
                // The direct casts require values[0] to be a bool and values[1] a
                // PersonIdentificationStatus; any other value throws.
                bool isSelected = (bool) values[0];
                PersonIdentificationStatus personIdentificationStatus = (PersonIdentificationStatus) values[1];
                if (isSelected)
                {
                    themeKey = "FaceSelectedThemeBrushKey";
                }

                else if (personIdentificationStatus == PersonIdentificationStatus.Identified)
                {
                    themeKey = "FaceIdentifiedThemeBrushKey";
                }
                else
                {
                    themeKey = "FaceUnIdentifiedThemeBrushKey";
                }

            }
            // A missing key makes the indexer return null, which this cast passes through as a
            // null brush.
            return (SolidColorBrush)Application.Current.Resources[themeKey];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
