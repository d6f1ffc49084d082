/*
 * Shrinks frames to a maximum width for cheap previews. FitWidth computes a target size that keeps
 * the aspect ratio, and Downscale uses it to average each target pixel from a block of source
 * pixels, processing target rows in parallel. Frames are never enlarged, and a frame that is
 * already small enough comes back as a fresh copy.
 */
using System;
using System.Threading.Tasks;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Imaging;

public static class FrameScaler
{
    /// Hitung ukuran keluaran sambil menjaga rasio; memperbesar tidak pernah dilakukan.
    public static (int Width, int Height) FitWidth(int width, int height, int maxWidth)
    {
        // Non-positive input skips scaling and clamps each dimension to at least 1; with a
        // non-positive maxWidth and a positive size, the size comes back unchanged.
        if (width <= 0 || height <= 0 || maxWidth <= 0) return (Math.Max(1, width), Math.Max(1, height));
        if (width <= maxWidth) return (width, height);

        // Example: 2560x1440 with maxWidth 1100 gives a ratio of 0.4296875 and a height of 618.75,
        // which rounds to 619, so the result is (1100, 619); the height stays at least 1 for very
        // wide inputs.
        var ratio = maxWidth / (double)width;
        var targetHeight = Math.Max(1, (int)Math.Round(height * ratio));
        return (maxWidth, targetHeight);
    }

    /// Box-filter (area-average) downscale, alpha-weighted so cursors
    /// and semi-transparent fills do not bleed black edges into downscaled output.
    public static FrameBuffer Downscale(FrameBuffer source, int maxWidth)
    {
        var (targetWidth, targetHeight) = FitWidth(source.Width, source.Height, maxWidth);
        // When the size is the same there is nothing to average, but a copy is still returned, so
        // the caller owns a buffer separate from source.
        if (targetWidth == source.Width && targetHeight == source.Height)
        {
            var unchanged = new FrameBuffer(source.Width, source.Height);
            unchanged.CopyFrom(source);
            return unchanged;
        }

        var target = new FrameBuffer(targetWidth, targetHeight);
        var src = source.Data;
        var dst = target.Data;
        var srcStride = source.Stride;
        var dstStride = target.Stride;

        // Each iteration writes only its own target row, so rows run in parallel without locking.
        Parallel.For(0, targetHeight, y =>
        {
            // Source rows [sy0, sy1) feed target row y; the long math avoids int overflow and the
            // Max keeps at least one row. For 1440 rows into 619, y = 0 covers rows 0 and 1
            // because 1440 / 619 truncates to 2.
            var sy0 = (int)((long)y * source.Height / targetHeight);
            var sy1 = Math.Max(sy0 + 1, (int)((long)(y + 1) * source.Height / targetHeight));
            for (var x = 0; x < targetWidth; x++)
            {
                var sx0 = (int)((long)x * source.Width / targetWidth);
                var sx1 = Math.Max(sx0 + 1, (int)((long)(x + 1) * source.Width / targetWidth));

                long r = 0, g = 0, b = 0, a = 0;
                long count = 0;
                for (var sy = sy0; sy < sy1; sy++)
                {
                    var row = sy * srcStride;
                    for (var sx = sx0; sx < sx1; sx++)
                    {
                        // Colour is weighted by alpha, so pixels with zero alpha add nothing to
                        // the colour sums whatever their colour bytes hold.
                        var p = row + sx * 4;
                        var alpha = src[p + 3];
                        b += src[p] * alpha;
                        g += src[p + 1] * alpha;
                        r += src[p + 2] * alpha;
                        a += alpha;
                        count++;
                    }
                }

                var o = y * dstStride + x * 4;
                // A block with no alpha at all has no weight to divide by and becomes all-zero
                // transparent.
                if (a == 0)
                {
                    dst[o] = dst[o + 1] = dst[o + 2] = dst[o + 3] = 0;
                    continue;
                }
                // Dividing the alpha-weighted sums by total alpha gives the mean colour of the
                // visible pixels, while alpha itself is the plain mean over the block.
                dst[o] = (byte)(b / a);
                dst[o + 1] = (byte)(g / a);
                dst[o + 2] = (byte)(r / a);
                dst[o + 3] = (byte)(a / count);
            }
        });

        return target;
    }
}
