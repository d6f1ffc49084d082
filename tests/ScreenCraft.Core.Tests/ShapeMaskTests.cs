/*
 * Tests ShapeRasterizer, which turns a shape into one coverage byte per pixel of its bounds, and
 * MaskRle, which is built from such coverage and applied to a FrameBuffer. Masks are indexed from
 * the bounds' own origin, so only the size of the bounds matters, not its position. The mask modes
 * are checked on a frame filled with one colour whose alpha is below 255.
 */
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;

namespace ScreenCraft.Core.Tests;

public class ShapeMaskTests
{
    private static byte At(byte[] alpha, int width, int x, int y) => alpha[y * width + x];

    [Fact]
    public void RoundedRectangle_ClearsCornersAndAntialiasesTheCurve()
    {
        var shape = new RectangleShape(new PixelRect(100, 50, 40, 20), 8);
        var alpha = ShapeRasterizer.Rasterize(shape);

        // The bounds sit at (100,50), but the mask is local, so (0,0) is the top-left corner,
        // which the radius 8 cuts away.
        Assert.Equal(0, At(alpha, 40, 0, 0));
        Assert.Equal(0, At(alpha, 40, 39, 19));
        Assert.Equal(255, At(alpha, 40, 20, 0));
        Assert.Equal(255, At(alpha, 40, 0, 10));
        // Somewhere on the corner arc coverage is partial, not binary.
        Assert.Contains(alpha.Take(40 * 4), a => a is > 0 and < 255);
        // A zero radius is a plain rectangle.
        Assert.All(ShapeRasterizer.Rasterize(new RectangleShape(shape.Bounds, 0)), a => Assert.Equal(255, a));
    }

    [Fact]
    public void Ellipse_CoversCentreNotCornersAndKeepsItsMaskWhenMoved()
    {
        var shape = new EllipseShape(new PixelRect(0, 0, 30, 20));
        var alpha = ShapeRasterizer.Rasterize(shape);

        Assert.Equal(255, At(alpha, 30, 15, 10));
        Assert.Equal(0, At(alpha, 30, 0, 0));
        Assert.Equal(0, At(alpha, 30, 29, 19));
        // Columns 3 and 26 mirror each other about the centre of a 30-wide mask, so the coverage
        // must be symmetric.
        Assert.Equal(At(alpha, 30, 3, 10), At(alpha, 30, 26, 10));

        Assert.Equal(alpha, ShapeRasterizer.Rasterize(shape.WithBounds(new PixelRect(500, 400, 30, 20))));
    }

    [Fact]
    public void Freeform_FillsThePolygonByEvenOddAndScalesWithBounds()
    {
        // A stroke in desktop pixels that crosses itself: the middle square is wound twice, so
        // even-odd leaves it out, and the notch at the top right is outside.
        var shape = new FreeformShape([new(10, 10), new(30, 10), new(30, 30), new(20, 30), new(20, 20), new(40, 20), new(40, 40), new(10, 40)]);
        // The points span 10 to 40, so the bounds are 30 by 30 at (10,10). Local (15,15) is
        // desktop (25,25) in the doubly wound square, and local (25,5) is desktop (35,15) in the
        // notch.
        var alpha = ShapeRasterizer.Rasterize(shape);

        Assert.Equal(255, At(alpha, 30, 5, 5));
        Assert.Equal(255, At(alpha, 30, 5, 25));
        Assert.Equal(0, At(alpha, 30, 15, 15));
        Assert.Equal(0, At(alpha, 30, 25, 5));

        var doubled = shape.WithBounds(new PixelRect(0, 0, 60, 60));
        // Scaled by two, local (30,30) maps back to (15,15), the excluded square, and (50,50) maps
        // back to desktop (35,35) inside the lower right.
        Assert.Equal(0, At(ShapeRasterizer.Rasterize(doubled), 60, 30, 30));
        Assert.Equal(255, At(ShapeRasterizer.Rasterize(doubled), 60, 50, 50));
    }

    private static (FrameBuffer Frame, MaskRle Mask) MaskedFrame()
    {
        var frame = new FrameBuffer(20, 20);
        for (int i = 0; i < frame.ByteLength; i += 4)
        {
            frame.Data[i] = 200;
            frame.Data[i + 1] = 100;
            frame.Data[i + 2] = 50;
            // Every pixel gets bytes 200, 100, 50 and 0x80, which BitConverter reads on
            // little-endian hardware as 0x803264C8.
            frame.Data[i + 3] = 0x80;
        }
        return (frame, MaskRle.FromShape(new EllipseShape(new PixelRect(0, 0, 20, 20))));
    }

    private static uint Pixel(FrameBuffer frame, int x, int y) => BitConverter.ToUInt32(frame.Data, y * frame.Stride + x * 4);

    [Fact]
    public void MaskModes_TreatOutsideInsideAndEdgePixelsAsSpecified()
    {
        // The source's own alpha is below 255, as where the compositor drew nothing opaque.
        const uint source = 0x803264C8u;

        var (straight, mask) = MaskedFrame();
        // StraightAlpha zeroes outside pixels and keeps RGB elsewhere, with alpha set to the mask
        // coverage, so fully covered pixels become opaque.
        mask.Apply(straight, MaskMode.StraightAlpha);
        Assert.Equal(0u, Pixel(straight, 0, 0));
        Assert.Equal(source | 0xFF000000u, Pixel(straight, 10, 10));
        // Picks the first partly covered pixel on the middle row to test blending at the ellipse
        // edge.
        int edgeX = Enumerable.Range(0, 10).First(x => mask.Alpha[10 * 20 + x] is > 0 and < 255);
        uint edge = Pixel(straight, edgeX, 10);
        Assert.Equal(source & 0x00FFFFFFu, edge & 0x00FFFFFFu);
        Assert.Equal(mask.Alpha[10 * 20 + edgeX], (byte)(edge >> 24));

        var (flat, _) = MaskedFrame();
        // FlattenRgb zeroes outside pixels but leaves covered ones unchanged, including their 0x80
        // alpha.
        mask.Apply(flat, MaskMode.FlattenRgb);
        Assert.Equal(0u, Pixel(flat, 0, 0));
        Assert.Equal(source, Pixel(flat, 10, 10));

        var (preserved, _) = MaskedFrame();
        mask.Apply(preserved, MaskMode.PreserveTransparent, 0xFF00FF00u);
        Assert.Equal(0xFF00FF00u, Pixel(preserved, 0, 0));
        Assert.Equal(source, Pixel(preserved, 10, 10));
        // The fill colour's second byte is 0xFF against the source's 100, so a partial blend lands
        // strictly between them, and the result is opaque.
        uint blended = Pixel(preserved, edgeX, 10);
        Assert.Equal(0xFFu, blended >> 24);
        Assert.InRange((blended >> 8) & 0xFF, 101u, 254u);
    }

    [Fact]
    public void Mask_SmallerThanFrameLeavesTheRestUntouched()
    {
        var frame = new FrameBuffer(8, 4);
        Array.Fill(frame.Data, (byte)255);
        // An all-zero 4 by 4 mask covers only the left half of the 8 by 4 frame.
        var mask = MaskRle.Build(new byte[4 * 4], 4, 4);

        mask.Apply(frame, MaskMode.FlattenRgb);

        Assert.Equal(0u, Pixel(frame, 3, 3));
        Assert.Equal(uint.MaxValue, Pixel(frame, 4, 0));
        // Three bytes cannot fill a 2 by 2 mask, so Build rejects the length mismatch.
        Assert.Throws<ArgumentException>(() => MaskRle.Build(new byte[3], 2, 2));
    }
}
