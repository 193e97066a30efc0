using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Nordetia.Windows.Tray.Wpf.Converters
{
    // This converter allows for:
    // a) resizing square drawn controls in a image layout grid
    // b) resizing of square drawn controls for a control transform (where a square resize would only look correct at 100 % anyway)
    // c) resizing VISUALY large borders and so on when using ZOOMING
    internal class InverseZoomConverter : IMultiValueConverter
    {

        public object Convert(object[] value, Type targetType, object inputValue, System.Globalization.CultureInfo culture)
        {
            // The size to scale comes from the converter parameter and is parsed invariantly, so
            // it is written with '.' as decimal point.
            double input = System.Double.Parse(inputValue.ToString(), System.Globalization.NumberFormatInfo.InvariantInfo);

            if (value == null || value.Length < 2)
                return input;

            double zoomOutValue = 1.0;
            bool scale = false;

            // Once the first is set, values[1] is read as the zoom (double) and values[2], when
            // passed, as the scale flag (bool).
            if (value[0] != DependencyProperty.UnsetValue)
            {
                scale = value.Length > 2 && (bool)value[2];
                zoomOutValue = (double)value[1];
            }

            double returnValue = input;

            // a division by 0 is not possible. This happens in the following cases:
            // a) two layout transforms are both applied UI controls are inbuilt controling the layout of each other (a zoom element and a selector on the image and also having may other controls in it??)
            //    ) try to avoid such things. Can be a problem with much building.
            // b) the selctor increases zoom value able and the image layout grid is aware of it. The selctor has a width binding
            if (zoomOutValue != 0)
            {
                if (scale == true)
                {
                    // With scale on, the size is divided by the zoom and doubled; an input of 4 at
                    // zoom 2 gives 4.
                    returnValue = ((1 / zoomOutValue) * returnValue) * 2; //1/XX is the normal layout tranformation. It has to be done for the border with!
                }                                                         // The selector border is a overlaying thing, what does belong to a control that increases in size!
                else
                {
                    // Without scale the size is only divided by the zoom; an input of 4 at zoom 2
                    // gives 2.
                    returnValue = (1 / zoomOutValue) * returnValue; // * 2 this would force it to be bigger
                }

            }


            if (targetType == typeof(Thickness))
            {
                return new Thickness(returnValue);
            }

            if (targetType == typeof(CornerRadius))
            {
                return new CornerRadius(returnValue);
            }
            else

            if (targetType == typeof(Double) & scale == true)
            {
                return returnValue;
            }
            else
                if (targetType == typeof(Double) && scale == false)
            {
                // For an unscaled double the result never grows past the input; zooming out below
                // 1 returns 1 instead.
                if (input >= returnValue)
                {
                    return returnValue;
                }
                else
                {
                    return 1;
                }
            }
            else
                return 1;
        }
        public object[] ConvertBack(object value, Type[] targetType, object inputValue, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
