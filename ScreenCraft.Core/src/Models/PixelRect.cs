/*
 * Integer pixel rectangles and points. Rectangles are stored as left, top, width and height. Right
 * and Bottom are exclusive edges, so Contains and Intersect treat a rectangle as the half-open
 * range [Left, Right) by [Top, Bottom).
 */
namespace ScreenCraft.Core.Models;

public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    /// <summary>
    /// Integer division truncates, so a width of 5 puts the center at Left + 2.
    /// </summary>
    public PixelPoint Center => new(Left + Width / 2, Top + Height / 2);

    public static PixelRect FromLtrb(int left, int top, int right, int bottom) =>
        new(left, top, right - left, bottom - top);

    /// <summary>
    /// Corners may come in any order. For example, (10,5) and (2,8) give 8x3 @ 2,5.
    /// </summary>
    public static PixelRect FromPoints(PixelPoint a, PixelPoint b) =>
        FromLtrb(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                 Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    public bool Contains(PixelPoint p) =>
        p.X >= Left && p.X < Right && p.Y >= Top && p.Y < Bottom;

    public PixelRect Intersect(PixelRect other)
    {
        int l = Math.Max(Left, other.Left);
        int t = Math.Max(Top, other.Top);
        int r = Math.Min(Right, other.Right);
        int b = Math.Min(Bottom, other.Bottom);
        // Disjoint rectangles, or ones that only share an edge, return default. That is 0x0 at
        // 0,0, which IsEmpty reports as empty.
        return r > l && b > t ? FromLtrb(l, t, r, b) : default;
    }

    public PixelRect Inflate(int dx, int dy) =>
        FromLtrb(Left - dx, Top - dy, Right + dx, Bottom + dy);

    // H.264/HEVC butuh dimensi genap.
    public PixelRect ToEvenDimensions()
    {
        // Drops an odd last column or row and never returns less than 2. For example, 1921x1081
        // becomes 1920x1080 and 1x1 becomes 2x2, while Left and Top stay put.
        int w = Math.Max(2, Width - (Width & 1));
        int h = Math.Max(2, Height - (Height & 1));
        return new PixelRect(Left, Top, w, h);
    }

    public PixelRect AtOrigin() => new(0, 0, Width, Height);

    public override string ToString() => $"{Width}x{Height} @ {Left},{Top}";
}

public readonly record struct PixelPoint(int X, int Y)
{
    public PixelPoint Offset(int dx, int dy) => new(X + dx, Y + dy);
    public override string ToString() => $"{X},{Y}";
}
