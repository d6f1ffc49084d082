using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;

namespace ScreenCraft.Core.Tests;

public class ShapeMaskTests
{
    [Fact]
    public void Probe() => Assert.True(new EllipseShape(new PixelRect(0, 0, 10, 10)).Kind == ShapeKind.Ellipse);
}
