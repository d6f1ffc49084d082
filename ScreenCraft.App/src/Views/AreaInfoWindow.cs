using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ScreenCraft.App.Services;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;

namespace ScreenCraft.App.Views;

/// <summary>
/// Floating info panel for the selected/recorded area. Typing a new size
/// asks the host to resize the area via the SizeApplied event.
/// </summary>
public partial class AreaInfoWindow : Window
{
    private PixelRect _shapeBounds;
    private MonitorInfo? _monitor;
    private PixelRect _lastPlacement;
    private AnnotationTool _tool = AnnotationTool.None;
    private bool _boxFilled;
    /// <summary>Field editing is locked while recording the area.</summary>
    private bool _editable = true;
    /// <summary>Last-used size per tool.</summary>
    private double _textSize = 28;
    private double _arrowSize = 6;
    private double _boxSize = 4;
    private bool _syncingSlider;

    // Dragging the panel opts it out of auto-placement; ResetPosition
    // clears it so the next drag starts clean.
    private bool _movedByUser;

    public event Action<int, int>? SizeApplied;
    public event Action? DismissRequested;
    public event Action<AnnotationTool>? ToolChanged;
    public event Action<double>? AnnotationSizeChanged;
    public event Action<bool>? BoxFilledChanged;
    public event Action<Color>? ColorChanged;
    /// <summary>Loads the chosen PNG in the host; true if it was loaded.</summary>
    public Func<string, bool>? MaskLoader { get; set; }
    public event Action? MaskClearRequested;

    public event Action<bool>? HideFrameChanged;

    public bool HideFrameInCapture
    {
        get => HideFrameCheck.IsChecked == true;
        set => HideFrameCheck.IsChecked = value;
    }
    public event Action? UndoRequested;
    public event Action? ClearRequested;

    public AreaInfoWindow()
    {
        InitializeComponent();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowPlacement.ExcludeFromCapture(this);
    }

    public void SetShape(CaptureShape shape, MonitorInfo monitor, bool editable)
    {
        _shapeBounds = shape.Bounds;
        _monitor = monitor;

        // Freeform shapes have no typed size, so the size boxes stay read-only for them even when
        // the tools are editable.
        _editable = editable && shape.Kind != ShapeKind.Freeform;

        string kind = shape.Kind switch
        {
            ShapeKind.Rectangle => "Kotak rounded",
            ShapeKind.Ellipse => "Elips / bulat",
            ShapeKind.Freeform => "Bentuk bebas",
            _ => "Area",
        };
        SetText(KindText, kind);
        SetText(PositionText, $"X {shape.Bounds.Left}  Y {shape.Bounds.Top}");

        // Don't clobber a value the user is mid-typing
        if (!WidthBox.IsKeyboardFocused)
            SetText(WidthBox, shape.Bounds.Width.ToString());
        if (!HeightBox.IsKeyboardFocused)
            SetText(HeightBox, shape.Bounds.Height.ToString());

        // The tool panel follows the raw flag, not _editable, so annotation tools stay usable on
        // freehand shapes. When locked, any active tool is dropped so the host stops taking input
        // for it.
        ToolPanel.IsEnabled = editable;
        if (!editable && _tool != AnnotationTool.None)
            SelectTool(AnnotationTool.None);
        WidthBox.IsReadOnly = HeightBox.IsReadOnly = !_editable;
        WidthBox.ToolTip = HeightBox.ToolTip = _editable
            ? "Ketik ukuran baru lalu tekan Enter"
            : shape.Kind == ShapeKind.Freeform
                ? "Ukuran bentuk bebas tidak bisa diketik; gambar ulang areanya"
                : "Ukuran tidak bisa diubah saat merekam";

        Place();
    }

    /// <summary>Write only when needed - Place() runs on every resize tick.</summary>
    private static void SetText(System.Windows.Controls.TextBlock block, string text)
    {
        if (block.Text != text)
            block.Text = text;
    }

    private static void SetText(System.Windows.Controls.TextBox box, string text)
    {
        if (box.Text != text)
            box.Text = text;
    }

    private void Place()
    {
        if (_monitor is null)
            return;

        // Work in pixels: the panel has a real size now, and the shape
        // bounds are physical. Measure for the size, position in pixels.
        double scale = WindowPlacement.ScaleOf(_monitor);

        // DesiredSize is in device-independent units, so it is multiplied by the monitor scale and
        // rounded up. Example: 236.4 DIP at 1.25 gives 296 px.
        Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        int width = (int)Math.Ceiling(DesiredSize.Width * scale);
        int height = (int)Math.Ceiling(DesiredSize.Height * scale);

        PixelRect workArea = _monitor.WorkArea;

        // Right of the selection's top, 14px gap; flip left, else clamp in
        int gap = (int)(14 * scale);
        // Vertical placement starts level with the selection's top edge and is clamped into the
        // work area further down.
        int top = _shapeBounds.Top;
        int proposed = _shapeBounds.Right + gap;
        // If the panel would spill past the work area's right edge, it tries the left side of the
        // selection. If that spills too, it sits against the right edge, one gap inside. Example
        // at scale 1.5: gap is 21px, so a 300px panel beside a selection ending at x=1700 on a
        // 1920-wide work area is flipped.
        if (proposed + width > workArea.Right)
        {
            proposed = _shapeBounds.Left - width - gap;
            if (proposed < workArea.Left)
                proposed = workArea.Right - width - gap;
        }
        // Math.Max keeps the upper bound at least workArea.Top, so Clamp never sees min > max when
        // the panel is taller than the work area. In that case it pins to the top.
        top = Math.Clamp(top, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - height));

        var rect = new PixelRect(proposed, top, width, height);
        // The position is computed before this check but never applied once the user has dragged
        // the panel. Only ResetPosition clears the flag.
        if (_movedByUser) return;
        if (rect == _lastPlacement) return; // avoid constant moving during area adjustments
        _lastPlacement = rect;

        WindowPlacement.SetPhysicalBounds(this, rect);
    }

    private void OnBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        Apply();
        // Focus is cleared so the box stops counting as keyboard-focused. SetShape can then write
        // the host's resized values back into it.
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void OnBoxLostFocus(object sender, RoutedEventArgs e) => Apply();

    private void Apply()
    {
        // Apply also runs on LostFocus, so read-only boxes must not raise SizeApplied.
        if (!_editable) return;

        bool widthOk = int.TryParse(WidthBox.Text.Trim(), out int width);
        bool heightOk = int.TryParse(HeightBox.Text.Trim(), out int height);

        // A box that is empty or non-numeric restores both boxes to the current bounds, not just
        // the bad one.
        if (!widthOk || !heightOk)
        {
            // Revert unparsable input to the current size
            SetText(WidthBox, _shapeBounds.Width.ToString());
            SetText(HeightBox, _shapeBounds.Height.ToString());
            return;
        }

        // An unchanged size raises nothing. This matters because Enter calls Apply and then clears
        // focus, which triggers LostFocus and calls Apply a second time.
        if (width == _shapeBounds.Width && height == _shapeBounds.Height)
            return;

        // The bounds are not changed here. The new size shows only once the host calls SetShape
        // with resized bounds.
        SizeApplied?.Invoke(width, height);
    }

    /// <summary>
    /// Drag the panel to a free spot (title bar or margin only — the
    /// inputs and buttons keep their clicks). The first drag ends
    /// auto-placement; ResetPosition resets it.
    /// </summary>
    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        // The themed ToggleButtons and slider Thumb have their own
        // drag-aware handling; only empty header/body space drags the
        // panel (mid-drag slider and swatch drags must not move it).
        if (e.OriginalSource is System.Windows.Controls.TextBox
            || e.OriginalSource is System.Windows.Controls.Primitives.Thumb)
            return;

        // The flag is set before DragMove, so a drag that throws still leaves the panel out of
        // auto-placement.
        _movedByUser = true;
        try { DragMove(); }
        catch { /* ignore: button released before the move began */ }
    }

    public void ResetPosition()
    {
        _movedByUser = false;
        // Clearing the last placement forces Place to apply the rect even if it matches the
        // previous one.
        _lastPlacement = default;
        Place();
    }

    private void OnTextToolClick(object sender, RoutedEventArgs e)
        => SelectTool(TextToolButton.IsChecked == true ? AnnotationTool.Text : AnnotationTool.None);

    private void OnArrowToolClick(object sender, RoutedEventArgs e)
        => SelectTool(ArrowToolButton.IsChecked == true ? AnnotationTool.Arrow : AnnotationTool.None);

    private void SelectTool(AnnotationTool tool)
    {
        _tool = tool;
        TextToolButton.IsChecked = tool == AnnotationTool.Text;
        ArrowToolButton.IsChecked = tool == AnnotationTool.Arrow;
        BoxToolButton.IsChecked = tool == AnnotationTool.Box;
        MaskMoveButton.IsChecked = tool == AnnotationTool.Image;
        BoxModePanel.Visibility = tool == AnnotationTool.Box ? Visibility.Visible : Visibility.Collapsed;
        ToolChanged?.Invoke(tool);

        // The slider belongs to the selected tool; its range and value
        // differ per tool, so swap both without firing a size change.
        _syncingSlider = true;
        try
        {
            switch (tool)
            {
                case AnnotationTool.Text:
                    // Each tool's range must contain its stored size, or the slider clamps it. The
                    // defaults 28, 6 and 4 fall inside these ranges.
                    SizeSlider.Minimum = 10;
                    SizeSlider.Maximum = 160;
                    SizeSlider.Value = _textSize;
                    SizeLabel.Text = "Ukuran teks";
                    break;
                case AnnotationTool.Arrow:
                    SizeSlider.Minimum = 2;
                    SizeSlider.Maximum = 30;
                    SizeSlider.Value = _arrowSize;
                    SizeLabel.Text = "Tebal panah";
                    break;
                case AnnotationTool.Box:
                    SizeSlider.Minimum = 2;
                    SizeSlider.Maximum = 30;
                    SizeSlider.Value = _boxSize;
                    SizeLabel.Text = "Tebal garis";
                    break;
                // None and Image keep the previous range and value. UpdateSizeEnabled then
                // disables the slider and blanks its label.
                default:
                    SizeLabel.Text = "Ukuran";
                    break;
            }
        }
        finally
        {
            _syncingSlider = false;
        }
        // OnSizeChanged ignored the swap, so refresh the slider's
        // enabled state and value label here.
        UpdateSizeEnabled();
        // Switching tools reapplies that tool's size to placed marks.
        if (tool != AnnotationTool.None)
            AnnotationSizeChanged?.Invoke(SizeSlider.Value);
    }

    private void OnSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingSlider || _tool == AnnotationTool.None) return;

        // The value is rounded so stored sizes and the "px" label stay whole numbers while the
        // thumb moves freely.
        double value = Math.Round(e.NewValue);
        if (_tool == AnnotationTool.Text) _textSize = value;
        else if (_tool == AnnotationTool.Arrow) _arrowSize = value;
        else _boxSize = value; // Box

        SizeValue.Text = $"{(int)value} px";
        AnnotationSizeChanged?.Invoke(value);
    }

    private void OnBoxToolClick(object sender, RoutedEventArgs e)
        => SelectTool(BoxToolButton.IsChecked == true ? AnnotationTool.Box : AnnotationTool.None);

    private void OnBoxModeChanged(object sender, RoutedEventArgs e)
    {
        // The outline radio is checked in XAML and raises Checked during InitializeComponent,
        // before the host can subscribe.
        if (!IsLoaded) return; // RadioButtons fire Checked before the window is loaded
        _boxFilled = BoxFillRadio.IsChecked == true;
        BoxFilledChanged?.Invoke(_boxFilled);
        UpdateSizeEnabled();
    }

    private void UpdateSizeEnabled()
    {
        // A filled box is a flat block: the slider would resize nothing
        // and read like a live control, so disable it.
        bool usesSize = _tool != AnnotationTool.None
                        && _tool != AnnotationTool.Image
                        && !(_tool == AnnotationTool.Box && _boxFilled);
        SizeSlider.IsEnabled = usesSize;
        SizeValue.Text = usesSize ? $"{(int)SizeSlider.Value} px" : "";
    }

    private void OnSwatchClick(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Primitives.ToggleButton clicked)
            return;

        // The swatches act as one exclusive group: the clicked one is checked and its siblings
        // cleared. Clicking the checked swatch again re-checks it.
        foreach (var child in ((System.Windows.Controls.Panel)clicked.Parent).Children)
        {
            if (child is System.Windows.Controls.Primitives.ToggleButton swatch)
                swatch.IsChecked = ReferenceEquals(swatch, clicked);
        }

        // Each swatch's Tag holds its colour string. A Tag that does not convert to a Color raises
        // no event.
        if (ColorConverter.ConvertFromString((string)clicked.Tag) is Color color)
            ColorChanged?.Invoke(color);
    }

    private void OnPickMask(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pilih PNG untuk masking",
            Filter = "Gambar PNG (*.png)|*.png",
        };
        // Switching to the move tool happens only when the host reports the PNG as loaded. A
        // cancelled dialog or a missing loader changes nothing.
        if (dlg.ShowDialog(this) == true && (MaskLoader?.Invoke(dlg.FileName) ?? false))
            SelectTool(AnnotationTool.Image);
    }

    private void OnMaskToolClick(object sender, RoutedEventArgs e)
        => SelectTool(MaskMoveButton.IsChecked == true ? AnnotationTool.Image : AnnotationTool.None);

    private void OnClearMask(object sender, RoutedEventArgs e)
    {
        // The clear request is raised first. The move tool is dropped only if it was active, so
        // other tools stay selected.
        MaskClearRequested?.Invoke();
        if (_tool == AnnotationTool.Image)
            SelectTool(AnnotationTool.None);
    }

    private void OnHideFrameClick(object sender, RoutedEventArgs e)
        => HideFrameChanged?.Invoke(HideFrameCheck.IsChecked == true);

    private void OnUndoClick(object sender, RoutedEventArgs e) => UndoRequested?.Invoke();
    private void OnClearClick(object sender, RoutedEventArgs e) => ClearRequested?.Invoke();

    private void OnCloseClick(object sender, RoutedEventArgs e) => DismissRequested?.Invoke();
}
