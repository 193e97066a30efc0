/*
 * Keeps a resizable, movable selection box over an image on a Canvas and produces the cropped
 * image under it. When first placed in a ContentPresenter inside a Canvas, it subscribes to the
 * canvas's size changes and binds the image and zoom factor from the nearest ZoomPanel, and the
 * crop rectangle and rotation from the nearest PhotoViewerManualFaceSelection. Moves, resizes and
 * visibility changes recompute SelectionRect by dividing the on-screen box by the zoom factor, and
 * rebuild SelectedBitmapSource as a CroppedBitmap of that rectangle. Canvas resizes scale the
 * box's position and size by the same ratio as the canvas, compared with the size recorded on the
 * previous resize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Nordetia.Windows.Tray.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for ContentSelector.xaml
    /// </summary>
    public partial class ContentSelector : UserControl
    {
        /// <summary>
        /// Set once the canvas handler and ancestor bindings are installed, so later parent changes
        /// do not repeat them.
        /// </summary>
        private bool _willHandleLoad = false;

        /// <summary>
        /// Canvas whose SizeChanged is handled; detached on unload and attached again on load.
        /// </summary>
        private Canvas _canvas;

        /// <summary>
        /// Canvas size from the previous resize; a width of 0 means no baseline yet, so the next
        /// resize only records the size.
        /// </summary>
        private Size _oldCanvasSize = new Size(0, 0);

        #region BitmapSource Attached DependencyProperty

        public BitmapSource BitmapSource
        {
            get { return (BitmapSource)GetValue(BitmapSourceProperty); }
            set { SetValue(BitmapSourceProperty, value); }
        }

        public static readonly DependencyProperty BitmapSourceProperty =
            DependencyProperty.RegisterAttached("BitmapSource", typeof(BitmapSource), typeof(ContentSelector),
                new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnBitmapSourceChanged)));

        #endregion

        #region ContentScalar Attached DependencyProperty

        /// <summary>
        /// Zoom factor of the displayed image, default 1.0; screen coordinates divided by it give
        /// image pixels.
        /// </summary>
        public double ContentScalar
        {
            get { return (double)GetValue(ContentScalarProperty); }
            set { SetValue(ContentScalarProperty, value); }
        }

        public static readonly DependencyProperty ContentScalarProperty =
            DependencyProperty.RegisterAttached("ContentScalar", typeof(double), typeof(ContentSelector),
                new FrameworkPropertyMetadata(1.0));

        #endregion

        #region SelectedBitmapSource Attached DependencyProperty

        public CroppedBitmap SelectedBitmapSource
        {
            get { return (CroppedBitmap)GetValue(SelectedBitmapSourceProperty); }
            private set { SetValue(SelectedBitmapSourceProperty, value); }
        }

        public static readonly DependencyProperty SelectedBitmapSourceProperty =
            DependencyProperty.RegisterAttached("SelectedBitmapSource", typeof(CroppedBitmap), typeof(ContentSelector),
                new FrameworkPropertyMetadata(null));

        #endregion

        #region SelectionRect DependencyProperty

        public Rect SelectionRect
        {
            get { return (Rect)GetValue(SelectionRectProperty); }
            set { SetValue(SelectionRectProperty, value); }
        }

        /// <summary>
        /// Two-way by default, so values written here flow back to the bound crop rectangle on the
        /// ancestor view.
        /// </summary>
        public static readonly DependencyProperty SelectionRectProperty =
            DependencyProperty.RegisterAttached("SelectionRect", typeof(Rect), typeof(ContentSelector),
                new FrameworkPropertyMetadata(Rect.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        #endregion

        #region InitalSizeProperty DependencyProperty

        public Size InitialSize
        {
            get { return (Size)GetValue(InitializeSizeProperty); }
            set { SetValue(InitializeSizeProperty, value); }
        }

        /// <summary>
        /// Defaults to 120 by 150 and is used by the Loaded handler as the starting box size.
        /// </summary>
        public static readonly DependencyProperty InitializeSizeProperty =
            DependencyProperty.RegisterAttached("InitialSize", typeof(Size), typeof(ContentSelector),
                new FrameworkPropertyMetadata(new Size(120, 150)));
        #endregion

        #region ImageRotationProperty DependencyProperty

        public double ImageRotation
        {
            get { return (double)GetValue(ImageRotationProperty); }
            set { SetValue(ImageRotationProperty, value); }
        }

        public static readonly DependencyProperty ImageRotationProperty =
            DependencyProperty.RegisterAttached("ImageRotation", typeof(double), typeof(ContentSelector));

        #endregion

        public ContentSelector()
        {
            InitializeComponent();
            // Both decorators take this control as DataContext so their bindings read its
            // properties; PositionChanged recomputes the selection after each move.
            MoveDecorator.DataContext = this;
            ResizeDecorator.DataContext = this;
            MoveDecorator.PositionChanged += MoveDecoratorOnPositionChanged;
            // SizeChanged goes to the SizeChangedEventArgs overload of OnIsVisibleChanged, while
            // IsVisibleChanged goes to the other overload.
            this.SizeChanged += OnIsVisibleChanged;
            this.IsVisibleChanged += OnIsVisibleChanged;
            this.Unloaded += ContentSelector_Unloaded;
            this.Loaded += ContentSelector_Loaded;
        }

        /// <summary>
        /// Starts the box at InitialSize, shrunk to the bound selection size on each side where
        /// that is smaller; e.g. 120 by 150 against a 100 by 200 selection gives 100 by 150.
        /// </summary>
        private void ContentSelector_Loaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Loaded");
            if (_canvas != null)
            {
                // Removing before adding keeps a single subscription even if Loaded runs more than
                // once.
                _canvas.SizeChanged -= OnCanvas_SizeChanged;
                _canvas.SizeChanged += OnCanvas_SizeChanged;
            }

            double width = InitialSize.Width;
            double height = InitialSize.Height;

            if (InitialSize.Width > SelectionRect.Width)
            {
                width = SelectionRect.Width;
            }
            if (InitialSize.Height > SelectionRect.Height)
            {
                height = SelectionRect.Height;
            }

            // For quarter turns a clamped side takes the other InitialSize side; with the example
            // above and rotation 90 the width becomes 150, giving 150 by 150.
            if (ImageRotation == 90 || ImageRotation == 270)
            {
                if (InitialSize.Width > SelectionRect.Width)
                {
                    width = InitialSize.Height;
                }
                if (InitialSize.Height > SelectionRect.Height)
                {
                    height = InitialSize.Width;
                }
            }
            this.Width = width;
            this.Height = height;
        }

        /// <summary>
        /// Detaches from the canvas so its resizes stop changing this control while unloaded;
        /// Loaded attaches the handler again.
        /// </summary>
        private void ContentSelector_Unloaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Unloaded");
            if (_canvas != null)
            {
                _canvas.SizeChanged -= OnCanvas_SizeChanged;
            }
        }

        /// <summary>
        /// Runs setup only when the visual parent is a ContentPresenter hosted in a Canvas, and
        /// only the first time that holds.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            var canvas = GetParentCanvas();
            if (canvas != null && _willHandleLoad == false)
            {
                canvas.SizeChanged += OnCanvas_SizeChanged;
                _canvas = canvas;
                _willHandleLoad = true;

                // Bindings search upward for the first ZoomPanel for the image and zoom, and the
                // first PhotoViewerManualFaceSelection for the crop rectangle and rotation.
                Binding binding = new Binding(nameof(BitmapSource))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ZoomPanel), 1)
                };
                SetBinding(BitmapSourceProperty, binding);
                binding = new Binding(nameof(ContentScalar))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ZoomPanel), 1)
                };
                SetBinding(ContentScalarProperty, binding);
                binding = new Binding(nameof(Nordetia.Windows.Tray.View.PhotoViewerManualFaceSelection.CropRectXYWH))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Nordetia.Windows.Tray.View.PhotoViewerManualFaceSelection), 1)
                };
                SetBinding(SelectionRectProperty, binding);
                binding = new Binding(nameof(ImageRotation))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Nordetia.Windows.Tray.View.PhotoViewerManualFaceSelection), 1)
                };
                SetBinding(ImageRotationProperty, binding);
                // Pulls the current crop rectangle into SelectionRect right away rather than
                // waiting for the binding to refresh.
                GetBindingExpression(SelectionRectProperty).UpdateTarget();
            }
        }

        public ContentPresenter GetParentContentPresenter()
        {
            return VisualTreeHelper.GetParent(this) as ContentPresenter;
        }

        /// <summary>
        /// Returns the Canvas two levels up through a ContentPresenter, or null when either link is
        /// missing.
        /// </summary>
        public Canvas GetParentCanvas()
        {
            var presenter = VisualTreeHelper.GetParent(this) as ContentPresenter;
            if (presenter != null)
            {
                return VisualTreeHelper.GetParent(presenter) as Canvas;
            }
            return null;
        }

        /// <summary>
        /// Keeps the box at the same relative place and size as the canvas resizes: with a previous
        /// width of 400, left 100 and width 120, a new width of 800 gives left 200 and width 240;
        /// sizes never drop below 5, and zero offsets are left alone.
        /// </summary>
        private void OnCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Canvas canvas = (Canvas)sender;
            ContentPresenter presenter = GetParentContentPresenter();

            var left = Canvas.GetLeft(presenter);
            var top = Canvas.GetTop(presenter);
            if (_oldCanvasSize.Width > 0)
            {
                var leftratio = left / _oldCanvasSize.Width;
                var topratio = top / _oldCanvasSize.Height;
                var wratio = ActualWidth / _oldCanvasSize.Width;
                var hratio = ActualHeight / _oldCanvasSize.Height;
                if (left > 0) Canvas.SetLeft(presenter, canvas.ActualWidth * leftratio);
                if (top > 0) Canvas.SetTop(presenter, canvas.ActualHeight * topratio);
                if (wratio > 0) Width = Math.Max(5, canvas.ActualWidth * wratio);
                if (hratio > 0) Height = Math.Max(5, canvas.ActualHeight * hratio);
            }
            // Recorded after scaling so the next resize compares with this size.
            _oldCanvasSize = new Size(canvas.ActualWidth, canvas.ActualHeight);
        }

        /// <summary>
        /// On becoming visible, centers the box in the canvas, pinning an edge to 0 when the box is
        /// larger than the canvas on that side, then refreshes the crop and the rectangle.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                Canvas canvas = GetParentCanvas();
                ContentPresenter presenter = GetParentContentPresenter();

                if (canvas.ActualWidth / 2 - this.ActualWidth / 2 >= 0)
                    Canvas.SetLeft(presenter, canvas.ActualWidth / 2 - ActualWidth / 2);
                else
                    Canvas.SetLeft(presenter, 0);

                if (canvas.ActualHeight / 2 - ActualHeight / 2 >= 0)
                    Canvas.SetTop(presenter, canvas.ActualHeight / 2 - ActualHeight / 2);
                else
                    Canvas.SetTop(presenter, 0);

                UpdateSelectionRect();
                SelectionRect = CalculateSelectionRect(BitmapSource);
            }
        }

        private void OnIsVisibleChanged(object sender, SizeChangedEventArgs e)
        {
            SelectionRect = CalculateSelectionRect(BitmapSource);
            UpdateSelectionRect();
        }

        private void MoveDecoratorOnPositionChanged(object sender, PositionChangedArgs e)
        {
            SelectionRect = CalculateSelectionRect(BitmapSource);
            UpdateSelectionRect();
        }

        /// <summary>
        /// Converts the box from canvas units to image pixels by dividing by ContentScalar; with no
        /// image the result is a rectangle at 0, 0 with zero size.
        /// </summary>
        private Rect CalculateSelectionRect(BitmapSource source)
        {
            if (source != null)
            {
                ContentPresenter presenter = GetParentContentPresenter();

                var x = Canvas.GetLeft(presenter);
                var y = Canvas.GetTop(presenter);
                var width = this.ActualWidth;
                var height = this.ActualHeight;

                double inv = 1 / ContentScalar;
                x = x * inv;
                y = y * inv;
                width = width * inv;
                height = height * inv;

                // A box that runs past the image moves to the origin and is clipped: zoom 0.5,
                // left 100, top 40 and size 120 by 150 give 200, 80, 240 by 300; on a 400 by 300
                // image 200 plus 240 exceeds 400, so the result is 0, 0, 240 by 300.
                if (x + width > source.PixelWidth || y + height > source.PixelHeight)
                {
                    x = 0;
                    y = 0;
                    width = Math.Min(width, source.PixelWidth);
                    height = Math.Min(height, source.PixelHeight);
                }
                return new Rect(x, y, width, height);
            }
            else
            {
                return new Rect(0, 0, 0, 0);
            }
        }

        private void UpdateSelectionRect()
        {
            if (BitmapSource != null)
            {
                Rect rect = CalculateSelectionRect(BitmapSource);
                // The int casts drop fractions, so the crop starts and sizes on whole pixels.
                Int32Rect part = new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
                SelectedBitmapSource = new CroppedBitmap(BitmapSource, part);
            }
        }

        /// <summary>
        /// Sizes the box to the new image, up to 120 by 150, using its Width and Height rather than
        /// pixel counts, resets the canvas baseline and crops at once; a null image clears the
        /// crop.
        /// </summary>
        private static void OnBitmapSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ContentSelector contentSelector = (ContentSelector)d;
            BitmapSource imageSource = e.NewValue as BitmapSource;

            if (imageSource != null)
            {
                if (imageSource.Width > 120)
                {
                    contentSelector.Width = 120;
                }
                else
                {
                    contentSelector.Width = imageSource.Width;
                }
                if (imageSource.Height > 150)
                {
                    contentSelector.Height = 150;
                }
                else
                {
                    contentSelector.Height = imageSource.Height;
                }
                // Zeroing the baseline makes the next canvas resize only record the size instead
                // of rescaling against a canvas size from before the image changed.
                contentSelector._oldCanvasSize = new Size(0, 0);

                Rect rect = contentSelector.CalculateSelectionRect(imageSource);
                Int32Rect part = new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
                contentSelector.SelectedBitmapSource = new CroppedBitmap(imageSource, part);
            }
            else
            {
                contentSelector.SelectedBitmapSource = null;
            }
        }
    }
}
