/*
 * Exercises blur, pixelate and downscale on tiny frames, writing and reading single BGRA bytes at
 * offset y * Stride + x * 4.
 */
using ScreenCraft.Core.Imaging;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Tests;

public class ImagingTests
{
    private static FrameBuffer HalfBlackHalfWhite(int width, int height)
    {
        var frame = new FrameBuffer(width, height);
        for (int y = 0; y < height; y++)
        {
            // Only the right half gets white opaque pixels; the left half keeps the frame's
            // initial bytes, which the assertions expect to be zero.
            for (int x = width / 2; x < width; x++)
            {
                Array.Fill(frame.Data, (byte)255, y * frame.Stride + x * 4, 4);
            }
        }
        return frame;
    }

    [Fact]
    public void Blur_SoftensTheEdgeOnlyInsideTheRegion()
    {
        var frame = HalfBlackHalfWhite(20, 10);
        PixelEffects.Blur(frame, new PixelRect(5, 0, 10, 5), 2);

        // With width 20 the edge lies between x = 9 and x = 10; row 2 is inside the region, so
        // both sides are mixed to an in-between value.
        Assert.InRange(frame.Data[2 * frame.Stride + 9 * 4], 1, 254);
        Assert.InRange(frame.Data[2 * frame.Stride + 10 * 4], 1, 254);
        // Outside the region, the hard edge stays.
        Assert.Equal(0, frame.Data[7 * frame.Stride + 9 * 4]);
        Assert.Equal(255, frame.Data[7 * frame.Stride + 10 * 4]);
    }

    [Fact]
    public void Pixelate_AveragesClippedBlocks()
    {
        var frame = new FrameBuffer(6, 2);
        Array.Fill(frame.Data, (byte)255, 4 * 4, 4);
        Array.Fill(frame.Data, (byte)255, frame.Stride + 4 * 4, 4);
        // Region clipped to the frame: a block of 4 then a narrower edge block of 2, averaged over
        // its own 4 pixels.
        PixelEffects.Pixelate(frame, new PixelRect(0, 0, 100, 100), 4);

        // Columns 0 to 3 are all black; the edge block covers columns 4 and 5 over both rows, two
        // white of four, so 510 / 4 truncates to 127.
        Assert.Equal(0, frame.Data[3 * 4]);
        Assert.Equal(127, frame.Data[5 * 4]);
        Assert.Equal(127, frame.Data[frame.Stride + 4 * 4]);
    }

    [Fact]
    public void Downscale_FitsWidthWithoutUpscalingAndIgnoresTransparentColour()
    {
        // 1080 * 1100 / 1920 = 618.75, which rounds up to 619.
        Assert.Equal((1100, 619), FrameScaler.FitWidth(1920, 1080, 1100));
        Assert.Equal((800, 600), FrameScaler.FitWidth(800, 600, 1100));

        // Opaque red next to transparent black: the average stays red, at half alpha.
        var source = new FrameBuffer(2, 1);
        source.Data[2] = 255;
        source.Data[3] = 255;
        var scaled = FrameScaler.Downscale(source, 1);

        Assert.Equal(1, scaled.Width);
        // The transparent pixel adds no colour, so red stays 255 while alpha averages (255 + 0) /
        // 2 to 127.
        Assert.Equal(new byte[] { 0, 0, 255, 127 }, scaled.Data[..4]);
    }
}
