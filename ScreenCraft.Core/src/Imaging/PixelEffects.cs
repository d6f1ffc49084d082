/*
 * Obscures a rectangle of a FrameBuffer in place, either by blurring or by pixelating. Both
 * methods first clip the rectangle to the frame and return when the result is empty. Blur copies
 * the region into four float planes, one per pixel byte, runs repeated separable box blurs on each
 * plane, and rounds the result back with Clamp. Pixelate replaces each block with its mean. Pixels
 * outside the clipped region are neither read nor written.
 */
using System;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Imaging;

public static class PixelEffects
{
    /// <summary>
    /// The default is three box passes, which approximates a Gaussian. Passes below 1 still run
    /// once, and a radius below 1 leaves the frame unchanged.
    /// </summary>
    public static void Blur(FrameBuffer frame, PixelRect region, int radius, int passes = 3)
    {
        var safe = region.Intersect(new PixelRect(0, 0, frame.Width, frame.Height));
        if (safe.IsEmpty || radius < 1) return;

        var width = safe.Width;
        var height = safe.Height;
        var planeCount = width * height;
        // Floats keep fractional sums between passes, so rounding happens only once, when the
        // result is written back.
        var source = new float[4][];
        for (var channel = 0; channel < 4; channel++) source[channel] = new float[planeCount];

        for (var y = 0; y < height; y++)
        {
            var rowOffset = (safe.Top + y) * frame.Stride + safe.Left * 4;
            for (var x = 0; x < width; x++)
            {
                var pixelOffset = rowOffset + x * 4;
                var index = y * width + x;
                source[0][index] = frame.Data[pixelOffset];
                source[1][index] = frame.Data[pixelOffset + 1];
                source[2][index] = frame.Data[pixelOffset + 2];
                source[3][index] = frame.Data[pixelOffset + 3];
            }
        }

        // One scratch plane serves every channel and pass. The horizontal blur writes into it and
        // the vertical blur writes back into the channel plane, so each pass ends with its result
        // in source.
        var temporary = new float[planeCount];
        for (var pass = 0; pass < Math.Max(1, passes); pass++)
        {
            for (var channel = 0; channel < 4; channel++)
            {
                BoxBlurHorizontal(source[channel], temporary, width, height, radius);
                BoxBlurVertical(temporary, source[channel], width, height, radius);
            }
        }

        // Channels are blurred independently and written back rounded and clamped to 0..255.
        for (var y = 0; y < height; y++)
        {
            var rowOffset = (safe.Top + y) * frame.Stride + safe.Left * 4;
            for (var x = 0; x < width; x++)
            {
                var pixelOffset = rowOffset + x * 4;
                var index = y * width + x;
                frame.Data[pixelOffset] = Clamp(source[0][index]);
                frame.Data[pixelOffset + 1] = Clamp(source[1][index]);
                frame.Data[pixelOffset + 2] = Clamp(source[2][index]);
                frame.Data[pixelOffset + 3] = Clamp(source[3][index]);
            }
        }
    }

    public static void Pixelate(FrameBuffer frame, PixelRect region, int blockSize)
    {
        var safe = region.Intersect(new PixelRect(0, 0, frame.Width, frame.Height));
        if (safe.IsEmpty) return;

        // Block size is at least 2. Blocks are anchored at the region's top-left, so edge blocks
        // are clipped; for example, a 10-pixel-wide region with size 4 gets blocks 4, 4 and 2
        // wide.
        var size = Math.Max(2, blockSize);
        for (var blockY = safe.Top; blockY < safe.Bottom; blockY += size)
        {
            var blockHeight = Math.Min(size, safe.Bottom - blockY);
            for (var blockX = safe.Left; blockX < safe.Right; blockX += size)
            {
                var blockWidth = Math.Min(size, safe.Right - blockX);
                long blue = 0, green = 0, red = 0, alpha = 0;
                // count is at least 1 because the clipped region is non-empty, so the divisions
                // below are defined; the averages truncate toward zero.
                var count = blockWidth * blockHeight;
                for (var y = 0; y < blockHeight; y++)
                {
                    var rowOffset = (blockY + y) * frame.Stride + blockX * 4;
                    for (var x = 0; x < blockWidth; x++)
                    {
                        var offset = rowOffset + x * 4;
                        blue += frame.Data[offset];
                        green += frame.Data[offset + 1];
                        red += frame.Data[offset + 2];
                        alpha += frame.Data[offset + 3];
                    }
                }

                // Unlike in Downscale, the mean is not alpha-weighted: every channel, including
                // alpha, is averaged on its own.
                var average = (
                    B: (byte)(blue / count),
                    G: (byte)(green / count),
                    R: (byte)(red / count),
                    A: (byte)(alpha / count));

                for (var y = 0; y < blockHeight; y++)
                {
                    var rowOffset = (blockY + y) * frame.Stride + blockX * 4;
                    for (var x = 0; x < blockWidth; x++)
                    {
                        var offset = rowOffset + x * 4;
                        frame.Data[offset] = average.B;
                        frame.Data[offset + 1] = average.G;
                        frame.Data[offset + 2] = average.R;
                        frame.Data[offset + 3] = average.A;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A running-sum box blur along rows, costing O(width) per row regardless of radius. Edges
    /// repeat the end samples, so the window for x = 0 starts as source[0] counted radius+1 times
    /// plus the next radius samples, clamped to the row.
    /// </summary>
    private static void BoxBlurHorizontal(float[] source, float[] destination, int width, int height, int radius)
    {
        var inverse = 1f / (radius * 2 + 1);
        for (var y = 0; y < height; y++)
        {
            var rowOffset = y * width;
            var sum = source[rowOffset] * (radius + 1);
            for (var i = 1; i <= radius; i++) sum += source[rowOffset + Math.Min(i, width - 1)];

            for (var x = 0; x < width; x++)
            {
                // Write the current window, then slide it by adding the sample entering on the
                // right and dropping the one leaving on the left, both clamped. With radius 1 and
                // the row 10, 20, 30, the outputs are 40/3, 60/3 and 80/3.
                destination[rowOffset + x] = sum * inverse;
                var add = Math.Min(x + radius + 1, width - 1);
                var remove = Math.Max(x - radius, 0);
                sum += source[rowOffset + add] - source[rowOffset + remove];
            }
        }
    }

    /// <summary>
    /// The same running-sum pass down each column; planes are row-major, so each step to the next
    /// row moves by width.
    /// </summary>
    private static void BoxBlurVertical(float[] source, float[] destination, int width, int height, int radius)
    {
        var inverse = 1f / (radius * 2 + 1);
        for (var x = 0; x < width; x++)
        {
            var sum = source[x] * (radius + 1);
            for (var i = 1; i <= radius; i++) sum += source[Math.Min(i, height - 1) * width + x];

            for (var y = 0; y < height; y++)
            {
                destination[y * width + x] = sum * inverse;
                var add = Math.Min(y + radius + 1, height - 1);
                var remove = Math.Max(y - radius, 0);
                sum += source[add * width + x] - source[remove * width + x];
            }
        }
    }

    /// <summary>
    /// Rounds half up and saturates; for example, 127.5 becomes 128 and -3 becomes 0.
    /// </summary>
    private static byte Clamp(float value) =>
        value <= 0 ? (byte)0 : value >= 255 ? (byte)255 : (byte)(value + 0.5f);
}
