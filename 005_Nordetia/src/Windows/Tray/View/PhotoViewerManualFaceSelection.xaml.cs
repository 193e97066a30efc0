using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Nordetia.Windows.Tray.View
{
    /// <summary>
    /// The photo viewer's manual face box: the photo turned upright (display space) in a ZoomPanel
    /// with a ContentSelector over it. The ContentSelector binds to CropRectXYWH (the box in
    /// display-space image pixels, top-left corner) and ImageRotation of this control.
    /// </summary>
    public partial class PhotoViewerManualFaceSelection : UserControl
    {
        public static readonly DependencyProperty CropRectXYWHProperty =
            DependencyProperty.Register(nameof(CropRectXYWH), typeof(Rect), typeof(PhotoViewerManualFaceSelection),
                new FrameworkPropertyMetadata(Rect.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ImageRotationProperty =
            DependencyProperty.Register(nameof(ImageRotation), typeof(double), typeof(PhotoViewerManualFaceSelection),
                new FrameworkPropertyMetadata(0.0, OnImageChanged));

        public static readonly DependencyProperty ImagePathProperty =
            DependencyProperty.Register(nameof(ImagePath), typeof(string), typeof(PhotoViewerManualFaceSelection),
                new FrameworkPropertyMetadata(null, OnImageChanged));

        public Rect CropRectXYWH
        {
            get { return (Rect)GetValue(CropRectXYWHProperty); }
            set { SetValue(CropRectXYWHProperty, value); }
        }

        /// <summary>
        /// Degrees clockwise that turn the stored picture upright (the EXIF orientation).
        /// </summary>
        public double ImageRotation
        {
            get { return (double)GetValue(ImageRotationProperty); }
            set { SetValue(ImageRotationProperty, value); }
        }

        public string ImagePath
        {
            get { return (string)GetValue(ImagePathProperty); }
            set { SetValue(ImagePathProperty, value); }
        }

        public PhotoViewerManualFaceSelection()
        {
            InitializeComponent();
        }

        private static void OnImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PhotoViewerManualFaceSelection)d).LoadImage();
        }

        /// <summary>
        /// Decoded at full size, so a pixel of the bitmap is a pixel of the upright image, the space
        /// the view model's face region is in. A missing file shows no picture.
        /// </summary>
        private void LoadImage()
        {
            BitmapSource bitmap = null;
            if (File.Exists(ImagePath))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // Read now, so the file is not kept open.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(ImagePath);
                image.EndInit();
                bitmap = new TransformedBitmap(image, new RotateTransform(ImageRotation));
            }
            ImagePanel.BitmapSource = bitmap;
        }
    }
}
