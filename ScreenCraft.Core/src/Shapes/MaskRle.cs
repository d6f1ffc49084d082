/*
 * Precomputes a shape's alpha mask as per-row runs so it can be applied to many frames. Build
 * scans the alpha map once. Each row's nonzero pixels become half-open [start, end) spans, and
 * each pixel with alpha strictly between 0 and 255 is also listed as an edge with its alpha. Apply
 * then walks these lists row by row: gaps between spans are filled with a constant, span pixels
 * keep or force their alpha, and edge pixels get their fractional alpha last. FromShape builds the
 * mask from ShapeRasterizer output sized to the shape bounds.
 */
using System.Runtime.InteropServices;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Shapes;

public sealed class MaskRle
{
    /// <summary>
    /// Row y's spans are the indices from _rowSpanOffset[y] up to _rowSpanOffset[y+1]. The extra
    /// final entry holds the total count, so the last row needs no special case. _rowEdgeOffset
    /// indexes the edge lists the same way.
    /// </summary>
    private readonly int[] _rowSpanOffset;
    private readonly int[] _spanStart;
    private readonly int[] _spanEnd;
    private readonly int[] _rowEdgeOffset;
    private readonly int[] _edgeX;
    private readonly byte[] _edgeAlpha;

    public int Width { get; }
    public int Height { get; }
    public byte[] Alpha { get; }
    /// <summary>
    /// True only if no byte is below 255. A zero-size mask also stays true because no pixel is ever
    /// scanned.
    /// </summary>
    public bool IsFullyOpaque { get; }

    private MaskRle(
        int width, int height, byte[] alpha,
        int[] rowSpanOffset, int[] spanStart, int[] spanEnd,
        int[] rowEdgeOffset, int[] edgeX, byte[] edgeAlpha,
        bool fullyOpaque)
    {
        Width = width;
        Height = height;
        Alpha = alpha;
        _rowSpanOffset = rowSpanOffset;
        _spanStart = spanStart;
        _spanEnd = spanEnd;
        _rowEdgeOffset = rowEdgeOffset;
        _edgeX = edgeX;
        _edgeAlpha = edgeAlpha;
        IsFullyOpaque = fullyOpaque;
    }

    public static MaskRle FromShape(CaptureShape shape)
    {
        PixelRect bounds = shape.Bounds;
        byte[] alpha = ShapeRasterizer.Rasterize(shape);
        return Build(alpha, bounds.Width, bounds.Height);
    }

    public static MaskRle Build(byte[] alpha, int width, int height)
    {
        // Only the first width*height bytes are read, in row-major order; a longer array is
        // accepted.
        if (alpha.Length < width * height)
            throw new ArgumentException("Peta alpha terlalu kecil.", nameof(alpha));

        int[] rowSpanOffset = new int[height + 1];
        int[] rowEdgeOffset = new int[height + 1];
        var spanStart = new List<int>(height * 2);
        var spanEnd = new List<int>(height * 2);
        var edgeX = new List<int>(height * 4);
        var edgeAlpha = new List<byte>(height * 4);
        bool fullyOpaque = true;

        for (int y = 0; y < height; y++)
        {
            rowSpanOffset[y] = spanStart.Count;
            rowEdgeOffset[y] = edgeX.Count;
            int rowStart = y * width;
            int spanBegin = -1;

            for (int x = 0; x < width; x++)
            {
                byte a = alpha[rowStart + x];
                // A zero pixel closes any open span at x, which makes the span end exclusive.
                if (a == 0)
                {
                    fullyOpaque = false;
                    if (spanBegin >= 0)
                    {
                        spanStart.Add(spanBegin);
                        spanEnd.Add(x);
                        spanBegin = -1;
                    }

                    continue;
                }

                if (spanBegin < 0)
                    spanBegin = x;

                // Partial pixels remain inside their span and are also recorded as edges. For
                // example, the row [0,128,255,255,0] gives one span [1,4) and one edge at x=1 with
                // alpha 128.
                if (a != 255)
                {
                    fullyOpaque = false;
                    edgeX.Add(x);
                    edgeAlpha.Add(a);
                }
            }

            // A span still open at the end of the row is closed at width.
            if (spanBegin >= 0)
            {
                spanStart.Add(spanBegin);
                spanEnd.Add(width);
            }
        }

        rowSpanOffset[height] = spanStart.Count;
        rowEdgeOffset[height] = edgeX.Count;

        return new MaskRle(
            width, height, alpha,
            rowSpanOffset,
            spanStart.ToArray(), spanEnd.ToArray(),
            rowEdgeOffset,
            edgeX.ToArray(), edgeAlpha.ToArray(),
            fullyOpaque);
    }

    public void Apply(FrameBuffer frame, MaskMode mode, uint backgroundBgra = 0xFF000000u)
    {
        // The mask has no pixels outside it and no edges, so this mode would change nothing.
        if (IsFullyOpaque && mode == MaskMode.PreserveTransparent) return;

        // The mask is anchored at the frame's top-left corner. A frame smaller than the mask is
        // clipped to the overlap rather than rejected.
        int rows = Math.Min(Height, frame.Height);
        int cols = Math.Min(Width, frame.Width);
        if (cols <= 0 || rows <= 0) return;

        // Pixels outside the mask become backgroundBgra in PreserveTransparent mode and 0 in every
        // other mode.
        uint outsideColor = mode == MaskMode.PreserveTransparent ? backgroundBgra : 0u;
        // Reads BGRA bytes as packed 32-bit pixels. On a little-endian machine, alpha lands in the
        // top byte, which the 0x00FFFFFF masks below rely on.
        Span<uint> words = MemoryMarshal.Cast<byte, uint>(frame.Data.AsSpan());
        int stridePixels = frame.Stride / 4;

        for (int y = 0; y < rows; y++)
        {
            // Each row starts at y times the stride, so any padding past cols is never written.
            Span<uint> row = words.Slice(y * stridePixels, cols);
            int cursor = 0;

            int spanBegin = _rowSpanOffset[y];
            int spanEnd = _rowSpanOffset[y + 1];
            for (int i = spanBegin; i < spanEnd; i++)
            {
                int s = Math.Min(_spanStart[i], cols);
                int e = Math.Min(_spanEnd[i], cols);

                // Fills the gap from the previous span's end up to this span's start.
                if (s > cursor)
                    row.Slice(cursor, s - cursor).Fill(outsideColor);

                // StraightAlpha makes every span pixel opaque. Edge pixels inside the span are
                // then overwritten with their real alpha further down.
                if (mode == MaskMode.StraightAlpha && e > s)
                    SetAlphaRun(row, s, e, 255);

                // Spans clamped past cols collapse to empty, and the tail fill below covers
                // whatever remains.
                cursor = Math.Max(cursor, e);
            }

            if (cursor < cols)
                row.Slice(cursor, cols - cursor).Fill(outsideColor);

            // Piksel tepi yang sebagian transparan. Di sinilah kualitas
            // kurva melengkung ditentukan, jadi di sinilah kita sedia
            // alpha 8-bit penuh — bukan biner.
            int edgeBegin = _rowEdgeOffset[y];
            int edgeEnd = _rowEdgeOffset[y + 1];
            for (int i = edgeBegin; i < edgeEnd; i++)
            {
                int x = _edgeX[i];
                // Edges beyond the frame width are skipped, matching the clamp applied to spans.
                if (x >= cols) continue;

                byte a = _edgeAlpha[i];
                // In modes other than PreserveTransparent, the color is kept and only the alpha is
                // replaced. For example, 0xFF336699 with edge alpha 128 becomes 0x80336699.
                row[x] = mode == MaskMode.PreserveTransparent
                    ? BlendTowardBackground(row[x], a, backgroundBgra)
                    : (row[x] & 0x00FFFFFFu) | ((uint)a << 24);
            }
        }
    }

    private static void SetAlphaRun(Span<uint> row, int start, int end, byte value)
    {
        // Keeps the color channels and overwrites only the top alpha byte.
        uint a = (uint)value << 24;
        for (int x = start; x < end; x++)
            row[x] = (row[x] & 0x00FFFFFFu) | a;
    }

    /// <summary>
    /// Mixes source and background per channel by alpha and always returns an opaque pixel,
    /// ignoring the source's own alpha. For example, source blue 200 over background blue 0 at
    /// alpha 128 gives (25600 + 0 + 127) / 255 = 100.
    /// </summary>
    private static uint BlendTowardBackground(uint source, byte alpha, uint background)
    {
        int a = alpha;
        int inverse = 255 - a;

        int sb = (int)source & 0xFF;
        int sg = (int)(source >> 8) & 0xFF;
        int sr = (int)(source >> 16) & 0xFF;

        int bb = (int)background & 0xFF;
        int bg = (int)(background >> 8) & 0xFF;
        int br = (int)(background >> 16) & 0xFF;

        // Adding 127 before dividing by 255 rounds to the nearest value instead of truncating.
        uint ob = (uint)((sb * a + bb * inverse + 127) / 255);
        uint og = (uint)((sg * a + bg * inverse + 127) / 255);
        uint or = (uint)((sr * a + br * inverse + 127) / 255);

        return 0xFF000000u | (or << 16) | (og << 8) | ob;
    }
}
