/*
 * Turns a CaptureShape into an 8-bit coverage map, one byte per pixel in row-major order, sized to
 * the shape's bounds. Rectangular shapes are filled with 255 directly. Other shapes are sampled at
 * four scanlines per pixel row. For each scanline, the shape's local spans are clipped to the row
 * and spread across columns by their exact horizontal overlap. The summed overlap, averaged over
 * the samples, becomes the alpha. Edges are therefore smoothed vertically by supersampling and
 * horizontally by area.
 */
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Shapes;

public static class ShapeRasterizer
{
    public const int SubSamplesY = 4;

    public static byte[] Rasterize(CaptureShape shape)
    {
        PixelRect bounds = shape.Bounds;
        int width = bounds.Width;
        int height = bounds.Height;
        if (width <= 0 || height <= 0)
            return Array.Empty<byte>();

        // The checked multiply throws on overflow instead of wrapping to a wrong size.
        var output = new byte[checked(width * height)];

        if (shape.IsRectangular)
        {
            Array.Fill(output, (byte)255);
            return output;
        }

        var coverage = new float[width];
        var spans = new List<SpanF>(16);
        const float subPixel = 1.0f / SubSamplesY;

        for (int y = 0; y < height; y++)
        {
            Array.Clear(coverage, 0, width);

            for (int sample = 0; sample < SubSamplesY; sample++)
            {
                // Samples sit at 0.125, 0.375, 0.625 and 0.875 of the row, the centers of four
                // equal bands.
                double sampleLocalY = y + (sample + 0.5) * subPixel;
                spans.Clear();
                shape.GetSpansLocal(sampleLocalY, spans);

                foreach (SpanF span in spans)
                {
                    double x0 = Math.Max(0, span.X0);
                    double x1 = Math.Min(width, span.X1);
                    if (x1 <= x0) continue;

                    int firstCol = (int)Math.Floor(x0);
                    int lastCol = (int)Math.Ceiling(x1);
                    if (firstCol < 0) firstCol = 0;
                    if (lastCol > width) lastCol = width;

                    // For example, a span from 2.25 to 4.5 adds 0.75 to column 2, 1 to column 3,
                    // and 0.5 to column 4.
                    for (int x = firstCol; x < lastCol; x++)
                    {
                        double cellBegin = Math.Max(x0, x);
                        double cellEnd = Math.Min(x1, x + 1.0);
                        if (cellEnd <= cellBegin) continue;

                        coverage[x] += (float)(cellEnd - cellBegin);
                    }
                }
            }

            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                // Full coverage in all four samples gives 4 × 0.25 × 255 = 255. One sample
                // covering a quarter of a pixel gives 0.0625 × 255 ≈ 16.
                int alpha = (int)(coverage[x] * subPixel * 255f + 0.5f);
                // The clamp catches sums above one per sample, such as those from overlapping
                // spans or float rounding.
                output[row + x] = (byte)(alpha < 0 ? 0 : alpha > 255 ? 255 : alpha);
            }
        }

        return output;
    }
}
