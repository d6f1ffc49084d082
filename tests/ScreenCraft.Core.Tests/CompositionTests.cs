using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ScreenCraft.Core.Composition;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;

namespace ScreenCraft.Core.Tests;

public class CompositionTests
{
    private const uint Black = 0xFF000000u;
    private const uint Blue = 0xFF0000FFu;
    private const uint Red = 0xFFFF0000u;

    [Fact]
    public void Pacer_WritesEveryTickAfterAStalledWrite_AndStopsItsClock()
    {
        var stamps = new ConcurrentQueue<TimeSpan>();
        using var pacer = new FramePacer(30, 4, 4, _ => true, frame =>
        {
            // As when ffmpeg stops reading video while it opens the audio pipes.
            if (stamps.IsEmpty) Thread.Sleep(600);
            stamps.Enqueue(frame.Timestamp);
        });

        pacer.Start();
        Thread.Sleep(1000);
        pacer.Stop();
        TimeSpan elapsed = pacer.Elapsed;
        Thread.Sleep(100);

        Assert.Equal(elapsed, pacer.Elapsed);
        long ticksOfClock = elapsed.Ticks * 30 / TimeSpan.TicksPerSecond;
        Assert.InRange(pacer.FramesEmitted, ticksOfClock - 1, ticksOfClock + 1);
        Assert.Equal(Enumerable.Range(0, stamps.Count).Select(k => TimeSpan.FromTicks(k * TimeSpan.TicksPerSecond / 30)), stamps);
        Assert.InRange(pacer.LaggedFrames, 10, ticksOfClock);
    }

    [Fact]
    public void Pacer_RepeatsTheCleanLastCaptureWhenGrabHasNothingNew()
    {
        int grabs = 0;
        var firstBytes = new ConcurrentQueue<byte>();
        using var pacer = new FramePacer(100, 4, 4,
            frame =>
            {
                if (grabs++ > 0) return false;
                frame.Data[0] = 7;
                return true;
            },
            frame =>
            {
                firstBytes.Enqueue(frame.Data[0]);
                // Like the compositor, the consumer draws into the buffer it is given.
                frame.Data[0] = 99;
            });

        pacer.Start();
        Thread.Sleep(150);
        pacer.Stop();

        Assert.True(firstBytes.Count >= 3);
        Assert.All(firstBytes, b => Assert.Equal(7, b));
        Assert.Equal(pacer.FramesEmitted - 1, pacer.DuplicatedFrames);
    }

    [Fact]
    public void Pacer_PauseFreezesClockAndOutput()
    {
        using var pacer = new FramePacer(100, 4, 4, _ => true, _ => { });
        var wall = Stopwatch.StartNew();
        pacer.Start();
        Thread.Sleep(100);

        pacer.Pause();
        Thread.Sleep(30);
        var frozenElapsed = pacer.Elapsed;
        long frozenFrames = pacer.FramesEmitted;
        Thread.Sleep(200);
        Assert.Equal(frozenElapsed, pacer.Elapsed);
        Assert.Equal(frozenFrames, pacer.FramesEmitted);

        pacer.Resume();
        Thread.Sleep(100);
        pacer.Stop();

        Assert.True(pacer.FramesEmitted > frozenFrames);
        Assert.True(pacer.Elapsed > frozenElapsed);
        Assert.True(pacer.Elapsed < wall.Elapsed - TimeSpan.FromMilliseconds(150));
    }

    [Theory]
    // A circle PiP is 40x40 at 150,50 and leaves its corner untouched; unmirrored, the camera's
    // blue left half shows on the left.
    [InlineData(PipShape.Circle, false, 150, 50, false, Blue)]
    // A square keeps the camera's 2:1 aspect (40x20 at 150,70), fills its corner, and mirroring
    // brings the red right half to the left.
    [InlineData(PipShape.Square, true, 150, 70, true, Red)]
    public void Compositor_DrawsWebcamPipInCorner(PipShape shape, bool mirror, int left, int top, bool cornerFilled, uint leftSide)
    {
        var options = Options();
        options.Webcam.Enabled = true;
        options.Webcam.Shape = shape;
        options.Webcam.Mirror = mirror;
        options.Webcam.Corner = PipCorner.BottomRight;
        options.Webcam.SizeRatio = 0.2;
        options.Webcam.Margin = 10;
        options.Webcam.BorderThickness = 0;
        using var compositor = new FrameCompositor(options, null, MaskMode.FlattenRgb, () => default);
        // A 16x8 camera, half blue and half red, in rows padded to 80 bytes.
        var camera = new byte[80 * 8];
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 16; x++)
                BitConverter.TryWriteBytes(camera.AsSpan(y * 80 + x * 4), x < 8 ? Blue : Red);
        compositor.SetWebcamFrame(camera, 16, 8, 80);
        var frame = Filled(200, 100, Black);

        compositor.Compose(frame, TimeSpan.Zero);

        int centerY = shape == PipShape.Circle ? top + 20 : top + 10;
        Assert.Equal(leftSide, Pixel(frame, left + 8, centerY));
        Assert.Equal(cornerFilled ? leftSide : Black, Pixel(frame, left, top));
        Assert.Equal(Black, Pixel(frame, left - 1, centerY));
        Assert.Equal(Black, Pixel(frame, left, top - 1));
    }

    [Fact]
    public void Compositor_BlendsOverlayAndWatermark()
    {
        var overlay = new uint[8 * 6];
        overlay[0] = 0x80808080u;             // half-transparent white, premultiplied
        var watermark = new uint[2 * 2];
        Array.Fill(watermark, 0xFF00FF00u);
        var options = new RecordingOptions
        {
            TargetKind = CaptureTargetKind.Monitor,
            Cursor = { Highlight = false, ZoomFollow = false },
            Overlay = new OverlayImage(8, 6, MemoryMarshal.AsBytes(overlay.AsSpan()).ToArray()),
            Watermark = new OverlayImage(2, 2, MemoryMarshal.AsBytes(watermark.AsSpan()).ToArray()),
        };
        using var compositor = new FrameCompositor(options, null, MaskMode.FlattenRgb, () => default);
        var frame = Filled(40, 30, 0xFF646464u);

        compositor.Compose(frame, TimeSpan.Zero);

        // 128 + 100 * 127 / 255 = 178 per colour channel, alpha stays opaque.
        Assert.Equal(0xFFB2B2B2u, Pixel(frame, 0, 0));
        Assert.Equal(0xFF646464u, Pixel(frame, 1, 0));
        Assert.Equal(0xFF00FF00u, Pixel(frame, 40 - 16 - 1, 30 - 16 - 1));
        Assert.Equal(0xFF646464u, Pixel(frame, 40 - 16, 30 - 16));
    }

    [Fact]
    public void Compositor_DrawsClickRippleAroundOriginRelativePointUntilItExpires()
    {
        var options = Options();
        options.Cursor.RippleMaxRadius = 20;
        options.Cursor.RippleDuration = TimeSpan.FromMilliseconds(400);
        using var compositor = new FrameCompositor(options, null, MaskMode.FlattenRgb, () => new PixelPoint(1000, 500));
        compositor.OnClick(new PixelPoint(1050, 530), MouseButtonKind.Left, TimeSpan.FromSeconds(1));

        var during = Filled(100, 60, Black);
        compositor.Compose(during, TimeSpan.FromMilliseconds(1200));
        var changed = ChangedPixels(during, Black).ToList();
        Assert.NotEmpty(changed);
        Assert.All(changed, p => Assert.InRange(Math.Sqrt((p.X - 50) * (p.X - 50) + (p.Y - 30) * (p.Y - 30)), 1, 25));

        var after = Filled(100, 60, Black);
        compositor.Compose(after, TimeSpan.FromMilliseconds(1400));
        Assert.Empty(ChangedPixels(after, Black));
    }

    [Theory]
    [InlineData(MaskMode.StraightAlpha, 0x00000000u)]
    [InlineData(MaskMode.PreserveTransparent, 0xFF302010u)]
    public void Compositor_AppliesMaskLastInGivenMode(MaskMode mode, uint outside)
    {
        // The mask keeps the left half; the overlay paints everything, so the right half shows the
        // mask ran after it.
        var alpha = new byte[4 * 2];
        alpha[0] = alpha[1] = alpha[4] = alpha[5] = 255;
        var overlay = new uint[4 * 2];
        Array.Fill(overlay, Red);
        var options = new RecordingOptions
        {
            TargetKind = CaptureTargetKind.Region,
            Cursor = { Highlight = false, ZoomFollow = false },
            Output = { FlattenBackground = 0xFF302010u },
            Overlay = new OverlayImage(4, 2, MemoryMarshal.AsBytes(overlay.AsSpan()).ToArray()),
        };
        using var compositor = new FrameCompositor(options, MaskRle.Build(alpha, 4, 2), mode, () => default);
        var frame = Filled(4, 2, Black);

        compositor.Compose(frame, TimeSpan.Zero);

        Assert.Equal(Red, Pixel(frame, 1, 1));
        Assert.Equal(outside, Pixel(frame, 2, 1));
    }

    private static RecordingOptions Options() => new()
    {
        TargetKind = CaptureTargetKind.Monitor,
        Cursor = { Highlight = false, ZoomFollow = false },
    };

    private static FrameBuffer Filled(int width, int height, uint color)
    {
        var frame = new FrameBuffer(width, height);
        MemoryMarshal.Cast<byte, uint>(frame.Data.AsSpan()).Fill(color);
        return frame;
    }

    private static uint Pixel(FrameBuffer frame, int x, int y) =>
        BitConverter.ToUInt32(frame.Data, y * frame.Stride + x * 4);

    private static IEnumerable<PixelPoint> ChangedPixels(FrameBuffer frame, uint original)
    {
        for (int y = 0; y < frame.Height; y++)
            for (int x = 0; x < frame.Width; x++)
                if (Pixel(frame, x, y) != original) yield return new PixelPoint(x, y);
    }
}
