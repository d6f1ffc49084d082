using System.Runtime.InteropServices;
using ScreenCraft.Core.Interop;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;

namespace ScreenCraft.Core.Composition;

/// <summary>
/// Draws the recording effects in place on each paced frame, in this order: zoom-follow, webcam
/// PiP, cursor highlight, click ripples, annotation overlay, watermark, and last the shape mask.
/// Cursor and click positions arrive in desktop pixels and are moved into the frame by
/// subtracting the origin provider's point.
/// </summary>
/// <remarks>
/// Highlight and ripple colours are read as straight (not premultiplied) BGRA: the defaults, such
/// as 0x50FFD040 "oranye ~30%", have colour channels above their alpha.
/// </remarks>
public sealed class FrameCompositor : IDisposable
{
    private const int WatermarkMargin = 16;
    private const float RippleRingWidth = 4f;

    private readonly RecordingOptions _options;
    private readonly MaskRle? _mask;
    private readonly MaskMode _maskMode;
    private readonly Func<PixelPoint> _originProvider;
    private readonly object _cameraLock = new();
    private readonly object _rippleLock = new();
    private readonly List<Ripple> _ripples = [];
    private uint[]? _camera;
    private int _cameraWidth;
    private int _cameraHeight;

    // Zoom view of the frame being composed: frame pixel = (unzoomed pixel - view corner) * scale.
    private float _viewLeft;
    private float _viewTop;
    private float _viewScale = 1f;
    private float _focusX;
    private float _focusY;
    private TimeSpan? _lastZoomTime;
    private uint[]? _zoomSource;
    private int[]? _zoomColumns;

    public FrameCompositor(RecordingOptions options, MaskRle? mask, MaskMode maskMode, Func<PixelPoint> originProvider)
    {
        _options = options;
        _mask = mask;
        _maskMode = maskMode;
        _originProvider = originProvider;
    }

    public void Compose(FrameBuffer frame, TimeSpan timestamp)
    {
        var cursorOptions = _options.Cursor;
        var pixels = MemoryMarshal.Cast<byte, uint>(frame.Data.AsSpan(0, frame.ByteLength));
        PixelPoint? origin = null;

        // GetCursorPos is only called when an effect needs it, which also keeps it off Linux tests.
        (float X, float Y)? cursor = null;
        if ((cursorOptions.Highlight || cursorOptions.ZoomFollow) && NativeMethods.GetCursorPos(out var point))
        {
            origin ??= _originProvider();
            cursor = (point.X - origin.Value.X, point.Y - origin.Value.Y);
        }

        _viewLeft = 0;
        _viewTop = 0;
        _viewScale = 1f;
        if (cursorOptions.ZoomFollow && cursor is { } zoomCursor)
        {
            ApplyZoom(frame, pixels, zoomCursor.X, zoomCursor.Y, timestamp);
        }

        if (_options.Webcam.Enabled)
        {
            DrawWebcam(frame, pixels);
        }

        if (cursorOptions.Highlight && cursor is { } highlight)
        {
            var (x, y) = ToView(highlight.X, highlight.Y);
            DrawRing(frame, pixels, x, y, 0, cursorOptions.HighlightRadius, cursorOptions.HighlightColor, 1f);
        }

        lock (_rippleLock)
        {
            DropExpiredRipples(timestamp);
            if (_ripples.Count > 0)
            {
                origin ??= _originProvider();
                DrawRipples(frame, pixels, origin.Value, timestamp);
            }
        }

        if (_options.Overlay is { } overlay)
        {
            DrawImage(frame, pixels, overlay, 0, 0);
        }

        if (_options.Watermark is { } watermark)
        {
            DrawImage(frame, pixels, watermark,
                frame.Width - WatermarkMargin - watermark.Width,
                frame.Height - WatermarkMargin - watermark.Height);
        }

        _mask?.Apply(frame, _maskMode, _options.Output.FlattenBackground);
    }

    /// <summary>Copies the frame, because the webcam reuses its array for the next one.</summary>
    public void SetWebcamFrame(byte[] pixels, int width, int height, int stride)
    {
        lock (_cameraLock)
        {
            if (_camera is null || _camera.Length != width * height)
            {
                _camera = new uint[width * height];
            }
            _cameraWidth = width;
            _cameraHeight = height;
            var target = MemoryMarshal.AsBytes(_camera.AsSpan());
            int rowBytes = width * 4;
            for (int y = 0; y < height; y++)
            {
                pixels.AsSpan(y * stride, rowBytes).CopyTo(target.Slice(y * rowBytes, rowBytes));
            }
        }
    }

    /// <summary>Ignored when ClickRipple is off; elapsed is the recording clock at the click.</summary>
    public void OnClick(PixelPoint position, MouseButtonKind button, TimeSpan elapsed)
    {
        if (!_options.Cursor.ClickRipple) return;
        uint color = button == MouseButtonKind.Right ? _options.Cursor.RippleRightColor : _options.Cursor.RippleLeftColor;
        lock (_rippleLock)
        {
            _ripples.Add(new Ripple(position, color, elapsed));
        }
    }

    public void Dispose()
    {
        lock (_cameraLock)
        {
            _camera = null;
        }
        lock (_rippleLock)
        {
            _ripples.Clear();
        }
        _zoomSource = null;
    }

    /// <summary>
    /// The view crops ZoomFactor times around a focus that trails the cursor with an exponential
    /// ease, so it glides instead of jumping; the zoom itself eases in from 1x at the recording's
    /// start. The crop is clamped inside the frame and scaled back up bilinearly.
    /// </summary>
    private void ApplyZoom(FrameBuffer frame, Span<uint> pixels, float cursorX, float cursorY, TimeSpan timestamp)
    {
        double ease = _options.Cursor.ZoomEase.TotalSeconds;
        if (_lastZoomTime is { } last && ease > 0)
        {
            float follow = (float)(1 - Math.Exp(-(timestamp - last).TotalSeconds / ease));
            _focusX += (cursorX - _focusX) * follow;
            _focusY += (cursorY - _focusY) * follow;
        }
        else
        {
            _focusX = cursorX;
            _focusY = cursorY;
        }
        _lastZoomTime = timestamp;

        double progress = ease > 0 ? Math.Clamp(timestamp.TotalSeconds / ease, 0, 1) : 1;
        double smooth = progress * progress * (3 - 2 * progress);
        float scale = (float)(1 + (Math.Max(1, _options.Cursor.ZoomFactor) - 1) * smooth);
        if (scale <= 1f) return;

        int width = frame.Width;
        int height = frame.Height;
        float viewWidth = width / scale;
        float viewHeight = height / scale;
        _viewScale = scale;
        _viewLeft = Math.Clamp(_focusX - viewWidth / 2, 0, width - viewWidth);
        _viewTop = Math.Clamp(_focusY - viewHeight / 2, 0, height - viewHeight);

        if (_zoomSource is null || _zoomSource.Length < pixels.Length) _zoomSource = new uint[pixels.Length];
        pixels.CopyTo(_zoomSource);
        // Column lookups are shared by every row, so the per-pixel work is just the two lerps.
        if (_zoomColumns is null || _zoomColumns.Length != width * 3) _zoomColumns = new int[width * 3];
        for (int x = 0; x < width; x++)
        {
            int sourceX = ToFixed(_viewLeft + (x + 0.5f) / scale - 0.5f);
            _zoomColumns[x * 3] = Math.Clamp(sourceX >> 8, 0, width - 1);
            _zoomColumns[x * 3 + 1] = Math.Min((sourceX >> 8) + 1, width - 1);
            _zoomColumns[x * 3 + 2] = sourceX & 0xFF;
        }

        for (int y = 0; y < height; y++)
        {
            int sourceY = ToFixed(_viewTop + (y + 0.5f) / scale - 0.5f);
            var upper = _zoomSource.AsSpan(Math.Clamp(sourceY >> 8, 0, height - 1) * width, width);
            var lower = _zoomSource.AsSpan(Math.Min((sourceY >> 8) + 1, height - 1) * width, width);
            int weight = sourceY & 0xFF;
            var row = pixels.Slice(y * width, width);
            for (int x = 0; x < width; x++)
            {
                int x0 = _zoomColumns[x * 3];
                int x1 = _zoomColumns[x * 3 + 1];
                int fx = _zoomColumns[x * 3 + 2];
                row[x] = Lerp(Lerp(upper[x0], upper[x1], fx), Lerp(lower[x0], lower[x1], fx), weight);
            }
        }
    }

    /// <summary>
    /// Lays the PiP out like the app's preview: width is SizeRatio of the frame width (clamped to
    /// 5-50 %), a circle is as tall as wide, other shapes take the camera's aspect; it sits Margin
    /// from the chosen corner, or with its top-left at CustomPosition. The camera is cropped
    /// centrally to the PiP's aspect, and the border is drawn inside the shape's edge.
    /// </summary>
    private void DrawWebcam(FrameBuffer frame, Span<uint> pixels)
    {
        lock (_cameraLock)
        {
            if (_camera is null) return;
            var webcam = _options.Webcam;

            int pipWidth = Math.Max(1, (int)Math.Round(frame.Width * Math.Clamp(webcam.SizeRatio, 0.05, 0.5)));
            int pipHeight = webcam.Shape == PipShape.Circle
                ? pipWidth
                : Math.Max(1, (int)Math.Round((double)pipWidth * _cameraHeight / _cameraWidth));
            int margin = Math.Max(0, webcam.Margin);
            int left = webcam.Corner switch
            {
                PipCorner.Custom => webcam.CustomPosition.X,
                PipCorner.TopLeft or PipCorner.BottomLeft => margin,
                _ => frame.Width - margin - pipWidth,
            };
            int top = webcam.Corner switch
            {
                PipCorner.Custom => webcam.CustomPosition.Y,
                PipCorner.TopLeft or PipCorner.TopRight => margin,
                _ => frame.Height - margin - pipHeight,
            };
            float halfWidth = pipWidth / 2f;
            float halfHeight = pipHeight / 2f;
            float radius = webcam.Shape switch
            {
                PipShape.Circle => halfWidth,
                PipShape.Rounded => Math.Clamp(webcam.CornerRadius, 0, Math.Min(halfWidth, halfHeight)),
                _ => 0f,
            };
            float border = Math.Max(0, webcam.BorderThickness);
            uint borderColor = webcam.BorderColor;
            float borderAlpha = (borderColor >> 24) / 255f;

            float sourceScale = Math.Min((float)_cameraWidth / pipWidth, (float)_cameraHeight / pipHeight);
            float cropLeft = (_cameraWidth - pipWidth * sourceScale) / 2;
            float cropTop = (_cameraHeight - pipHeight * sourceScale) / 2;

            var visible = new PixelRect(left, top, pipWidth, pipHeight).Intersect(new PixelRect(0, 0, frame.Width, frame.Height));
            for (int y = visible.Top; y < visible.Bottom; y++)
            {
                float localY = y - top + 0.5f;
                int sourceY = ToFixed(cropTop + localY * sourceScale - 0.5f);
                for (int x = visible.Left; x < visible.Right; x++)
                {
                    float localX = x - left + 0.5f;
                    float distance = RoundedBoxDistance(localX - halfWidth, localY - halfHeight, halfWidth, halfHeight, radius);
                    float outer = Coverage(distance);
                    if (outer <= 0) continue;
                    float inner = Coverage(distance + border);

                    float sampleX = webcam.Mirror ? pipWidth - localX : localX;
                    uint camera = Bilinear(_camera, _cameraWidth, _cameraWidth, _cameraHeight,
                        ToFixed(cropLeft + sampleX * sourceScale - 0.5f), sourceY);
                    // The camera fills the inner shape and the border the ring around it; both are
                    // weighted by edge coverage so the outline stays antialiased.
                    float ring = (outer - inner) * borderAlpha;
                    ref uint target = ref pixels[y * frame.Width + x];
                    target = Over(target,
                        inner * Channel(camera, 0) + ring * Channel(borderColor, 0),
                        inner * Channel(camera, 8) + ring * Channel(borderColor, 8),
                        inner * Channel(camera, 16) + ring * Channel(borderColor, 16),
                        inner + ring);
                }
            }
        }
    }

    /// <summary>
    /// Each ripple is a ring growing to RippleMaxRadius with an ease-out and fading linearly over
    /// RippleDuration. Must be called under _rippleLock.
    /// </summary>
    private void DrawRipples(FrameBuffer frame, Span<uint> pixels, PixelPoint origin, TimeSpan timestamp)
    {
        var cursorOptions = _options.Cursor;
        foreach (var ripple in _ripples)
        {
            // A click stamped after this frame's tick shows at its start rather than being skipped.
            float progress = (float)Math.Clamp((timestamp - ripple.Start) / cursorOptions.RippleDuration, 0, 1);
            float radius = cursorOptions.RippleMaxRadius * (1 - (1 - progress) * (1 - progress));
            var (x, y) = ToView(ripple.Position.X - origin.X, ripple.Position.Y - origin.Y);
            DrawRing(frame, pixels, x, y, radius - RippleRingWidth / 2, radius + RippleRingWidth / 2, ripple.Color, 1 - progress);
        }
    }

    private void DropExpiredRipples(TimeSpan timestamp)
    {
        for (int i = _ripples.Count - 1; i >= 0; i--)
        {
            if (timestamp - _ripples[i].Start >= _options.Cursor.RippleDuration) _ripples.RemoveAt(i);
        }
    }

    /// <summary>
    /// Fills the antialiased annulus between the radii (a disc when innerRadius is not positive)
    /// with a straight-alpha colour scaled by opacity; only the ring's bounding box is visited.
    /// </summary>
    private static void DrawRing(FrameBuffer frame, Span<uint> pixels, float centerX, float centerY,
        float innerRadius, float outerRadius, uint color, float opacity)
    {
        int reach = (int)MathF.Ceiling(outerRadius) + 1;
        var bounds = PixelRect.FromLtrb(
            (int)MathF.Floor(centerX) - reach, (int)MathF.Floor(centerY) - reach,
            (int)MathF.Floor(centerX) + reach + 1, (int)MathF.Floor(centerY) + reach + 1);
        var visible = bounds.Intersect(new PixelRect(0, 0, frame.Width, frame.Height));
        float alpha = (color >> 24) / 255f * opacity;
        for (int y = visible.Top; y < visible.Bottom; y++)
        {
            float dy = y + 0.5f - centerY;
            for (int x = visible.Left; x < visible.Right; x++)
            {
                float dx = x + 0.5f - centerX;
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                float coverage = Coverage(distance - outerRadius);
                if (innerRadius > 0) coverage *= Coverage(innerRadius - distance);
                if (coverage <= 0) continue;

                float a = alpha * coverage;
                ref uint target = ref pixels[y * frame.Width + x];
                target = Over(target, Channel(color, 0) * a, Channel(color, 8) * a, Channel(color, 16) * a, a);
            }
        }
    }

    /// <summary>Premultiplied "over" of an image whose top-left lands at left, top; clipped to the frame.</summary>
    private static void DrawImage(FrameBuffer frame, Span<uint> pixels, OverlayImage image, int left, int top)
    {
        var source = MemoryMarshal.Cast<byte, uint>(image.PremultipliedBgra.AsSpan());
        var visible = new PixelRect(left, top, image.Width, image.Height).Intersect(new PixelRect(0, 0, frame.Width, frame.Height));
        for (int y = visible.Top; y < visible.Bottom; y++)
        {
            int sourceRow = (y - top) * image.Width - left;
            int targetRow = y * frame.Width;
            for (int x = visible.Left; x < visible.Right; x++)
            {
                uint s = source[sourceRow + x];
                uint a = s >> 24;
                if (a == 0) continue;
                ref uint target = ref pixels[targetRow + x];
                if (a == 255)
                {
                    target = s;
                    continue;
                }
                uint keep = 255 - a;
                uint result = 0;
                for (int shift = 0; shift < 32; shift += 8)
                {
                    uint blended = ((s >> shift) & 0xFF) + ((((target >> shift) & 0xFF) * keep + 127) / 255);
                    result |= Math.Min(blended, 255u) << shift;
                }
                target = result;
            }
        }
    }

    private (float X, float Y) ToView(float x, float y) => ((x - _viewLeft) * _viewScale, (y - _viewTop) * _viewScale);

    /// <summary>
    /// Samples BGRA at a 24.8 fixed-point position, clamping to the edge pixels.
    /// </summary>
    private static uint Bilinear(ReadOnlySpan<uint> source, int stride, int width, int height, int x256, int y256)
    {
        int x0 = Math.Clamp(x256 >> 8, 0, width - 1);
        int x1 = Math.Clamp((x256 >> 8) + 1, 0, width - 1);
        int y0 = Math.Clamp(y256 >> 8, 0, height - 1);
        int y1 = Math.Clamp((y256 >> 8) + 1, 0, height - 1);
        int fx = x256 & 0xFF;
        int fy = y256 & 0xFF;
        return Lerp(
            Lerp(source[y0 * stride + x0], source[y0 * stride + x1], fx),
            Lerp(source[y1 * stride + x0], source[y1 * stride + x1], fx),
            fy);
    }

    /// <summary>
    /// Blends two BGRA pixels with weight 0-256, two channels per multiply: each 16-bit lane holds
    /// at most 255 * 256, so the lanes never carry into each other.
    /// </summary>
    private static uint Lerp(uint a, uint b, int weight)
    {
        const uint Lanes = 0x00FF00FFu;
        uint keep = (uint)(256 - weight);
        uint take = (uint)weight;
        uint blueRed = (((a & Lanes) * keep + (b & Lanes) * take) >> 8) & Lanes;
        uint greenAlpha = ((((a >> 8) & Lanes) * keep + ((b >> 8) & Lanes) * take) >> 8) & Lanes;
        return blueRed | (greenAlpha << 8);
    }

    /// <summary>Premultiplied "over" with a source given as channels 0-255 already multiplied by alpha 0-1.</summary>
    private static uint Over(uint target, float blue, float green, float red, float alpha)
    {
        float keep = 1 - alpha;
        return Pack(blue + Channel(target, 0) * keep, 0)
               | Pack(green + Channel(target, 8) * keep, 8)
               | Pack(red + Channel(target, 16) * keep, 16)
               | Pack(alpha * 255 + Channel(target, 24) * keep, 24);
    }

    private static float Channel(uint pixel, int shift) => (pixel >> shift) & 0xFF;

    private static uint Pack(float value, int shift) => (uint)Math.Min(255, (int)(value + 0.5f)) << shift;

    private static int ToFixed(float value) => (int)MathF.Round(value * 256);

    /// <summary>Share of a pixel covered by a shape, from the signed distance of its centre to the edge.</summary>
    private static float Coverage(float distance) => Math.Clamp(0.5f - distance, 0, 1);

    /// <summary>Signed distance to a rounded rectangle centred at 0,0; radius 0 gives sharp corners.</summary>
    private static float RoundedBoxDistance(float x, float y, float halfWidth, float halfHeight, float radius)
    {
        float qx = MathF.Abs(x) - halfWidth + radius;
        float qy = MathF.Abs(y) - halfHeight + radius;
        float outside = MathF.Sqrt(MathF.Max(qx, 0) * MathF.Max(qx, 0) + MathF.Max(qy, 0) * MathF.Max(qy, 0));
        return outside + MathF.Min(MathF.Max(qx, qy), 0) - radius;
    }

    private readonly record struct Ripple(PixelPoint Position, uint Color, TimeSpan Start);
}
