// Stands in for FontAwesome.WPF (not served): an image element that carries an icon name. The
// stand-in has no icon font, so the element shows no glyph.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]
[assembly: XmlnsPrefix("http://schemas.fontawesome.io/icons/", "fa")]

namespace FontAwesome.WPF
{
    /// <summary>
    /// The icon names the app sets.
    /// </summary>
    public enum FontAwesomeIcon
    {
        None = 0,
        SortAmountAsc,
        SortAmountDesc,
        Times
    }

    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome), new FrameworkPropertyMetadata(FontAwesomeIcon.None));

        public FontAwesomeIcon Icon
        {
            get { return (FontAwesomeIcon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
    }
}
