using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Shapes;

public enum ShapeKind
{
    Rectangle,
    Ellipse,
    Freeform,
}

/// <summary>
/// StraightAlpha writes the mask into the alpha channel; FlattenRgb clears outside pixels to
/// transparent black for encoders without alpha; PreserveTransparent flattens onto a background.
/// </summary>
public enum MaskMode
{
    StraightAlpha,
    FlattenRgb,
    PreserveTransparent,
}

/// <summary>Rentang x yang tertutup bentuk pada satu ketinggian, setengah terbuka [X0, X1).</summary>
public readonly record struct SpanF(float X0, float X1);

/// <summary>
/// Bentuk area capture dalam piksel desktop. Span dihitung lokal terhadap Bounds (0,0 = pojok kiri
/// atas Bounds), seperti dibaca ShapeRasterizer.
/// </summary>
public abstract class CaptureShape
{
    public PixelRect Bounds { get; }
    public abstract ShapeKind Kind { get; }

    /// <summary>True bila bentuk menutup seluruh Bounds, sehingga tidak butuh mask.</summary>
    public virtual bool IsRectangular => false;

    protected CaptureShape(PixelRect bounds)
    {
        Bounds = bounds;
    }

    public abstract CaptureShape WithBounds(PixelRect bounds);

    public abstract void GetSpansLocal(double localY, List<SpanF> spans);
}

public sealed class RectangleShape : CaptureShape
{
    public int CornerRadius { get; }
    public override ShapeKind Kind => ShapeKind.Rectangle;
    public override bool IsRectangular => CornerRadius == 0;

    public RectangleShape(PixelRect bounds, int cornerRadius) : base(bounds)
    {
        CornerRadius = Math.Max(0, cornerRadius);
    }

    public override CaptureShape WithBounds(PixelRect bounds) => new RectangleShape(bounds, CornerRadius);

    public override void GetSpansLocal(double localY, List<SpanF> spans)
    {
        int width = Bounds.Width;
        int height = Bounds.Height;
        if (localY < 0 || localY >= height || width <= 0)
        {
            return;
        }
        // Radius dibatasi setengah sisi terpendek, jadi radius besar menghasilkan kapsul.
        double r = Math.Min(CornerRadius, Math.Min(width, height) / 2.0);
        double inset = 0;
        double dy = localY < r ? r - localY : localY > height - r ? localY - (height - r) : 0;
        if (dy > 0)
        {
            inset = r - Math.Sqrt(Math.Max(0, r * r - dy * dy));
        }
        spans.Add(new SpanF((float)inset, (float)(width - inset)));
    }
}

public sealed class EllipseShape : CaptureShape
{
    public override ShapeKind Kind => ShapeKind.Ellipse;

    public EllipseShape(PixelRect bounds) : base(bounds)
    {
    }

    public override CaptureShape WithBounds(PixelRect bounds) => new EllipseShape(bounds);

    public override void GetSpansLocal(double localY, List<SpanF> spans)
    {
        double rx = Bounds.Width / 2.0;
        double ry = Bounds.Height / 2.0;
        if (rx <= 0 || ry <= 0)
        {
            return;
        }
        double t = (localY - ry) / ry;
        if (t <= -1 || t >= 1)
        {
            return;
        }
        double half = rx * Math.Sqrt(1 - t * t);
        spans.Add(new SpanF((float)(rx - half), (float)(rx + half)));
    }
}

/// <summary>
/// Bentuk bebas dari titik-titik yang digambar (piksel desktop), ditutup otomatis dari titik
/// terakhir ke titik pertama; isinya memakai aturan even-odd.
/// </summary>
public sealed class FreeformShape : CaptureShape
{
    public IReadOnlyList<PixelPoint> Points { get; }

    public FreeformShape(IReadOnlyList<PixelPoint> points) : base(BoundsOf(points))
    {
        Points = points;
    }

    public override ShapeKind Kind => ShapeKind.Freeform;

    private static PixelRect BoundsOf(IReadOnlyList<PixelPoint> points)
    {
        if (points.Count == 0)
        {
            return default;
        }
        return PixelRect.FromLtrb(points.Min(p => p.X), points.Min(p => p.Y),
            points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>Titik diskalakan dari Bounds lama ke Bounds baru, jadi bentuknya ikut pindah dan melar.</summary>
    public override CaptureShape WithBounds(PixelRect bounds)
    {
        var old = Bounds;
        double sx = old.Width > 0 ? bounds.Width / (double)old.Width : 1;
        double sy = old.Height > 0 ? bounds.Height / (double)old.Height : 1;
        return new FreeformShape(Points.Select(p => new PixelPoint(
            bounds.Left + (int)Math.Round((p.X - old.Left) * sx),
            bounds.Top + (int)Math.Round((p.Y - old.Top) * sy))).ToList());
    }

    public override void GetSpansLocal(double localY, List<SpanF> spans)
    {
        if (Points.Count < 3)
        {
            return;
        }
        double y = Bounds.Top + localY;
        var crossings = new List<double>();
        for (int i = 0; i < Points.Count; i++)
        {
            var a = Points[i];
            var b = Points[(i + 1) % Points.Count];
            // Half-open on y, so a vertex shared by two edges is counted once.
            if ((a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y))
            {
                crossings.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y) - Bounds.Left);
            }
        }
        crossings.Sort();
        for (int i = 0; i + 1 < crossings.Count; i += 2)
        {
            spans.Add(new SpanF((float)crossings[i], (float)crossings[i + 1]));
        }
    }
}
