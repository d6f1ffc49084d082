using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenCraft.App.Services;
using ScreenCraft.App.ViewModels;
using ScreenCraft.Core.Capture;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ScreenCraft.App.Views;

/// <summary>
/// One dimming window per monitor for <see cref="RegionSelector.PickAsync"/>. It draws the
/// selection in the session's mode and completes the session with the first finished pick; the
/// primary monitor's window also hosts the mode toolbar. Drawing is in this window's DIPs; results
/// are desktop pixels (DIP × monitor scale + monitor origin).
/// </summary>
public sealed class RegionSelectorWindow : Window
{
    /// <summary>
    /// In desktop pixels. A press that moves less than this in both directions is a click (the
    /// whole monitor); a drag narrower than this in one direction is ignored.
    /// </summary>
    private const int MinSize = 8;

    private static readonly Brush Accent = Frozen(Color.FromArgb(0xFF, 0x1E, 0x88, 0xE5));
    private static readonly Brush Dim = Frozen(Color.FromArgb(0x66, 0x00, 0x00, 0x00));
    // Nearly invisible but not zero: a layered window lets clicks through where alpha is 0, which
    // would happen inside the undimmed selection.
    private static readonly Brush HitSurface = Frozen(Color.FromArgb(0x01, 0x00, 0x00, 0x00));

    private readonly MonitorInfo _monitor;
    private readonly SelectionSession _session;
    private readonly bool _hostsToolbar;
    private readonly double _scale;
    private readonly Rect _full;
    private readonly Canvas _canvas;
    private readonly Path _dim;
    private readonly Path _outline;
    private readonly Dictionary<SelectorMode, ToggleButton> _modeButtons = new();

    private bool _pressed;
    private Point _start;
    private Rect _rect;
    private readonly List<Point> _points = new();
    /// <summary>Other processes' windows in z-order, taken on first use in Window mode.</summary>
    private IReadOnlyList<WindowInfo>? _windows;
    private bool _closingSilently;

    public RegionSelectorWindow(MonitorInfo monitor, SelectionSession session, bool hostsToolbar)
    {
        _monitor = monitor;
        _session = session;
        _hostsToolbar = hostsToolbar;
        _scale = WindowPlacement.ScaleOf(monitor);
        _full = new Rect(0, 0, monitor.Bounds.Width / _scale, monitor.Bounds.Height / _scale);

        Title = "Pilih area";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;

        _dim = new Path { Fill = Dim, Data = new RectangleGeometry(_full) };
        _outline = new Path { Stroke = Accent, StrokeThickness = 2 };
        _canvas = new Canvas { Background = HitSurface, Cursor = Cursors.Cross };
        _canvas.Children.Add(_dim);
        _canvas.Children.Add(_outline);
        _canvas.MouseLeftButtonDown += OnDown;
        _canvas.MouseMove += OnMove;
        _canvas.MouseLeftButtonUp += OnUp;

        var root = new Grid();
        root.Children.Add(_canvas);
        if (hostsToolbar)
        {
            root.Children.Add(BuildToolbar());
        }
        Content = root;

        _session.ModeChanged += OnModeChanged;
    }

    public bool IsToolbarHost => _hostsToolbar;

    /// <summary>Closes without cancelling the session (PickAsync closes every window this way).</summary>
    public void CloseSilently()
    {
        _closingSilently = true;
        Close();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowPlacement.ExcludeFromCapture(this);
        WindowPlacement.SetPhysicalBounds(this, _monitor.Bounds);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Nothing in this window takes keyboard focus by itself, and Escape needs it here.
        Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
        {
            Cancel();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _session.ModeChanged -= OnModeChanged;
        base.OnClosed(e);
        // A window closed any other way (Alt+F4) cancels the pick instead of leaving PickAsync
        // waiting.
        if (!_closingSilently)
        {
            Cancel();
        }
    }

    /// <summary>
    /// Completed is typed non-null, but a null result is what PickAsync must return on cancel, and
    /// its caller checks for null.
    /// </summary>
    private void Cancel() => _session.Complete(null!);

    private UIElement BuildToolbar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (mode, label) in new[]
                 {
                     (SelectorMode.Rectangle, "Kotak"),
                     (SelectorMode.Ellipse, "Elips"),
                     (SelectorMode.Freeform, "Bebas"),
                     (SelectorMode.Window, "Jendela"),
                 })
        {
            var button = new ToggleButton { Content = label, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 4, 0) };
            button.Click += (_, _) =>
            {
                _session.ChangeMode(mode);
                // Clicking the current mode raises no ModeChanged but has unchecked its button.
                SyncToolbar();
            };
            _modeButtons[mode] = button;
            row.Children.Add(button);
        }

        var fullScreen = new Button { Content = "Layar penuh", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0) };
        // Monitor alone (no shape, no window) is what PickRegionAsync treats as full screen.
        fullScreen.Click += (_, _) => _session.Complete(new SelectionResult { Shape = null!, Monitor = _monitor });
        row.Children.Add(fullScreen);

        SyncToolbar();
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x20, 0x20, 0x20)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Arrow,
            Child = row,
        };
    }

    private void SyncToolbar()
    {
        foreach (var (mode, button) in _modeButtons)
        {
            button.IsChecked = mode == _session.Mode;
        }
    }

    private void OnModeChanged(SelectorMode mode)
    {
        // A half-drawn selection belongs to the old mode.
        _pressed = false;
        _canvas.ReleaseMouseCapture();
        _windows = null;
        Draw(null);
        SyncToolbar();
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        _pressed = true;
        _start = Clamp(e.GetPosition(_canvas));
        _rect = new Rect(_start, _start);
        _points.Clear();
        _points.Add(_start);
        _canvas.CaptureMouse();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        Point point = Clamp(e.GetPosition(_canvas));
        if (_session.Mode == SelectorMode.Window)
        {
            Draw(WindowAt(point) is { } window ? new RectangleGeometry(ToLocal(window.Bounds)) : null);
            return;
        }
        if (!_pressed)
        {
            return;
        }

        if (_session.Mode == SelectorMode.Freeform)
        {
            // Points closer than a DIP add nothing visible and only grow the polygon.
            if ((point - _points[^1]).Length >= 1)
            {
                _points.Add(point);
                Draw(Polygon(_points));
            }
            return;
        }

        _rect = DragRect(_start, point);
        Draw(_session.Mode == SelectorMode.Ellipse
            ? new EllipseGeometry(_rect)
            : new RectangleGeometry(_rect, CornerDip(_rect), CornerDip(_rect)));
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (!_pressed)
        {
            return;
        }
        _pressed = false;
        _canvas.ReleaseMouseCapture();
        Point point = Clamp(e.GetPosition(_canvas));

        switch (_session.Mode)
        {
            case SelectorMode.Window:
                if (WindowAt(point) is { } window)
                {
                    // Shape stays null: PickRegionAsync takes a non-null Shape as a region and
                    // only a shapeless result with a Window as a window pick.
                    _session.Complete(new SelectionResult { Shape = null!, Window = window, Monitor = _monitor });
                }
                break;

            case SelectorMode.Freeform:
                var points = _points.Select(ToDesktop).ToList();
                var shape = new FreeformShape(points);
                if (points.Count >= 3 && shape.Bounds.Width >= MinSize && shape.Bounds.Height >= MinSize)
                {
                    _session.Complete(new SelectionResult { Shape = shape, Monitor = _monitor });
                    return;
                }
                Draw(null);
                break;

            default:
                PixelRect bounds = PixelRect.FromPoints(ToDesktop(_rect.TopLeft), ToDesktop(_rect.BottomRight));
                if (bounds.Width < MinSize && bounds.Height < MinSize)
                {
                    _session.Complete(new SelectionResult { Shape = new RectangleShape(_monitor.Bounds, 0), Monitor = _monitor });
                    return;
                }
                if (bounds.Width < MinSize || bounds.Height < MinSize)
                {
                    Draw(null);
                    return;
                }
                CaptureShape picked = _session.Mode == SelectorMode.Ellipse
                    ? new EllipseShape(bounds)
                    : new RectangleShape(bounds, _session.CornerRadius);
                _session.Complete(new SelectionResult { Shape = picked, Monitor = _monitor });
                break;
        }
    }

    /// <summary>
    /// The rectangle from the press point to the cursor; with RegionSelector.AspectRatio set, the
    /// longer side is shortened to keep W:H, so the rectangle never leaves the monitor.
    /// </summary>
    private static Rect DragRect(Point start, Point point)
    {
        double width = Math.Abs(point.X - start.X);
        double height = Math.Abs(point.Y - start.Y);
        double ratio = RegionSelector.AspectRatio;
        if (ratio > 0)
        {
            if (width > height * ratio)
            {
                width = height * ratio;
            }
            else
            {
                height = width / ratio;
            }
        }
        double left = point.X < start.X ? start.X - width : start.X;
        double top = point.Y < start.Y ? start.Y - height : start.Y;
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// The topmost other-process window under the point. WindowFromPoint would hit this selector,
    /// so the z-ordered list (which leaves out this process's windows) is searched instead.
    /// </summary>
    private WindowInfo? WindowAt(Point point)
    {
        _windows ??= WindowEnumerator.Enumerate();
        PixelPoint desktop = ToDesktop(point);
        return _windows.FirstOrDefault(w => w.Bounds.Contains(desktop));
    }

    /// <summary>
    /// Outlines the selection and dims everything else; null clears it. Even-odd filling cuts the
    /// selection out of the dimming and, like the core's freeform rule, dims areas a freeform
    /// outline encloses twice.
    /// </summary>
    private void Draw(Geometry? selection)
    {
        _outline.Data = selection;
        var dim = new GeometryGroup { FillRule = FillRule.EvenOdd };
        dim.Children.Add(new RectangleGeometry(_full));
        if (selection is not null)
        {
            dim.Children.Add(selection);
        }
        _dim.Data = dim;
    }

    /// <summary>The session radius is in desktop pixels and, as in the core, at most half the shorter side.</summary>
    private double CornerDip(Rect rect) =>
        Math.Min(_session.CornerRadius / _scale, Math.Min(rect.Width, rect.Height) / 2);

    private static Geometry Polygon(IReadOnlyList<Point> points)
    {
        var figure = new PathFigure(points[0], new[] { new PolyLineSegment(points.Skip(1), true) }, true);
        return new PathGeometry(new[] { figure });
    }

    /// <summary>The mouse is captured during a drag, so positions can fall outside the monitor.</summary>
    private Point Clamp(Point p) =>
        new(Math.Clamp(p.X, 0, _full.Width), Math.Clamp(p.Y, 0, _full.Height));

    private PixelPoint ToDesktop(Point p) =>
        new(_monitor.Bounds.Left + (int)Math.Round(p.X * _scale),
            _monitor.Bounds.Top + (int)Math.Round(p.Y * _scale));

    private Rect ToLocal(PixelRect r) =>
        new((r.Left - _monitor.Bounds.Left) / _scale, (r.Top - _monitor.Bounds.Top) / _scale,
            r.Width / _scale, r.Height / _scale);

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
