/*
 * Code-behind for a user control that loads its XAML layout and exposes an image file path string
 * as a dependency property whose default is null.
 */
using System.Windows;
using System.Windows.Controls;

namespace Nordetia.Windows.Tray.View.Controls
{
    /// <summary>
    /// Interaction logic for ExtendedImageView.xaml
    /// </summary>
    public partial class ExtendedImageView : UserControl
    {
        public ExtendedImageView()
        {
            InitializeComponent();
        }

        #region Dependency Properties

        public static readonly DependencyProperty ImageFilePathProperty =
            DependencyProperty.RegisterAttached("ImageFilePath", typeof(string), typeof(ExtendedImageView), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// The wrapper only forwards to GetValue and SetValue, so a binding or style that sets the
        /// value directly never runs this setter.
        /// </summary>
        public string ImageFilePath
        {
            get { return (string)GetValue(ImageFilePathProperty); }
            set { SetValue(ImageFilePathProperty, value); }
        }

        #endregion
    }
}
