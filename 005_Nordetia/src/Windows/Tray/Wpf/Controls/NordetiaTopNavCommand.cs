/*
 * A Border used as a top navigation command that carries a selected flag and two image paths, one
 * for the default state and one for the selected state, for a template or trigger to choose
 * between.
 */
using System.Windows;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.Wpf.Controls
{

    public class NordetiaTopNavCommand : Border
    {
        /// <summary>
        /// Registered as an ordinary, non-attached property that binds two-way by default, so a
        /// value set on the control flows back to the bound source.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(NordetiaTopNavCommand), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Both image paths are plain strings defaulting to null, and turning them into images is
        /// left to whatever binds them.
        /// </summary>
        public static readonly DependencyProperty DefaultImageSourceProperty = DependencyProperty.Register("DefaultImageSource", typeof(string), typeof(NordetiaTopNavCommand), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SelectedImageSourceProperty = DependencyProperty.Register("SelectedImageSource", typeof(string), typeof(NordetiaTopNavCommand), new FrameworkPropertyMetadata(null));

        public bool IsSelected
        {
            get { return  (bool)GetValue(IsSelectedProperty);}
            set { SetValue(IsSelectedProperty, value); }
        }

        public string DefaultImageSource
        {
            get { return  (string)GetValue(DefaultImageSourceProperty);}
            set { SetValue(DefaultImageSourceProperty, value); }
        }

        public string SelectedImageSource
        {
            get { return  (string)GetValue(SelectedImageSourceProperty);}
            set { SetValue(SelectedImageSourceProperty, value); }
        }
    }
}
