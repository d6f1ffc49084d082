/*
 * Describes one window by handle, title, owning process and bounds, with a display string for
 * lists.
 */
namespace ScreenCraft.Core.Models;

public sealed record WindowInfo(
    nint Handle,
    string Title,
    string ProcessName,
    int ProcessId,
    PixelRect Bounds)
{
    /// <summary>
    /// A blank or whitespace-only title falls back to the process name alone.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Title) ? ProcessName : $"{Title} — {ProcessName}";
}
