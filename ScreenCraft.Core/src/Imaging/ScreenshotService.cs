using System.Diagnostics;
using ScreenCraft.Core.Capture;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;

namespace ScreenCraft.Core.Imaging;

/// <summary>Tangkapan satu frame dari target, di luar sesi rekaman.</summary>
public static class ScreenshotService
{
    /// <summary>
    /// Opens a short-lived capture of the target and returns its first frame, or throws
    /// <see cref="TimeoutException"/> when none arrives within <paramref name="timeout"/>.
    /// </summary>
    public static FrameBuffer Capture(RecordingOptions options, bool hideCursor, TimeSpan timeout)
    {
        var captureOptions = hideCursor && options.Cursor.ShowCursor ? WithoutCursor(options) : options;
        // Declared in this order so the session is disposed before the device it runs on.
        using var d3d = new D3DDevice();
        using var session = WgcCaptureSession.Create(d3d, captureOptions);

        var frame = new FrameBuffer(session.OutputWidth, session.OutputHeight);
        var waited = Stopwatch.StartNew();
        while (!session.TryCopyLatest(frame))
        {
            if (waited.Elapsed > timeout)
            {
                throw new TimeoutException(
                    $"Tidak ada gambar dari target dalam {timeout.TotalSeconds:0.#} detik.");
            }
            Thread.Sleep(15);
        }
        return frame;
    }

    /// <summary>
    /// Captures the target, lays the annotations over it, masks a non-rectangular region the way
    /// a frame grabbed during recording is masked, and saves it to <paramref name="path"/>.
    /// </summary>
    public static string CaptureToFile(RecordingOptions options, string path)
    {
        var frame = Capture(options, !options.Cursor.ShowCursor, TimeSpan.FromSeconds(3));
        if (options.Overlay is { } overlay)
        {
            BlendOver(frame, overlay);
        }

        var output = options.Output;
        if (options.TargetKind == CaptureTargetKind.Region && options.Shape is { IsRectangular: false } shape)
        {
            // Same even-sized bounds as the capture crop, so the mask grid matches the frame.
            var mask = MaskRle.FromShape(shape.WithBounds(shape.Bounds.ToEvenDimensions()));
            // PNG keeps the outside transparent; other formats get it flattened.
            var mode = output.ScreenshotFormat == ImageFormat.Png ? MaskMode.StraightAlpha : MaskMode.FlattenRgb;
            mask.Apply(frame, mode, output.FlattenBackground);
        }

        ImageEncoder.Save(frame, path, output.ScreenshotFormat, output.JpegQuality, output.FlattenBackground);
        return path;
    }

    /// <summary>
    /// Only the members WgcCaptureSession reads are copied; RecordingOptions is init-only.
    /// </summary>
    private static RecordingOptions WithoutCursor(RecordingOptions options) => new()
    {
        TargetKind = options.TargetKind,
        Monitor = options.Monitor,
        Window = options.Window,
        Shape = options.Shape,
        HideCaptureBorder = options.HideCaptureBorder,
        Cursor = new CursorOptions { ShowCursor = false },
    };

    /// <summary>
    /// Source-over of the premultiplied overlay onto the frame, both anchored at the top left. The
    /// overlay is sized to the region, which can be a pixel wider or taller than the even-sized
    /// frame, so only the common area is blended.
    /// </summary>
    private static void BlendOver(FrameBuffer frame, OverlayImage overlay)
    {
        int width = Math.Min(frame.Width, overlay.Width);
        int height = Math.Min(frame.Height, overlay.Height);
        var source = overlay.PremultipliedBgra;
        var target = frame.Data;
        for (int y = 0; y < height; y++)
        {
            int s = y * overlay.Width * 4;
            int d = y * frame.Stride;
            for (int x = 0; x < width; x++, s += 4, d += 4)
            {
                int alpha = source[s + 3];
                if (alpha == 0)
                {
                    continue;
                }
                int inverse = 255 - alpha;
                for (int c = 0; c < 4; c++)
                {
                    target[d + c] = (byte)Math.Min(255, source[s + c] + (target[d + c] * inverse + 127) / 255);
                }
            }
        }
    }
}
