// Stands in for FontAwesome5 (not served): the icon image element. The stand-in has no icon font,
// so the element shows no glyph.
using System.Windows.Controls;

namespace FontAwesome5
{
    public class ImageAwesome : Image
    {
    }
}
