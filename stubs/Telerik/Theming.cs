// Stands in for Telerik UI for WPF theming (not served): the application theme and the Fluent
// palette. The stand-in keeps the values it is given; the plain WPF controls draw as usual.
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public abstract class Theme
    {
    }

    public class FluentTheme : Theme
    {
    }

    public static class StyleManager
    {
        /// <summary>
        /// The theme applied to every Telerik control that sets none of its own.
        /// </summary>
        public static Theme ApplicationTheme { get; set; }
    }

    /// <summary>
    /// The colours and opacities of the Fluent theme.
    /// </summary>
    public class FluentPalette
    {
        public static FluentPalette Palette { get; } = new FluentPalette();

        public Color AccentColor { get; set; }
        public Color AccentMouseOverColor { get; set; }
        public Color AccentPressedColor { get; set; }
        public Color AccentFocusedColor { get; set; }
        public Color AlternativeColor { get; set; }
        public Color BasicColor { get; set; }
        public Color BasicSolidColor { get; set; }
        public Color ComplementaryColor { get; set; }
        public Color MainColor { get; set; }
        public Color MarkerColor { get; set; }
        public Color MarkerInvertedColor { get; set; }
        public Color MarkerMouseOverColor { get; set; }
        public Color MouseOverColor { get; set; }
        public Color PressedColor { get; set; }
        public Color PrimaryBackgroundColor { get; set; }
        public Color PrimaryColor { get; set; }
        public Color PrimaryMouseOverColor { get; set; }
        public Color ReadOnlyBackgroundColor { get; set; }
        public Color ReadOnlyBorderColor { get; set; }
        public Color ValidationColor { get; set; }
        public double DisabledOpacity { get; set; }
        public double ReadOnlyOpacity { get; set; }
        public double InputOpacity { get; set; }
    }
}
