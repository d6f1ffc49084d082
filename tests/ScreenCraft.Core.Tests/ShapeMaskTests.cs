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

        Assert.False(shape.IsRectangular);
        Assert.Equal(0, At(alpha, 40, 0, 0));
        Assert.Equal(0, At(alpha, 40, 39, 19));
        Assert.Equal(255, At(alpha, 40, 20, 0));
        Assert.Equal(255, At(alpha, 40, 0, 10));
        // Somewhere on the corner arc coverage is partial, not binary.
        Assert.Contains(alpha.Take(40 * 4), a => a is > 0 and < 255);
        // A zero radius is a plain rectangle and needs no mask.
        Assert.True(new RectangleShape(shape.Bounds, 0).IsRectangular);
        Assert.All(ShapeRasterizer.Rasterize(new RectangleShape(shape.Bounds, 0)), a => Assert.Equal(255, a));
    }

    [Fact]
    public void Ellipse_CoversCentreNotCornersAndKeepsKindWhenMoved()
    {
        var shape = new EllipseShape(new PixelRect(0, 0, 30, 20));
        var alpha = ShapeRasterizer.Rasterize(shape);

        Assert.Equal(255, At(alpha, 30, 15, 10));
        Assert.Equal(0, At(alpha, 30, 0, 0));
        Assert.Equal(0, At(alpha, 30, 29, 19));
        Assert.Equal(At(alpha, 30, 3, 10), At(alpha, 30, 26, 10));

        var moved = shape.WithBounds(new PixelRect(500, 400, 30, 20));
        Assert.Equal(ShapeKind.Ellipse, moved.Kind);
        Assert.Equal(alpha, ShapeRasterizer.Rasterize(moved));
    }

    [Fact]
    public void Freeform_FillsThePolygonByEvenOddAndScalesWithBounds()
    {
        // An "L" drawn in desktop pixels: the notch at the top right stays outside.
        var shape = new FreeformShape([new(10, 10), new(30, 10), new(30, 20), new(20, 20), new(20, 30), new(10, 30)]);
        Assert.Equal(new PixelRect(10, 10, 20, 20), shape.Bounds);
        var alpha = ShapeRasterizer.Rasterize(shape);

        Assert.Equal(255, At(alpha, 20, 5, 5));
        Assert.Equal(255, At(alpha, 20, 15, 5));
        Assert.Equal(255, At(alpha, 20, 5, 15));
        Assert.Equal(0, At(alpha, 20, 15, 15));

        var doubled = (FreeformShape)shape.WithBounds(new PixelRect(0, 0, 40, 40));
        Assert.Contains(new PixelPoint(40, 20), doubled.Points);
        Assert.Equal(0, At(ShapeRasterizer.Rasterize(doubled), 40, 30, 30));
    }

    private static (FrameBuffer Frame, MaskRle Mask) MaskedFrame()
    {
        var frame = new FrameBuffer(20, 20);
        for (int i = 0; i < frame.ByteLength; i += 4)
        {
            frame.Data[i] = 200;
            frame.Data[i + 1] = 100;
            frame.Data[i + 2] = 50;
            frame.Data[i + 3] = 255;
        }
        return (frame, MaskRle.FromShape(new EllipseShape(new PixelRect(0, 0, 20, 20))));
    }

    private static uint Pixel(FrameBuffer frame, int x, int y) => BitConverter.ToUInt32(frame.Data, y * frame.Stride + x * 4);

    [Fact]
    public void MaskModes_TreatOutsideInsideAndEdgePixelsAsSpecified()
    {
        const uint source = 0xFF3264C8u;

        var (straight, mask) = MaskedFrame();
        mask.Apply(straight, MaskMode.StraightAlpha);
        Assert.Equal(0u, Pixel(straight, 0, 0));
        Assert.Equal(source, Pixel(straight, 10, 10));
        int edgeX = Enumerable.Range(0, 10).First(x => mask.Alpha[10 * 20 + x] is > 0 and < 255);
        uint edge = Pixel(straight, edgeX, 10);
        Assert.Equal(source & 0x00FFFFFFu, edge & 0x00FFFFFFu);
        Assert.Equal(mask.Alpha[10 * 20 + edgeX], (byte)(edge >> 24));

        var (flat, _) = MaskedFrame();
        mask.Apply(flat, MaskMode.FlattenRgb);
        Assert.Equal(0u, Pixel(flat, 0, 0));
        Assert.Equal(source, Pixel(flat, 10, 10));

        var (preserved, _) = MaskedFrame();
        mask.Apply(preserved, MaskMode.PreserveTransparent, 0xFF00FF00u);
        Assert.Equal(0xFF00FF00u, Pixel(preserved, 0, 0));
        Assert.Equal(source, Pixel(preserved, 10, 10));
        uint blended = Pixel(preserved, edgeX, 10);
        Assert.Equal(0xFFu, blended >> 24);
        Assert.InRange((blended >> 8) & 0xFF, 101u, 254u);
    }

    [Fact]
    public void Mask_SmallerThanFrameLeavesTheRestUntouched()
    {
        var frame = new FrameBuffer(8, 4);
        Array.Fill(frame.Data, (byte)255);
        var mask = MaskRle.Build(new byte[4 * 4], 4, 4);

        mask.Apply(frame, MaskMode.FlattenRgb);

        Assert.Equal(0u, Pixel(frame, 3, 3));
        Assert.Equal(uint.MaxValue, Pixel(frame, 4, 0));
        Assert.Throws<ArgumentException>(() => MaskRle.Build(new byte[3], 2, 2));
    }
}
