/*
 * Shows a bitmap inside a templated Canvas, fitted and centred in the panel, and lets the user
 * zoom with the wheel or ZoomIn/ZoomOut, pan by left-dragging and reset with a right click.
 * ArrangeOverride computes the fit rectangle and the fit scale (ContentScalar), then resets the
 * zoom, so every arrange pass returns to the fitted view. Zoom and pan act only through the shared
 * transformGroup, a scale followed by a translate, which OnApplyTemplate attaches to the
 * PART_Content canvas. Until a template supplies that canvas, the zoom and mouse handlers do
 * nothing.
 */
using NLog;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Nordetia.Windows.Tray.Wpf.Controls;

internal class ZoomPanel : Control
{
    private static ILogger                                _logger;
    /// <summary>
    /// Backing delegate for AddContentScalarChanged and RemoveContentScalarChanged; raised only by
    /// the ContentScalar setter.
    /// </summary>
    private        EventHandler                           contentScalarChanged;
    private        Canvas                                 content;
    /// <summary>
    /// contentOffset and dragStart are written on left button down and read by OnMouseMove, so
    /// together they hold the state of one drag.
    /// </summary>
    private        Point                                  contentOffset;
    private        Point                                  dragStart;
    /// <summary>
    /// The one transform set on the content canvas; Zoom, ResetZoom and panning all mutate its
    /// children in place rather than replacing it.
    /// </summary>
    private        TransformGroup                         transformGroup;
    public static  readonly DependencyProperty            OverlayContentProperty;
    public static  readonly DependencyProperty            BitmapSourceProperty;
    public static  readonly DependencyProperty            ContentScalarProperty;
    public static  readonly DependencyProperty            ZoomLevelProperty;

    static ZoomPanel()
    {
        _logger                = LogManager.GetCurrentClassLogger();
        OverlayContentProperty = DependencyProperty.Register(nameof(OverlayContent), typeof(object), typeof(ZoomPanel), null);
        // Assigning a new BitmapSource invalidates arrange through OverlayContentChanged, so
        // ArrangeOverride refits the image.
        BitmapSourceProperty   = DependencyProperty.RegisterAttached(nameof(BitmapSource), typeof(BitmapSource), typeof(ZoomPanel), new FrameworkPropertyMetadata(null, OverlayContentChanged));
        ContentScalarProperty  = DependencyProperty.RegisterAttached(nameof(ContentScalar), typeof(double), typeof(ZoomPanel), new FrameworkPropertyMetadata(1.0));
        ZoomLevelProperty      = DependencyProperty.RegisterAttached(nameof(ZoomLevel), typeof(double), typeof(ZoomPanel), new FrameworkPropertyMetadata(1.0));
    }

    public void AddContentScalarChanged(EventHandler value) => contentScalarChanged += value;

    public void RemoveContentScalarChanged(EventHandler value) => contentScalarChanged -= value;

    public object OverlayContent
    {
        get => GetValue(OverlayContentProperty);
        set => SetValue(OverlayContentProperty, value);
    }

    public BitmapSource BitmapSource
    {
        get => (BitmapSource)GetValue(BitmapSourceProperty);
        set => SetValue(BitmapSourceProperty, value);
    }

    public double ContentScalar
    {
        get => (double)GetValue(ContentScalarProperty);
        set
        {
            // Skipping equal values means listeners hear about real changes only, even though
            // ArrangeOverride assigns this on every pass.
            if(ContentScalar == value) return;

            SetValue(ContentScalarProperty, value);
            contentScalarChanged?.Invoke(this, new EventArgs());
        }
    }

    public double ZoomLevel
    {
        get => (double)GetValue(ZoomLevelProperty);
        set => SetValue(ZoomLevelProperty, value);
    }

    public ZoomPanel()
    {
        Loaded += OnLoaded;
        // Scale is added before translate, so a content point p lands at p * scale + translate;
        // Zoom's arithmetic depends on this order.
        transformGroup = new TransformGroup();
        var scaleTransform = new ScaleTransform();
        transformGroup.Children.Add(scaleTransform);
        var translateTransform = new TranslateTransform();
        transformGroup.Children.Add(translateTransform);

        MouseWheel              += OnMouseWheel;
        MouseLeftButtonDown     += OnMouseLeftButtonDown;
        MouseLeftButtonUp       += OnMouseLeftButtonUp;
        MouseMove               += OnMouseMove;
        // Preview is the tunnelling event, so a right click resets the zoom before any element
        // inside the panel can handle it.
        PreviewMouseRightButtonDown += MouseRightButtonDown;
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => _logger.Trace(nameof(OnLoaded), Name);

    public override void OnApplyTemplate()
    {
        _logger.Trace(nameof(OnApplyTemplate), Name);

        base.OnApplyTemplate();

        // The canvas is looked up only once; the template must contain a Canvas named
        // PART_Content, or the following lines fail.
        if(content == null)
        {
            content                     = (Canvas)Template.FindName("PART_Content", this);
            content.RenderTransform       = transformGroup;
            // Origin (0,0) makes scaling pivot on the canvas's top-left corner, which is the frame
            // Zoom's translate correction assumes.
            content.RenderTransformOrigin = new Point(0, 0);
            UpdateLayout();
        }
        
        InvalidateArrange();
    }

    protected override void OnInitialized(EventArgs e)
    {
        _logger.Trace(nameof(OnInitialized), Name);
        base.OnInitialized(e);
    }

    public bool ZoomOut()
    {
        if(content == null) return false;
        // Steps are 0.2, so zooming out can go from 0.8 to about 0.6 and then stops; the level
        // never goes much below 0.6.
        if(ZoomLevel < 0.8f) return false;

        ZoomLevel -= 0.2f;
        var point  = new Point(ActualWidth / 2, ActualHeight / 2);
        // The panel's centre is converted into untransformed content coordinates so Zoom keeps
        // that spot fixed on screen.
        var center = TranslatePoint(point, content);
        Zoom(center);

        return true;
    }

    public bool ZoomIn()
    {
        if(content == null) return false;
        // The check happens before the step, so the level can reach about 5.2 but not go further.
        if(ZoomLevel > 5) return false;

        ZoomLevel += 0.2f;
        var point  = new Point(ActualWidth / 2, ActualHeight / 2);
        var center = TranslatePoint(point, content);
        Zoom(center);

        return true;
    }

    private static void OverlayContentChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        // Only a non-null bitmap triggers a re-arrange; setting the property to null does not.
        if(args.NewValue is BitmapSource) (dependencyObject as ZoomPanel).InvalidateArrange();
    }

    private static void bitmapScalarChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var value = (double)args.NewValue;
        (dependencyObject as ZoomPanel).InvalidateArrange();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        return base.MeasureOverride(availableSize);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var fitRect = new Rect(new Point(0, 0), finalSize);
        var scalar  = ContentScalar;

        if(BitmapSource != null && content != null)
        {
            var width  = BitmapSource.PixelWidth;
            var height = BitmapSource.PixelHeight;

            // A bitmap that fits is shown at its pixel size and centred. For example, 400x300 in
            // 800x600 gives the rect (200,150,400,300) and a scalar of 1. Width and height are
            // ints, so width / 2 uses integer division.
            if(width <= finalSize.Width && height <= finalSize.Height)
            {
                fitRect = new Rect(finalSize.Width / 2 - width / 2,
                                   finalSize.Height / 2 - height / 2,
                                   width,
                                   height);
                scalar  = 1;
            }
            else
            {
                // Taking the smaller ratio keeps the whole image visible. For example, 1920x1080
                // in 960x600 gives the ratios 0.556 and 0.5, a scalar of 0.5, and the rect
                // (0,30,960,540).
                var scaleHeight = finalSize.Height / height;
                var scaleWidth  = finalSize.Width / width;
                scalar = Math.Min(scaleHeight, scaleWidth);
                var w = width * scalar;
                var h = height * scalar;

                fitRect = new Rect(finalSize.Width / 2 - w / 2,
                                   finalSize.Height / 2 - h / 2,
                                   w,
                                   h);
            }

            content.Arrange(fitRect);
        }

        // Every arrange clears any zoom and pan, so resizing the panel or changing the bitmap
        // returns to the fitted view.
        ResetZoom();
        ContentScalar = scalar;

        return finalSize;
    }

    public void ResetZoom()
    {
        if(content != null)
        {
            // Restores the identity transform and sets ZoomLevel back to 1 so that it agrees with
            // the scale.
            var scale     = getScaleTransform();
            var translate = getTranslateTransform();
            scale.ScaleX    = 1;
            scale.ScaleY    = 1;
            ZoomLevel       = 1.0;
            translate.X = 0;
            translate.Y = 0;
        }
    }

    private TranslateTransform getTranslateTransform(UIElement element)
        => (TranslateTransform)((TransformGroup)element.RenderTransform).Children.First(tr => tr is TranslateTransform);

    private ScaleTransform getScaleTransform(UIElement element)
        => (ScaleTransform)((TransformGroup)element.RenderTransform).Children.First(tr => tr is ScaleTransform);

    private TranslateTransform getTranslateTransform()
        => (TranslateTransform)transformGroup.Children.First(tr => tr is TranslateTransform);

    private ScaleTransform getScaleTransform()
        => (ScaleTransform)transformGroup.Children.First(tr => tr is ScaleTransform);

    private void Zoom(Point point)
    {
        var scaleTransform     = getScaleTransform();
        var translateTransform = getTranslateTransform();
        // (x, y) is where the point currently sits on screen. After the new scale is applied, the
        // translate is solved so that the point maps there again. For example, with p.X=100, an
        // old scale of 1, a translate of 0 and a new level of 1.2, x=100 and the new translate is
        // 100-120 = -20.
        var x                  = point.X * scaleTransform.ScaleX + translateTransform.X;
        var y                  = point.Y * scaleTransform.ScaleY + translateTransform.Y;
        scaleTransform.ScaleX = ZoomLevel;
        scaleTransform.ScaleY = ZoomLevel;
        translateTransform.X  = x - point.X * scaleTransform.ScaleX;
        translateTransform.Y  = y - point.Y * scaleTransform.ScaleY;
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if(content == null) return;
        // Wheel up adds 0.2 with no cap here; wheel down stops once ZoomLevel is below 0.8, as in
        // ZoomOut.
        var scalar = e.Delta > 0 ? .2 : -.2;
        if(e.Delta <= 0 && ZoomLevel < .8f) return;

        ZoomLevel += scalar;
        // The position is taken in content coordinates, so the pixel under the cursor stays under
        // the cursor.
        var zoomMouse = e.GetPosition(content);
        Zoom(zoomMouse);
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if(content == null) return;
        var translateTransform = getTranslateTransform();

        // The start point is measured in panel coordinates, which do not move while panning,
        // unlike the content's own coordinates.
        dragStart     = e.GetPosition(this);
        contentOffset = new Point(translateTransform.X, translateTransform.Y);

        Cursor = Cursors.Hand;
        // Capture keeps mouse input on the canvas when the pointer leaves it; OnMouseMove pans
        // only while this capture holds.
        content.CaptureMouse();
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if(content != null)
        {
            content.ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
        }
    }

    private void MouseRightButtonDown(object sender, MouseButtonEventArgs e) => ResetZoom();

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if(null != content && content.IsMouseCaptured)
        {
            var translateTransform = getTranslateTransform();

            // The new translate is the starting offset plus the pointer movement. For example,
            // with a start of (100,100), the pointer at (130,90) and an offset of (-20,0), the
            // delta is (-30,10) and the translate becomes (10,-10).
            var dragDelta     = dragStart - e.GetPosition(this);
            var xc            = contentOffset.X - dragDelta.X;
            var yc            = contentOffset.Y - dragDelta.Y;
            var toDest        = new Point(xc, yc);
            var locThis       = TranslatePoint(toDest, this);
            var locChild      = content.TranslatePoint(new Point(0, 0), this);
            translateTransform.X = xc;
            translateTransform.Y = yc;
        }
    }
}
