using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ScreenCraft.App.Services;
using ScreenCraft.Core.Models;
using Path = System.Windows.Shapes.Path;

namespace ScreenCraft.App.Views;

/// <summary>
/// Transparent, input-capturing canvas over the selected capture area for
/// marking up the image (ShareX "Annotation"). When no tool is active its
/// background is cleared so mouse input passes through to the recording
/// frame beneath.
/// </summary>
public sealed class AnnotationOverlayWindow : Window
{
    private readonly Grid _root;
    private readonly Canvas _canvas;
    private readonly List<UIElement> _items = new();
    private AnnotationTool _tool = AnnotationTool.None;
    private double _scale = 1.0;
    private PixelRect _bounds;
    private Shape? _preview;
    private Point _shapeStart;

    // Resizable/movable mask image (drawn onto the overlay before capture).
    private readonly Canvas _handleLayer;
    private readonly Rectangle _maskOutline;
    private readonly Rectangle _maskHandle;
    private Image? _mask;
    private double _maskAspect;
    /// <summary>
    /// Move drags the whole image; Resize drags the bottom-right grip.
    /// </summary>
    private enum MaskDrag { None, Move, Resize }
    private MaskDrag _maskDrag = MaskDrag.None;
    /// <summary>
    /// Offset from the mask's top-left to the grab point, so the image does not jump under the
    /// cursor while moving.
    /// </summary>
    private Vector _maskGrab;

    public double TextSize { get; set; } = 32;
    public double ArrowSize { get; set; } = 8;
    public double BoxSize { get; set; } = 8;
    public bool BoxFilled { get; set; }
    public Color InkColor { get; set; } = Colors.Red;

    /// <summary>
    /// A fresh, frozen ink brush per element, so no two markup elements
    /// share one brush instance.
    /// </summary>
    private Brush NewInkBrush()
    {
        var b = new SolidColorBrush(InkColor);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// A loaded mask alone counts as content even with no drawn items.
    /// </summary>
    public bool HasItems => _items.Count > 0 || _mask != null;
    public bool HasMask => _mask != null;

    /// <summary>
    /// Only the canvas is rendered into the capture, so the mask outline and grip live on a
    /// separate layer above it. Nothing on that layer is hit-testable: BeginMaskDrag tests the
    /// grip by geometry, and every press lands on the root, whose tint (see Tool) is what makes
    /// the window take input at all.
    /// </summary>
    public AnnotationOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Showing the overlay must not take focus from the toolbar or main window; BeginText
        // activates it when typing needs the keyboard.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;

        _canvas = new Canvas();
        _maskOutline = new Rectangle
        {
            Stroke = Brushes.DodgerBlue,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            Visibility = Visibility.Collapsed,
        };
        // The visible grip is smaller than the 24-DIP area BeginMaskDrag accepts, so it is easy
        // to hit without covering much of the image.
        _maskHandle = new Rectangle
        {
            Width = 12,
            Height = 12,
            Fill = Brushes.White,
            Stroke = Brushes.DodgerBlue,
            StrokeThickness = 1,
            Visibility = Visibility.Collapsed,
        };
        _handleLayer = new Canvas { IsHitTestVisible = false };
        _handleLayer.Children.Add(_maskOutline);
        _handleLayer.Children.Add(_maskHandle);

        _root = new Grid();
        _root.Children.Add(_canvas);
        _root.Children.Add(_handleLayer);
        // Hooked on the root because the root is what captures the mouse during a drag. The text
        // editor handles its own presses, so clicking inside it does not reach OnDown.
        _root.MouseLeftButtonDown += OnDown;
        _root.MouseMove += OnMove;
        _root.MouseLeftButtonUp += OnUp;
        _root.MouseWheel += OnWheel;
        Content = _root;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Keeps the overlay out of screen capture, so the markup reaches the output only through
        // Render.
        WindowPlacement.ExcludeFromCapture(this);
    }

    public AnnotationTool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            // A pending text edit is committed and any half-drawn shape discarded before the tool
            // changes, so nothing is left tied to the old tool.
            CommitEditor();
            CancelPreview();
            _tool = value;
            // Active mode gets the faint tint; inactive passes input through
            // to the recording frame beneath even with live items present.
            _root.Background = value == AnnotationTool.None
                ? null
                : new SolidColorBrush(Color.FromArgb(0x01, 0xFF, 0xFF, 0xFF));
            UpdateMaskHandles();
            _root.Cursor = value switch
            {
                AnnotationTool.Image => Cursors.SizeAll,
                AnnotationTool.Text => Cursors.IBeam,
                AnnotationTool.Arrow or AnnotationTool.Box => Cursors.Cross,
                _ => Cursors.Arrow,
            };
        }
    }

    /// <summary>
    /// Position and size track the capture area live. Coordinates are
    /// updated directly (not through Show/WindowStartupLocation, which only
    /// apply once) so a resize while annotating keeps the canvas aligned.
    /// </summary>
    public void SetArea(PixelRect bounds, MonitorInfo monitor)
    {
        // Scale is refreshed on every call, even when the bounds are unchanged, because a monitor
        // change can alter DPI alone.
        _scale = WindowPlacement.ScaleOf(monitor);
        if (bounds == _bounds) return;
        _bounds = bounds;
        WindowPlacement.SetPhysicalBounds(this, bounds);
    }

    public void Undo()
    {
        CommitEditor();
        // Undo removes only drawn items; the mask is untouched and is removed through ClearMask.
        if (_items.Count == 0) return;
        var last = _items[^1];
        _items.RemoveAt(_items.Count - 1);
        _canvas.Children.Remove(last);
    }

    public void Clear()
    {
        CancelEditor();
        CancelPreview();
        // Only tracked items are removed; the mask stays on the canvas and its handles on their
        // layer.
        foreach (var item in _items) _canvas.Children.Remove(item);
        _items.Clear();
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (_tool == AnnotationTool.None) return;
        if (_tool == AnnotationTool.Image)
        {
            BeginMaskDrag(e.GetPosition(_canvas));
            e.Handled = true;
            return;
        }
        var point = e.GetPosition(_canvas);

        if (_tool is AnnotationTool.Arrow or AnnotationTool.Box)
        {
            CommitEditor();
            _shapeStart = point;
            var ink = NewInkBrush();
            _preview = _tool == AnnotationTool.Arrow
                ? new Path
                {
                    Stroke = ink,
                    Fill = ink,
                    StrokeThickness = Math.Max(1, ArrowSize / _scale),
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    IsHitTestVisible = false,
                }
                : new Rectangle
                {
                    Stroke = BoxFilled ? null : ink,
                    StrokeThickness = BoxFilled ? 0 : Math.Max(1, BoxSize / _scale),
                    StrokeLineJoin = PenLineJoin.Miter,
                    Fill = BoxFilled ? ink : null,
                    IsHitTestVisible = false,
                };
            _canvas.Children.Add(_preview);
            // Capturing keeps move and up events coming to the overlay when the drag leaves the
            // canvas.
            _root.CaptureMouse();
        }
        else if (_editor == null)
        {
            BeginText(point);
        }
        else
        {
            // A second click elsewhere commits the current text first.
            CommitEditor();
        }
        e.Handled = true;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (_maskDrag != MaskDrag.None)
        {
            ApplyMaskDrag(e.GetPosition(_canvas));
            return;
        }
        if (_preview == null) return;
        UpdatePreview(_preview, e.GetPosition(_canvas));
    }

    /// <summary>Path geometry for an arrow, rectangle bounds for a box.</summary>
    private void UpdatePreview(Shape shape, Point end)
    {
        if (shape is Path path)
        {
            path.Data = ArrowGeometry(_shapeStart, end, path.StrokeThickness);
            return;
        }
        var left = Math.Min(_shapeStart.X, end.X);
        var top = Math.Min(_shapeStart.Y, end.Y);
        Canvas.SetLeft(shape, left);
        Canvas.SetTop(shape, top);
        shape.Width = Math.Abs(end.X - _shapeStart.X);
        shape.Height = Math.Abs(end.Y - _shapeStart.Y);
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (_maskDrag != MaskDrag.None)
        {
            _maskDrag = MaskDrag.None;
            _root.ReleaseMouseCapture();
            return;
        }
        if (_preview == null) return;
        var end = e.GetPosition(_canvas);
        var shape = _preview;
        _preview = null;
        _root.ReleaseMouseCapture();

        // A box needs at least 6 DIPs on both axes, an arrow a length of 8, so a click or a
        // degenerate shape is not kept.
        var moved = shape is Rectangle
            ? Math.Abs(end.X - _shapeStart.X) >= 6 && Math.Abs(end.Y - _shapeStart.Y) >= 6
            : (end - _shapeStart).Length >= 8;
        if (!moved)
        {
            // A plain click is not an arrow.
            _canvas.Children.Remove(shape);
            return;
        }
        // The final geometry is taken from the release point, since the last move event may lag
        // behind it.
        UpdatePreview(shape, end);
        _items.Add(shape);
    }

    private void CancelPreview()
    {
        if (_preview == null) return;
        _canvas.Children.Remove(_preview);
        _preview = null;
        _root.ReleaseMouseCapture();
    }

    // ----- Mask image (resizable, drawn onto the overlay) ------------------

    /// <summary>
    /// Loads an image as a draggable/resizable mask. It is an ordinary canvas
    /// element, so <see cref="Render"/> composites it into the final stamp
    /// without any special casing. Aspect ratio is preserved while resizing.
    /// </summary>
    public bool LoadMask(string path, out string? error)
    {
        try
        {
            var source = new BitmapImage();
            source.BeginInit();
            // OnLoad reads the file completely at load time, so the file is not held open
            // afterwards.
            source.CacheOption = BitmapCacheOption.OnLoad;
            source.UriSource = new Uri(path);
            source.EndInit();
            source.Freeze();
            if (source.PixelWidth <= 0 || source.PixelHeight <= 0)
            {
                error = "Gambar kosong.";
                return false;
            }
            ClearMask();
            // Default to fitting the capture area, keeping the image's own aspect.
            var areaW = _bounds.Width > 0 ? _bounds.Width / _scale : 400;
            var areaH = _bounds.Height > 0 ? _bounds.Height / _scale : 300;
            _maskAspect = (double)source.PixelWidth / source.PixelHeight;
            var w = areaW;
            var h = w / _maskAspect;
            // The image fits the width first, then the height if it would overflow. A 1000x500
            // image in a 400x300 area becomes 400x200, centred 50 down.
            if (h > areaH) { h = areaH; w = h * _maskAspect; }
            _mask = new Image
            {
                Source = source,
                Width = w,
                Height = h,
                Stretch = Stretch.Fill,
                IsHitTestVisible = false,
            };
            RenderOptions.SetBitmapScalingMode(_mask, BitmapScalingMode.HighQuality);
            Canvas.SetLeft(_mask, (areaW - w) / 2);
            Canvas.SetTop(_mask, (areaH - h) / 2);
            // Inserting at index 0 keeps the mask beneath all drawn markup in the rendered image.
            _canvas.Children.Insert(0, _mask);
            UpdateMaskHandles();
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public void ClearMask()
    {
        _maskDrag = MaskDrag.None;
        if (_mask != null)
        {
            _canvas.Children.Remove(_mask);
            _mask = null;
        }
        UpdateMaskHandles();
    }

    private Rect MaskRect() =>
        _mask == null
            ? Rect.Empty
            : new Rect(Canvas.GetLeft(_mask), Canvas.GetTop(_mask), _mask.Width, _mask.Height);

    private void UpdateMaskHandles()
    {
        var show = _mask != null && _tool == AnnotationTool.Image;
        _maskOutline.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _maskHandle.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        var r = MaskRect();
        _maskOutline.Width = r.Width;
        _maskOutline.Height = r.Height;
        Canvas.SetLeft(_maskOutline, r.Left);
        Canvas.SetTop(_maskOutline, r.Top);
        Canvas.SetLeft(_maskHandle, r.Right - _maskHandle.Width / 2);
        Canvas.SetTop(_maskHandle, r.Bottom - _maskHandle.Height / 2);
    }

    private void BeginMaskDrag(Point point)
    {
        if (_mask == null) return;
        var r = MaskRect();
        // The grip is a 24-DIP square centred on the bottom-right corner and is tested first, so a
        // press there resizes instead of moving.
        var grip = new Rect(r.Right - 12, r.Bottom - 12, 24, 24);
        if (grip.Contains(point)) _maskDrag = MaskDrag.Resize;
        else if (r.Contains(point))
        {
            _maskDrag = MaskDrag.Move;
            _maskGrab = point - r.TopLeft;
        }
        else return;
        // Clicks outside the mask start no drag and capture nothing.
        _root.CaptureMouse();
    }

    private void ApplyMaskDrag(Point point)
    {
        if (_mask == null) return;
        if (_maskDrag == MaskDrag.Move)
        {
            Canvas.SetLeft(_mask, point.X - _maskGrab.X);
            Canvas.SetTop(_mask, point.Y - _maskGrab.Y);
        }
        else if (_maskDrag == MaskDrag.Resize)
        {
            // Width follows the pointer with a 24-DIP minimum; height comes from the stored
            // aspect, so the image never distorts.
            var w = Math.Max(24, point.X - Canvas.GetLeft(_mask));
            _mask.Width = w;
            _mask.Height = w / _maskAspect;
        }
        UpdateMaskHandles();
    }

    /// <summary>Mouse wheel grows/shrinks the mask about its centre.</summary>
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (_tool != AnnotationTool.Image || _mask == null) return;
        // Each notch scales by 6%, regardless of Delta's magnitude.
        var factor = e.Delta > 0 ? 1.06 : 1 / 1.06;
        var w = Math.Max(24, _mask.Width * factor);
        var h = w / _maskAspect;
        var cx = Canvas.GetLeft(_mask) + _mask.Width / 2;
        var cy = Canvas.GetTop(_mask) + _mask.Height / 2;
        _mask.Width = w;
        _mask.Height = h;
        Canvas.SetLeft(_mask, cx - w / 2);
        Canvas.SetTop(_mask, cy - h / 2);
        UpdateMaskHandles();
        e.Handled = true;
    }

    /// <summary>Solid triangular head plus a line that meets it at the base.</summary>
    private static Geometry ArrowGeometry(Point from, Point to, double thickness)
    {
        var delta = to - from;
        var length = delta.Length;
        // Below 1 DIP the direction cannot be normalized, so nothing is drawn.
        if (length < 1) return Geometry.Empty;
        delta.Normalize();
        var normal = new Vector(-delta.Y, delta.X);
        // The head is at least 12 long but capped at 90% of the arrow, so short arrows still show
        // some shaft.
        var head = Math.Min(Math.Max(thickness * 4, 12), length * 0.9);
        var halfWidth = Math.Max(thickness * 2, 6);
        var baseCenter = to - delta * head;

        var path = new StreamGeometry();
        using (var ctx = path.Open())
        {
            // The line stops where the head's flat base starts.
            ctx.BeginFigure(from, false, false);
            // The shaft stops half a stroke width into the head, so its round cap stays hidden
            // inside the triangle.
            ctx.LineTo(baseCenter + delta * (thickness * 0.5), true, false);
            // The head is a filled, closed figure; the shaft figure is unfilled and open.
            ctx.BeginFigure(to, true, true);
            ctx.LineTo(baseCenter + normal * halfWidth, true, true);
            ctx.LineTo(baseCenter - normal * halfWidth, true, true);
        }
        path.Freeze();
        return path;
    }

    private TextBox? _editor;
    private Point _editorOrigin;

    /// <summary>
    /// A real text box rather than a Label: it draws its own caret, takes
    /// keyboard input directly while the overlay window is activated, and
    /// grows as the text grows. Enter commits, Escape cancels.
    /// </summary>
    private void BeginText(Point origin)
    {
        _editorOrigin = origin;
        var box = new TextBox
        {
            FontSize = Math.Max(6, TextSize / _scale),
            FontWeight = FontWeights.Bold,
            Foreground = NewInkBrush(),
            CaretBrush = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            MinWidth = 40,
            AcceptsReturn = false,
            MaxLength = 200,
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                CommitEditor();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelEditor();
                e.Handled = true;
            }
        };
        // Clicking elsewhere (still inside the canvas) commits too.
        box.LostKeyboardFocus += (_, _) => CommitEditor();

        Canvas.SetLeft(box, origin.X);
        Canvas.SetTop(box, origin.Y);
        _canvas.Children.Add(box);
        _editor = box;

        // WindowStyle=None windows don't reliably activate on click;
        // activating here makes the TextBox receive keystrokes at all.
        Activate();
        // Focus is set at Input priority, after Activate and after the box has been added and laid
        // out; focusing at once may not take.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            box.Focus();
            Keyboard.Focus(box);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void CommitEditor()
    {
        var box = _editor;
        if (box == null) return;
        _editor = null;
        // The editor is cleared before removal, so the LostKeyboardFocus raised by removal finds
        // no editor and does not re-enter.
        _canvas.Children.Remove(box);

        var text = box.Text.Trim();
        // Whitespace-only text leaves nothing behind.
        if (text.Length == 0) return;

        var label = new TextBlock
        {
            Text = text,
            FontSize = box.FontSize,
            FontWeight = FontWeights.Bold,
            Foreground = box.Foreground,
            Padding = box.Padding,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(label, _editorOrigin.X);
        Canvas.SetTop(label, _editorOrigin.Y);
        _canvas.Children.Add(label);
        _items.Add(label);
    }

    private void CancelEditor()
    {
        var box = _editor;
        if (box == null) return;
        _editor = null;
        _canvas.Children.Remove(box);
    }

    /// <summary>
    /// Rasterizes the annotations into BGRA at the overlay's own (DPI-aware)
    /// resolution, matching the capture's pixel space 1:1.
    /// </summary>
    public OverlayImage? Render()
    {
        CommitEditor();
        // Null is returned when there is nothing to draw or the area has no size.
        if (_items.Count == 0 && _mask == null || _bounds.Width <= 0 || _bounds.Height <= 0)
            return null;
        try
        {
            var width = _bounds.Width;
            var height = _bounds.Height;

            // Layout is forced in DIPs while the bitmap uses physical pixels at 96 x scale DPI, so
            // one DIP maps to scale pixels. A 1920-pixel-wide area at 150% lays out as 1280 DIPs.
            _canvas.Measure(new Size(width / _scale, height / _scale));
            _canvas.Arrange(new Rect(0, 0, width / _scale, height / _scale));
            _canvas.UpdateLayout();

            // Pbgra32 holds premultiplied alpha, and the stride is width x 4 bytes.
            var target = new RenderTargetBitmap(width, height, 96 * _scale, 96 * _scale, PixelFormats.Pbgra32);
            target.Render(_canvas);

            var bytes = new byte[width * height * 4];
            target.CopyPixels(bytes, width * 4, 0);
            return new OverlayImage(width, height, bytes);
        }
        catch
        {
            // Rendering is best-effort: a capture without annotations is
            // still far better than no capture.
            return null;
        }
    }
}
