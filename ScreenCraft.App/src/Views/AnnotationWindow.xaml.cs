/*
 * Loads an image file into a FrameBuffer and mirrors it into a WriteableBitmap shown as the base
 * image, while vector markup lives as WPF elements on a separate overlay canvas of the same pixel
 * size. The mouse down, move and up handlers build one element per drag according to the selected
 * tool; blur and pixelate instead rewrite pixels in the FrameBuffer and copy the changed rectangle
 * back to the bitmap. Each edit pushes a closure onto a single undo stack that either removes its
 * elements or restores saved pixels, and Ctrl+Z pops these in reverse order. Copy and save first
 * flatten the bitmap and overlay into a new FrameBuffer, then hand it to the clipboard or the
 * encoder.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using ScreenCraft.App.Services;
using ScreenCraft.Core.Imaging;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App.Views;

/// <summary>
/// Editor anotasi ala Greenshot: markup vektor (pen, panah, kotak, elips, highlighter,
/// teks, lencana langkah bernomor) dan alat piksel destruktif (blur, pixelate) yang
/// bekerja langsung di <see cref="FrameBuffer"/>. Undo dikelola sebagai tumpukan aksi,
/// zoom dan palet warna plus ketebalan memakai kontrol WPF native.
/// </summary>
public partial class AnnotationWindow : Window
{
    /// <summary>
    /// Member names must match the string Tag of the tool radio buttons, because OnToolChecked
    /// parses the tag with Enum.TryParse.
    /// </summary>
    private enum Tool { Pen, Arrow, Rectangle, Ellipse, Highlight, Text, Step, Blur, Pixelate }

    /// <summary>
    /// Each name becomes a swatch tooltip and each colour the swatch Tag. The first entry also
    /// seeds the initial stroke and highlight brushes below.
    /// </summary>
    private static readonly (string Name, Color Color)[] Palette =
    {
        ("Merah", Color.FromRgb(0xE5, 0x48, 0x4D)),
        ("Kuning", Color.FromRgb(0xF5, 0xC2, 0x11)),
        ("Hijau", Color.FromRgb(0x30, 0xA4, 0x6C)),
        ("Biru", Color.FromRgb(0x4C, 0x9A, 0xFF)),
        ("Putih", Colors.White),
        ("Hitam", Colors.Black),
    };

    private readonly AppSettings _settings;
    private readonly string _sourcePath;
    /// <summary>
    /// Each closure reverses exactly one user action: removing overlay elements, or copying
    /// backed-up pixels back. Popping runs them newest first.
    /// </summary>
    private readonly Stack<Action> _undo = new();
    /// <summary>
    /// Holds the pixel data for the base image. Blur and pixelate change its Data in place, and
    /// _bitmap only shows those changes after RefreshBitmap copies them over.
    /// </summary>
    private FrameBuffer _frame;
    private WriteableBitmap _bitmap;

    private Tool _tool = Tool.Pen;
    /// <summary>
    /// Brushes are frozen, so a colour change replaces them rather than mutating them. Shapes
    /// already drawn keep the brush they were created with.
    /// </summary>
    private SolidColorBrush _strokeBrush = CreateFrozenBrush(Palette[0].Color);
    private SolidColorBrush _highlightBrush = CreateFrozenBrush(WithHighlightAlpha(Palette[0].Color));
    /// <summary>
    /// Last number handed out. It starts at 0, so the first badge shows 1.
    /// </summary>
    private int _stepCounter;

    /// <summary>
    /// True between a press and a release for drag tools. During a drag, mouse move acts on
    /// whichever of _activePolyline, _activeShape or _activeMarquee is set.
    /// </summary>
    private bool _dragging;
    private Point _dragStart;
    private Polyline? _activePolyline;
    private Shape? _activeShape;
    private Line? _activeArrowHeadA, _activeArrowHeadB;
    private Rectangle? _activeMarquee;

    public AnnotationWindow(string imagePath, AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        _sourcePath = imagePath;

        // BitmapCacheOption.OnLoad reads the whole image during EndInit, so the file is not held
        // open and Save can later overwrite the same path.
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri(imagePath);
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        _frame = WpfImaging.ToFrameBuffer(bitmap);
        _bitmap = CreateMutableBitmap(_frame);

        // Sizing both the image and the overlay to the frame's pixel size makes overlay
        // coordinates equal image pixels. The marquee-to-PixelRect conversion and Flatten rely on
        // this.
        BaseImage.Source = _bitmap;
        BaseImage.Width = _frame.Width;
        BaseImage.Height = _frame.Height;
        Overlay.Width = _frame.Width;
        Overlay.Height = _frame.Height;

        BuildPalette();
        UpdateStatus($"{_frame.Width} x {_frame.Height} px");
        // Deferred to Loaded because Scroller has no ActualWidth or ActualHeight before layout;
        // called earlier, FitToWindow would fall back to its 100-unit minimum.
        Loaded += (_, _) => FitToWindow();
        KeyDown += OnWindowKeyDown;
    }

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Alpha 0x66 is 102 of 255, so highlighter strokes are about 40% opaque.
    /// </summary>
    private static Color WithHighlightAlpha(Color color)
        => Color.FromArgb(0x66, color.R, color.G, color.B);

    private void ApplyStrokeColor(Color color)
    {
        _strokeBrush = CreateFrozenBrush(color);
        _highlightBrush = CreateFrozenBrush(WithHighlightAlpha(color));
    }

    /// <summary>
    /// At 96 DPI one bitmap pixel is one device-independent unit. Bgra32 expects frame.Data to hold
    /// 4 bytes per pixel, the same layout ApplyPixelEffect assumes in its byte offsets.
    /// </summary>
    private static WriteableBitmap CreateMutableBitmap(FrameBuffer frame)
    {
        var bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height),
            frame.Data, frame.Stride, 0);
        return bitmap;
    }

    /// <summary>
    /// With no argument it copies the whole frame. Any given rectangle is first clipped to the
    /// frame, and the write is skipped when nothing overlaps. The same rectangle is read from
    /// _frame.Data and written at the same position in _bitmap.
    /// </summary>
    private void RefreshBitmap(PixelRect? dirty = null)
    {
        var area = (dirty ?? new PixelRect(0, 0, _frame.Width, _frame.Height))
            .Intersect(new PixelRect(0, 0, _frame.Width, _frame.Height));
        if (area.IsEmpty)
        {
            return;
        }
        _bitmap.WritePixels(new Int32Rect(area.Left, area.Top, area.Width, area.Height),
            _frame.Data, _frame.Stride, area.Left, area.Top);
    }

    // --- Palet warna dan pemilihan alat -----------------------------------

    private void BuildPalette()
    {
        foreach (var (name, color) in Palette)
        {
            // The colour is stored in Tag so the shared click handler can read it back from the
            // sender.
            var swatch = new Button
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 4, 0),
                Background = new SolidColorBrush(color),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x31, 0x36, 0x3F)),
                BorderThickness = new Thickness(1),
                ToolTip = name,
                Tag = color,
            };
            swatch.Click += (s, _) =>
            {
                if (s is Button button && button.Tag is Color chosen)
                {
                    ApplyStrokeColor(chosen);
                }
            };
            ColorPalette.Children.Add(swatch);
        }
    }

    /// <summary>
    /// A tag that does not parse to a Tool leaves the current tool unchanged.
    /// </summary>
    private void OnToolChecked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton radio && radio.Tag is string name
            && Enum.TryParse(name, out Tool chosen))
        {
            _tool = chosen;
        }
    }

    /// <summary>
    /// Slider values below 1 count as 1, which gives every size derived from Thickness below a
    /// floor.
    /// </summary>
    private double Thickness => Math.Max(1, ThicknessSlider.Value);

    // --- Interaksi kanvas (drag markup) -----------------------------------

    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The position is taken relative to Overlay, so it is in the overlay's own coordinates,
        // which are image pixels.
        _dragStart = e.GetPosition(Overlay);
        _dragging = true;
        // Capturing keeps move and up events coming to the canvas even if the cursor leaves it
        // mid-drag.
        Overlay.CaptureMouse();

        switch (_tool)
        {
            case Tool.Pen:
            case Tool.Highlight:
                // The highlighter uses the translucent brush at four times the width. For example,
                // thickness 3 gives a 12-unit stroke.
                _activePolyline = new Polyline
                {
                    Stroke = _tool == Tool.Highlight ? _highlightBrush : _strokeBrush,
                    StrokeThickness = _tool == Tool.Highlight ? Thickness * 4 : Thickness,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                };
                // Seeding with the press point makes the first segment start where the drag began.
                _activePolyline.Points.Add(_dragStart);
                AddElement(_activePolyline);
                break;

            case Tool.Rectangle:
                _activeShape = new Rectangle
                {
                    Stroke = _strokeBrush,
                    StrokeThickness = Thickness,
                    Fill = Brushes.Transparent,
                };
                // Starts as a zero-size rectangle at the press point; OnCanvasMouseMove grows it.
                PlaceShape(_activeShape, new Rect(_dragStart, _dragStart));
                AddElement(_activeShape);
                break;

            case Tool.Ellipse:
                _activeShape = new Ellipse
                {
                    Stroke = _strokeBrush,
                    StrokeThickness = Thickness,
                    Fill = Brushes.Transparent,
                };
                PlaceShape(_activeShape, new Rect(_dragStart, _dragStart));
                AddElement(_activeShape);
                break;

            case Tool.Arrow:
                _activeShape = new Line
                {
                    Stroke = _strokeBrush,
                    StrokeThickness = Thickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    X1 = _dragStart.X,
                    Y1 = _dragStart.Y,
                    X2 = _dragStart.X,
                    Y2 = _dragStart.Y,
                };
                _activeArrowHeadA = NewArrowHead();
                _activeArrowHeadB = NewArrowHead();
                // The shaft and both heads form one undo entry, so a single Ctrl+Z removes the
                // whole arrow. The heads have no coordinates until the first mouse move runs
                // UpdateArrowHeads.
                AddElementGroup(_activeShape, _activeArrowHeadA, _activeArrowHeadB);
                break;

            case Tool.Text:
                // Text and Step are single-click tools, so the drag ends at once and the move and
                // up handlers return early.
                AddTextBox(_dragStart);
                _dragging = false;
                Overlay.ReleaseMouseCapture();
                break;

            case Tool.Step:
                AddStepBadge(_dragStart);
                _dragging = false;
                Overlay.ReleaseMouseCapture();
                break;

            // The marquee is added directly rather than through AddElement, so it gets no undo
            // entry. It is only a selection preview and is removed on mouse up.
            case Tool.Blur:
            case Tool.Pixelate:
                _activeMarquee = new Rectangle
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(0x4C, 0x9A, 0xFF)),
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    Fill = new SolidColorBrush(Color.FromArgb(0x33, 0x4C, 0x9A, 0xFF)),
                };
                PlaceShape(_activeMarquee, new Rect(_dragStart, _dragStart));
                Overlay.Children.Add(_activeMarquee);
                break;
        }
    }

    private void OnCanvasMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        var current = e.GetPosition(Overlay);

        if (_activePolyline is not null)
        {
            // Pen/highlighter: titik baru ditambah selama kursor bergerak melewati ambang kecil.
            var last = _activePolyline.Points[^1];
            // Points closer than 1.5 units to the previous one are skipped, which keeps slow
            // strokes from piling up near-duplicate points.
            if ((current - last).Length >= 1.5)
            {
                _activePolyline.Points.Add(current);
            }
            return;
        }

        // The arrow shaft is the only Line ever stored in _activeShape, so this branch handles the
        // Arrow tool.
        if (_activeShape is Line line)
        {
            line.X2 = current.X;
            line.Y2 = current.Y;
            UpdateArrowHeads(line);
            return;
        }

        // Normalising with Min and Abs lets a drag in any direction produce a non-negative size.
        // For example, start (100,50) and current (40,80) give x 40, y 50, width 60, height 30.
        var rect = new Rect(
            Math.Min(_dragStart.X, current.X), Math.Min(_dragStart.Y, current.Y),
            Math.Abs(current.X - _dragStart.X), Math.Abs(current.Y - _dragStart.Y));
        if (_activeShape is not null)
        {
            PlaceShape(_activeShape, rect);
        }
        else if (_activeMarquee is not null)
        {
            PlaceShape(_activeMarquee, rect);
        }
    }

    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }
        _dragging = false;
        if (Overlay.IsMouseCaptured)
        {
            Overlay.ReleaseMouseCapture();
        }

        if (_activeMarquee is not null)
        {
            // The marquee's canvas position and size are rounded to whole pixels. This works
            // because overlay units equal image pixels.
            var bounds = new PixelRect(
                (int)Math.Round(Canvas.GetLeft(_activeMarquee)), (int)Math.Round(Canvas.GetTop(_activeMarquee)),
                (int)Math.Round(_activeMarquee.Width), (int)Math.Round(_activeMarquee.Height));
            Overlay.Children.Remove(_activeMarquee);
            _activeMarquee = null;
            // Selections smaller than 4 pixels in either direction are ignored, so a plain click
            // with Blur or Pixelate changes nothing.
            if (bounds.Width >= 4 && bounds.Height >= 4)
            {
                ApplyPixelEffect(bounds);
            }
        }

        // Clearing the references ends the drag; the finished elements stay on the overlay.
        _activePolyline = null;
        _activeShape = null;
        _activeArrowHeadA = null;
        _activeArrowHeadB = null;
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // HasFlag also matches when other modifiers are held, so Ctrl+Shift+Z undoes too.
        if (e.Key == Key.Z && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            PerformUndo();
            e.Handled = true;
        }
        else if (e.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl+S writes straight back to the file the window was opened with, without a
            // dialog.
            Save(_sourcePath);
            e.Handled = true;
        }
    }

    private static void PlaceShape(Shape shape, Rect rect)
    {
        Canvas.SetLeft(shape, rect.X);
        Canvas.SetTop(shape, rect.Y);
        shape.Width = Math.Max(0, rect.Width);
        shape.Height = Math.Max(0, rect.Height);
    }

    private Line NewArrowHead() => new()
    {
        Stroke = _strokeBrush,
        StrokeThickness = Thickness,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
    };

    /// <summary>
    /// Each head is a line from the shaft tip running back along the shaft direction, rotated by
    /// plus or minus headSpread. Both heads are hidden while the shaft is shorter than 1 unit,
    /// where the angle is not meaningful.
    /// </summary>
    private void UpdateArrowHeads(Line line)
    {
        if (_activeArrowHeadA is null || _activeArrowHeadB is null)
        {
            return;
        }
        double dx = line.X2 - line.X1, dy = line.Y2 - line.Y1;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1)
        {
            _activeArrowHeadA.Visibility = _activeArrowHeadB.Visibility = Visibility.Collapsed;
            return;
        }

        _activeArrowHeadA.Visibility = _activeArrowHeadB.Visibility = Visibility.Visible;
        double angle = Math.Atan2(dy, dx);
        // The head is a quarter of the shaft, bounded by 10 and 10 + 3×thickness. For example,
        // length 200 at thickness 2 gives 50, clamped to 16; length 20 gives 5, raised to 10.
        double headLength = Math.Clamp(length * 0.25, 10, 10 + Thickness * 3);
        const double headSpread = Math.PI / 7; // sekitar 25 derajat
        _activeArrowHeadA.X1 = line.X2; _activeArrowHeadA.Y1 = line.Y2;
        _activeArrowHeadA.X2 = line.X2 - headLength * Math.Cos(angle - headSpread);
        _activeArrowHeadA.Y2 = line.Y2 - headLength * Math.Sin(angle - headSpread);
        _activeArrowHeadB.X1 = line.X2; _activeArrowHeadB.Y1 = line.Y2;
        _activeArrowHeadB.X2 = line.X2 - headLength * Math.Cos(angle + headSpread);
        _activeArrowHeadB.Y2 = line.Y2 - headLength * Math.Sin(angle + headSpread);
    }

    private void AddTextBox(Point position)
    {
        // The font grows with thickness with a minimum of 12; thickness 4 gives 20. The box stays
        // editable on the overlay, and Flatten renders whatever text it holds at that moment.
        var box = new TextBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = _strokeBrush,
            FontSize = Math.Max(12, Thickness * 5),
            FontWeight = FontWeights.SemiBold,
            MinWidth = 120,
            AcceptsReturn = true,
            CaretBrush = _strokeBrush,
            Text = string.Empty,
        };
        Canvas.SetLeft(box, position.X);
        Canvas.SetTop(box, position.Y);
        AddElement(box);
        // Focusing the new box lets typing go into it right away.
        box.Focus();
    }

    private void AddStepBadge(Point position)
    {
        _stepCounter++;
        double size = Math.Max(26, Thickness * 8);
        var badge = new Grid { Width = size, Height = size };
        badge.Children.Add(new Ellipse
        {
            Fill = _strokeBrush,
            Stroke = Brushes.White,
            StrokeThickness = Math.Max(1.5, Thickness / 3),
        });
        badge.Children.Add(new TextBlock
        {
            Text = _stepCounter.ToString(),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = size * 0.5,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // Offsetting by half the size centres the badge on the click point.
        Canvas.SetLeft(badge, position.X - size / 2);
        Canvas.SetTop(badge, position.Y - size / 2);
        // Undo decrements the counter only if it still equals this badge's number, so the next
        // badge reuses the freed number.
        int assigned = _stepCounter;
        // Added directly instead of through AddElement, because this badge's undo must also roll
        // back the step counter.
        Overlay.Children.Add(badge);
        _undo.Push(() =>
        {
            Overlay.Children.Remove(badge);
            if (_stepCounter == assigned)
            {
                _stepCounter--;
            }
        });
    }

    private void AddElement(UIElement element)
    {
        Overlay.Children.Add(element);
        _undo.Push(() => Overlay.Children.Remove(element));
    }

    private void AddElementGroup(params UIElement[] elements)
    {
        foreach (var element in elements)
        {
            Overlay.Children.Add(element);
        }
        _undo.Push(() =>
        {
            foreach (var element in elements)
            {
                Overlay.Children.Remove(element);
            }
        });
    }

    /// <summary>
    /// Clips the selection to the frame, backs up the original bytes, applies blur or pixelate in
    /// place in _frame, refreshes only that area on screen, and pushes an undo that writes the
    /// backup back.
    /// </summary>
    private void ApplyPixelEffect(PixelRect bounds)
    {
        var area = bounds.Intersect(new PixelRect(0, 0, _frame.Width, _frame.Height));
        if (area.IsEmpty)
        {
            return;
        }
        // Snapshot pra-efek untuk undo non-destruktif. Lebih simpel dari kompensasi berlapis
        // karena blur/pixelate berulang di area yang sama tidak komutatif.
        var backup = new byte[area.Width * 4 * area.Height];
        for (int row = 0; row < area.Height; row++)
        {
            Buffer.BlockCopy(_frame.Data, (area.Top + row) * _frame.Stride + area.Left * 4,
                backup, row * area.Width * 4, area.Width * 4);
        }

        if (_tool == Tool.Blur)
        {
            // The radius is the shorter side divided by 6, clamped to 3..24. A 60×120 area gives
            // 10; a 12×40 area gives 2, raised to 3.
            int radius = (int)Math.Clamp(Math.Min(area.Width, area.Height) / 6.0, 3, 24);
            PixelEffects.Blur(_frame, area, radius, 3);
        }
        else
        {
            // The tile size is the shorter side divided by 8, clamped to 4..32 and truncated by
            // the cast. A 60×120 area gives 7.5, which becomes 7.
            int tile = (int)Math.Clamp(Math.Min(area.Width, area.Height) / 8.0, 4, 32);
            PixelEffects.Pixelate(_frame, area, tile);
        }
        RefreshBitmap(area);

        // The closure captures area and backup, so undo restores exactly the clipped rectangle,
        // even after later edits elsewhere.
        _undo.Push(() =>
        {
            for (int row = 0; row < area.Height; row++)
            {
                Buffer.BlockCopy(backup, row * area.Width * 4,
                    _frame.Data, (area.Top + row) * _frame.Stride + area.Left * 4, area.Width * 4);
            }
            RefreshBitmap(area);
        });
        UpdateStatus(_tool == Tool.Blur ? "Area di-blur" : "Area di-pixelate");
    }

    private void PerformUndo()
    {
        if (_undo.Count == 0)
        {
            UpdateStatus("Tidak ada yang bisa dibatalkan");
            return;
        }
        // Pops the newest action and invokes it right away.
        _undo.Pop()();
        UpdateStatus("Dibatalkan");
    }

    // --- Zoom dan simpan --------------------------------------------------

    private void OnZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (CanvasScale is null)
        {
            return; // masa inisialisasi — slider berubah sebelum CanvasScale terhubung
        }
        CanvasScale.ScaleX = e.NewValue;
        CanvasScale.ScaleY = e.NewValue;
    }

    private void OnFit(object sender, RoutedEventArgs e) => FitToWindow();
    private void OnActualSize(object sender, RoutedEventArgs e) => ZoomSlider.Value = 1;

    private void FitToWindow()
    {
        // 48 units are kept as margin, with at least 100 per side. For example, a 1000×700
        // scroller and a 1920×1080 image give min(952/1920, 652/1080) ≈ 0.496.
        double viewportW = Math.Max(100, Scroller.ActualWidth - 48);
        double viewportH = Math.Max(100, Scroller.ActualHeight - 48);
        double fit = Math.Min(viewportW / _frame.Width, viewportH / _frame.Height);
        // Setting the slider value raises OnZoomChanged, which applies the scale.
        ZoomSlider.Value = Math.Clamp(fit, ZoomSlider.Minimum, ZoomSlider.Maximum);
    }

    /// <summary>
    /// Mengubah piksel dasar + markup jadi satu <see cref="FrameBuffer"/>. Markup dirender
    /// dengan premultiplied BGRA lalu di-flatten ke atas latar agar garis alpha (highlighter)
    /// tetap pudar, bukan dihitung sebagai opaque lagi.
    /// </summary>
    private FrameBuffer Flatten()
    {
        var drawingRect = new Rect(0, 0, _frame.Width, _frame.Height);
        // Rendering at the frame's size and 96 DPI gives one overlay pixel per image pixel.
        var overlay = new RenderTargetBitmap(_frame.Width, _frame.Height, 96, 96, PixelFormats.Pbgra32);
        overlay.Render(Overlay);

        // The base bitmap is drawn first and the overlay on top, and the result is rendered into a
        // new bitmap. _frame itself is not modified, so markup stays separate and editable after
        // saving.
        var visual = new DrawingVisual();
        using (var drawingContext = visual.RenderOpen())
        {
            drawingContext.DrawImage(_bitmap, drawingRect);
            drawingContext.DrawImage(overlay, drawingRect);
        }

        var combined = new RenderTargetBitmap(_frame.Width, _frame.Height, 96, 96, PixelFormats.Pbgra32);
        combined.Render(visual);
        return WpfImaging.ToFrameBuffer(combined);
    }

    private void OnUndo(object sender, RoutedEventArgs e) => PerformUndo();

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // The flattened image is copied, so the clipboard gets the base image with all markup
        // drawn on it.
        WpfImaging.SaveToClipboard(Flatten());
        UpdateStatus("Disalin ke clipboard");
    }

    private void OnSave(object sender, RoutedEventArgs e) => Save(_sourcePath);

    private void OnSaveAs(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the source file's folder with its file name pre-filled.
        var dialog = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg;*.jpeg",
            FileName = System.IO.Path.GetFileName(_sourcePath),
            InitialDirectory = System.IO.Path.GetDirectoryName(_sourcePath),
        };
        if (dialog.ShowDialog(this) == true)
        {
            Save(dialog.FileName);
        }
    }

    private void Save(string path)
    {
        try
        {
            var flattened = Flatten();
            // Only a .png extension, in any case, selects PNG; any other extension, or none, is
            // encoded as JPEG.
            var format = System.IO.Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)
                ? ImageFormat.Png : ImageFormat.Jpeg;
            // JPEG quality and the background-flattening option are taken from the output settings
            // and passed to the encoder.
            ImageEncoder.Save(flattened, path, format, _settings.Output.JpegQuality, _settings.Output.FlattenBackground);
            UpdateStatus("Tersimpan: " + path);
        }
        catch (Exception ex)
        {
            // Any exception from flattening or encoding is shown in the status bar, and the window
            // stays open.
            UpdateStatus("Gagal menyimpan: " + ex.Message);
        }
    }

    private void UpdateStatus(string message) => StatusText.Text = message;
}
