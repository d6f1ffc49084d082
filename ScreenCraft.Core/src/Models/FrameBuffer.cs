/*
 * Holds one frame as tightly packed 4-byte pixels with no row padding, plus a timestamp. The
 * backing array only grows, because Resize reuses it when it is large enough. So Data can be
 * longer than ByteLength, and copy, clear and export all work on ByteLength rather than
 * Data.Length.
 */
using System;

namespace ScreenCraft.Core.Models;

public sealed class FrameBuffer
{
    public byte[] Data { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Stride { get; private set; }
    public TimeSpan Timestamp { get; set; }

    public FrameBuffer(int width, int height)
    {
        Width = width;
        Height = height;
        Stride = width * 4;
        // checked turns a size overflow into an OverflowException instead of a wrongly sized
        // array.
        Data = new byte[checked(Stride * height)];
    }

    public int ByteLength => Stride * Height;

    public void Resize(int width, int height)
    {
        if (width == Width && height == Height) return;
        Width = width;
        Height = height;
        Stride = width * 4;
        var required = checked(Stride * height);
        // Shrinking keeps the old array with its stale bytes; only growth reallocates, and the
        // earlier contents are then lost.
        if (Data.Length < required) Data = new byte[required];
    }

    public void CopyFrom(FrameBuffer other)
    {
        Resize(other.Width, other.Height);
        // Only other.ByteLength bytes are copied, so any extra length in other's backing array is
        // ignored.
        Buffer.BlockCopy(other.Data, 0, Data, 0, other.ByteLength);
        Timestamp = other.Timestamp;
    }

    public void Clear() => Array.Clear(Data, 0, ByteLength);

    /// Returns Data, or a copy trimmed to exactly ByteLength bytes when Data is larger.
    public byte[] ToExactArray()
    {
        // When the sizes match, the live array itself is returned, so writes to it change the
        // frame.
        if (Data.Length == ByteLength) return Data;
        var copy = new byte[ByteLength];
        Buffer.BlockCopy(Data, 0, copy, 0, ByteLength);
        return copy;
    }
}
