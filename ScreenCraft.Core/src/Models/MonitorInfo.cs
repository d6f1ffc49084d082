/*
 * Describes one display: its handle, device names, pixel bounds and work area, primary flag, and
 * DPI, plus a scale factor relative to 96 DPI.
 */
namespace ScreenCraft.Core.Models;

public sealed record MonitorInfo(
    nint Handle,                 // HMONITOR
    string DeviceName,           // "\\.\DISPLAY1"
    string FriendlyName,
    PixelRect Bounds,            // desktop space, bukan DPI-scaled
    PixelRect WorkArea,
    bool IsPrimary,
    uint Dpi)
{
    /// <summary>
    /// For example, 144 DPI gives 1.5 and 96 DPI gives 1.0.
    /// </summary>
    public double ScaleFactor => Dpi / 96.0;

    public override string ToString() =>
        $"{FriendlyName} ({Bounds.Width}x{Bounds.Height}{(IsPrimary ? ", utama" : "")})";
}
