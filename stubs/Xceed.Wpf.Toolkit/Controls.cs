// Stands in for the Xceed Extended WPF Toolkit (not served): plain WPF controls under the toolkit's
// names, with the members the app uses.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsPrefix("http://schemas.xceed.com/wpf/xaml/toolkit", "xctk")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A text box that shows a hint while it is empty (here as its tool tip).
    /// </summary>
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty =
            DependencyProperty.Register(nameof(Watermark), typeof(object), typeof(WatermarkTextBox), new FrameworkPropertyMetadata(null, (d, e) => ((WatermarkTextBox)d).ToolTip = e.NewValue));

        public object Watermark
        {
            get { return GetValue(WatermarkProperty); }
            set { SetValue(WatermarkProperty, value); }
        }
    }

    /// <summary>
    /// A button that shows an icon.
    /// </summary>
    public class IconButton : Button
    {
    }

    /// <summary>
    /// A date and time entry: a text box whose text and Value are kept in step.
    /// </summary>
    public class DateTimePicker : TextBox
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(DateTime?), typeof(DateTimePicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        private string previousText = string.Empty;
        private bool syncing;

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (syncing)
            {
                return;
            }
            string previous = previousText;
            previousText = Text;
            OnTextChanged(previous, Text);
        }

        /// <summary>
        /// Called after each change of the text with the text before and after it.
        /// </summary>
        protected virtual void OnTextChanged(string previousValue, string currentValue)
        {
        }

        /// <summary>
        /// With updateValueFromText, parses the text into Value (text that is not a date leaves
        /// Value as it is; empty text clears it); otherwise writes Value into the text.
        /// </summary>
        protected bool SyncTextAndValueProperties(bool updateValueFromText, string text)
        {
            if (syncing)
            {
                return true;
            }
            syncing = true;
            try
            {
                if (updateValueFromText)
                {
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        Value = null;
                        return true;
                    }
                    if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime parsed))
                    {
                        Value = parsed;
                        return true;
                    }
                    return false;
                }
                Text = Value.HasValue ? Value.Value.ToString("g", CultureInfo.CurrentCulture) : string.Empty;
                previousText = Text;
                return true;
            }
            finally
            {
                syncing = false;
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (DateTimePicker)d;
            picker.SyncTextAndValueProperties(false, picker.Text);
        }
    }
}
