using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App.Services;

/// <summary>
/// Win32 placement for the helper windows that sit over the captured desktop. Bounds are physical
/// pixels, because WPF's Left/Top are DIPs and with per-monitor DPI they don't map reliably across
/// monitors.
/// </summary>
public static class WindowPlacement
{
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// Keeps the window out of every screen capture, ours included. Needs the window handle, so
    /// callers run it from OnSourceInitialized, before the window is first shown.
    /// </summary>
    public static void ExcludeFromCapture(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (!SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE))
        {
            DiagLog.Write($"window: SetWindowDisplayAffinity failed ({Marshal.GetLastWin32Error()}) for {window.GetType().Name}");
        }
    }

    /// <summary>DIP to physical pixel factor of the monitor, e.g. 1.5 at 144 DPI.</summary>
    public static double ScaleOf(MonitorInfo monitor) => monitor.ScaleFactor;

    public static void SetPhysicalBounds(Window window, PixelRect bounds)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        const uint flags = SWP_NOZORDER | SWP_NOACTIVATE;
        SetWindowPos(hwnd, 0, bounds.Left, bounds.Top, bounds.Width, bounds.Height, flags);
        // A move onto a monitor with another DPI makes WPF apply the size Windows suggests in
        // WM_DPICHANGED, which scales ours; the second call restores the exact bounds and is a
        // no-op otherwise.
        SetWindowPos(hwnd, 0, bounds.Left, bounds.Top, bounds.Width, bounds.Height, flags);
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
}
