/*
 * Works out the size of the selected capture target and produces a downscaled single-frame
 * preview. Both size helpers pick the window, region shape or monitor bounds by TargetKind, and
 * any other kind falls back to the monitor.
 */
using System;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Imaging;

public sealed record PreviewResult(FrameBuffer Frame, int SourceWidth, int SourceHeight);

public static class PreviewService
{
    public const int DefaultMaxWidth = 1100;

    /// <summary>
    /// A missing target yields default bounds, so the result is clamped to at least 1x1.
    /// </summary>
    public static (int Width, int Height) TargetSize(RecordingOptions options)
    {
        var bounds = options.TargetKind switch
        {
            CaptureTargetKind.Window => options.Window?.Bounds ?? default,
            CaptureTargetKind.Region => options.Shape?.Bounds ?? default,
            _ => options.Monitor?.Bounds ?? default,
        };
        return (Math.Max(1, bounds.Width), Math.Max(1, bounds.Height));
    }

    /// <summary>
    /// Unlike TargetSize, this returns the bounds unclamped, including an empty default rectangle
    /// when the target is missing.
    /// </summary>
    public static PixelRect TargetBounds(RecordingOptions options) => options.TargetKind switch
    {
        CaptureTargetKind.Window => options.Window?.Bounds ?? default,
        CaptureTargetKind.Region => options.Shape?.Bounds ?? default,
        _ => options.Monitor?.Bounds ?? default,
    };

    /// Jalur Preview untuk satu frame: tangkap layar, lalu
    /// kecilkan dengan box-filter agar cepat.
    public static PreviewResult Capture(RecordingOptions options, int maxWidth = DefaultMaxWidth)
    {
        // The unscaled width and height are kept in the result next to the scaled frame.
        var full = ScreenshotService.Capture(options, true, TimeSpan.FromSeconds(2));
        var scaled = FrameScaler.Downscale(full, maxWidth);
        return new PreviewResult(scaled, full.Width, full.Height);
    }
}
