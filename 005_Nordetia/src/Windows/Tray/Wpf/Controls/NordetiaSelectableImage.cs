/*
 * Extends the toolkit's IconButton with a selection flag plus paired enabled and disabled images
 * and backgrounds, each stored as a dependency property so that templates and triggers can choose
 * between them. The class holds no logic of its own. It only registers the properties with
 * defaults and wraps them in CLR accessors, so a template or style that binds to them decides
 * which image or brush shows and when.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;

namespace Nordetia.Windows.Tray.Wpf.Controls
{

    public class NordetiaSelectableImage : IconButton
    {
        /// <summary>
        /// Defaults to false, and unlike the text block and top-nav variants it binds one-way
        /// unless a binding sets its mode.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.RegisterAttached("IsSelected", typeof(bool), typeof(NordetiaSelectableImage), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Typed as an Image element rather than an ImageSource, so a value must be a whole Image
        /// control; the default is null, as it is for EnableImageSource.
        /// </summary>
        public static readonly DependencyProperty DisableImageSourceProperty = DependencyProperty.RegisterAttached("DisableImageSource", typeof(Image), typeof(NordetiaSelectableImage), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty EnableImageSourceProperty = DependencyProperty.RegisterAttached("EnableImageSource", typeof(Image), typeof(NordetiaSelectableImage), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Both background properties default to the shared Transparent brush, so an unset state
        /// paints no visible colour.
        /// </summary>
        public static readonly DependencyProperty EnableBackgroundProperty = DependencyProperty.RegisterAttached("EnableBackground", typeof(System.Windows.Media.Brush), typeof(NordetiaSelectableImage), new FrameworkPropertyMetadata(System.Windows.Media.Brushes.Transparent));

        public static readonly DependencyProperty DisableBackgroundProperty = DependencyProperty.RegisterAttached("DisableBackground", typeof(System.Windows.Media.Brush), typeof(NordetiaSelectableImage), new FrameworkPropertyMetadata(System.Windows.Media.Brushes.Transparent));

        public bool IsSelected
        {
            get { return  (bool)GetValue(IsSelectedProperty);}
            set { SetValue(IsSelectedProperty, value); }
        }

        public Image DisableImageSource
        {
            get { return  (Image)GetValue(DisableImageSourceProperty);}
            set { SetValue(DisableImageSourceProperty, value); }
        }

        public Image EnableImageSource
        {
            get { return  (Image)GetValue(EnableImageSourceProperty);}
            set { SetValue(EnableImageSourceProperty, value); }
        }

        public System.Windows.Media.Brush EnableBackground
        {
            get { return  (System.Windows.Media.Brush)GetValue(EnableBackgroundProperty);}
            set { SetValue(EnableBackgroundProperty, value); }
        }

        public System.Windows.Media.Brush DisableBackground
        {
            get { return  (System.Windows.Media.Brush)GetValue(DisableBackgroundProperty);}
            set { SetValue(DisableBackgroundProperty, value); }
        }
    }
}
