namespace ScreenCraft.Core.Models;

/// <summary>
/// Rows are tightly packed, so the array is expected to hold Width * Height * 4 bytes.
/// </summary>
public sealed record OverlayImage(
    int Width,
    int Height,
    byte[] PremultipliedBgra);  // BGRA, alpha premultiplied, baris atas dulu
