/*
 * Lists display monitors through the Win32 monitor enumeration callback. It builds one MonitorInfo
 * per monitor with its device name, a readable name, full and work-area rectangles, primary flag
 * and effective DPI. FromPoint, FromWindow and BestMatchFor each run a fresh Enumerate and match
 * against that list, so they follow the current layout but repeat the native enumeration on every
 * call. VirtualScreenBounds reads four system metrics directly and does not use the list.
 */
using System.Runtime.InteropServices;
using ScreenCraft.Core.Interop;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Capture;

public static class MonitorEnumerator
{
    public static IReadOnlyList<MonitorInfo> Enumerate()
    {
        var results = new List<MonitorInfo>();

        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, ref rect, _) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>(), szDevice = string.Empty };

            // A monitor whose info query fails is skipped, and returning true keeps the
            // enumeration going for the remaining monitors.
            if (!NativeMethods.GetMonitorInfo(monitor, ref info))
            {
                return true;
            }

            // Stays at 96 when the effective-DPI query fails or reports zero.
            uint dpi = 96;

            if (NativeMethods.GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out var dpiX, out _) == 0 && dpiX > 0)
            {
                dpi = dpiX;
            }

            bool primary = (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0;

            // results.Count is read before Add, so the third monitor found gets index 2 and, if it
            // is not primary and has no device string, the name "Layar 3".
            results.Add(new MonitorInfo(
                monitor,
                info.szDevice ?? string.Empty,
                ResolveFriendlyName(info.szDevice, results.Count, primary),
                ToPixelRect(info.rcMonitor),
                ToPixelRect(info.rcWork),
                primary,
                dpi));

            return true;
        }, IntPtr.Zero);

        // Primary monitor first; OrderByDescending is stable, so the rest keep their enumeration
        // order.
        return results.OrderByDescending(m => m.IsPrimary).ToList();
    }

    public static MonitorInfo? FromPoint(PixelPoint point)
    {
        var pt = new POINT { X = point.X, Y = point.Y };
        var handle = NativeMethods.MonitorFromPoint(pt, NativeMethods.MONITOR_DEFAULTTONEAREST);

        // Returns null if the handle from the nearest-monitor lookup is not among the freshly
        // enumerated monitors.
        return Enumerate().FirstOrDefault(m => m.Handle == handle);
    }

    public static MonitorInfo? FromWindow(IntPtr hWnd)
    {
        var handle = NativeMethods.MonitorFromWindow(hWnd, NativeMethods.MONITOR_DEFAULTTONEAREST);

        return Enumerate().FirstOrDefault(m => m.Handle == handle);
    }

    public static MonitorInfo? BestMatchFor(PixelRect rect)
    {
        var monitors = Enumerate();

        if (monitors.Count == 0)
        {
            return null;
        }

        var center = rect.Center;

        // The monitor containing the rectangle's center wins outright; overlap area is only
        // compared when the center falls outside every monitor, such as in a gap between them.
        var containing = monitors.FirstOrDefault(m => m.Bounds.Contains(center));

        if (containing != null)
        {
            return containing;
        }

        // Ties in area keep list order because the sort is stable, so with no overlap at all the
        // first monitor, the primary one if present, is returned.
        return monitors
            .Select(m => (Monitor: m, Area: AreaOf(m.Bounds.Intersect(rect))))
            .OrderByDescending(x => x.Area)
            .First()
            .Monitor;
    }

    public static PixelRect VirtualScreenBounds()
    {
        int x = NativeMethods.GetSystemMetrics(76);
        int y = NativeMethods.GetSystemMetrics(77);
        int width = NativeMethods.GetSystemMetrics(78);
        int height = NativeMethods.GetSystemMetrics(79);

        return new PixelRect(x, y, width, height);
    }

    /// <summary>
    /// Multiplies as long so a very large width times height cannot overflow int.
    /// </summary>
    private static long AreaOf(PixelRect r) => (long)r.Width * r.Height;

    private static PixelRect ToPixelRect(RECT r) => PixelRect.FromLtrb(r.Left, r.Top, r.Right, r.Bottom);

    private static string ResolveFriendlyName(string? deviceName, int index, bool isPrimary)
    {
        if (!string.IsNullOrEmpty(deviceName))
        {
            var device = new DISPLAY_DEVICE
            {
                cb = Marshal.SizeOf<DISPLAY_DEVICE>(),
                DeviceName = string.Empty,
                DeviceString = string.Empty,
                DeviceID = string.Empty,
                DeviceKey = string.Empty
            };

            // Queries the first display device under this monitor's device name; its trimmed
            // DeviceString becomes the name, otherwise a numbered fallback is used.
            if (NativeMethods.EnumDisplayDevices(deviceName, 0, ref device, 0) &&
                !string.IsNullOrWhiteSpace(device.DeviceString))
            {
                return device.DeviceString.Trim();
            }
        }

        return isPrimary ? "Layar utama" : $"Layar {index + 1}";
    }
}
