/*
 * Adds an attached Html property to WebBrowser; whenever it changes, the browser shows that string
 * as a page through NavigateToString. Null or empty text is replaced with a single space, so
 * clearing the property still navigates and the previous page is replaced.
 */
using System.Windows;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.Wpf.Controls
{
    public static class WebBrowserExtensions
    {
        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.RegisterAttached("Html", typeof(string), typeof(WebBrowserExtensions),
                new FrameworkPropertyMetadata(OnHtmlChanged));

        [AttachedPropertyBrowsableForType(typeof(WebBrowser))]
        public static string GetHtml(WebBrowser d)
        {
            return (string)d.GetValue(HtmlProperty);
        }

        public static void SetHtml(WebBrowser d, string value)
        {
            d.SetValue(HtmlProperty, value);
        }

        static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WebBrowser wb = d as WebBrowser;
            if (wb != null)
            {
                string html = e.NewValue as string;
                wb.NavigateToString(string.IsNullOrEmpty(html) ? " " : html);
            }
        }
    }
}
