/*
 * Lists top-level windows that can be offered as capture targets and resolves a window from a
 * screen point. Enumerate walks every top-level window and drops the shell window and windows that
 * are hidden, minimized unless requested, child, tool, cloaked, untitled, owned by this process,
 * or under 32 pixels on a side, keeping the rest in enumeration order. FromPoint climbs from the
 * hit window to its root and applies fewer checks. GetBounds prefers DWM extended frame bounds and
 * falls back to GetWindowRect.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ScreenCraft.Core.Interop;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Capture;

public static class WindowEnumerator
{
    private const int DWM_CLOAKED_NONE = 0;
    private const int GWL_STYLE = -16;
    private const long WS_CHILD = 0x40000000L;

    public static IReadOnlyList<WindowInfo> Enumerate(bool includeMinimized = false)
    {
        var results = new List<WindowInfo>();
        // This process's own windows are excluded, so the recorder's UI never appears as a target.
        int ownPid = Environment.ProcessId;
        var shell = NativeMethods.GetShellWindow();

        NativeMethods.EnumWindows((hWnd, _) =>
        {
            if (hWnd == shell)
            {
                return true;
            }

            if (!NativeMethods.IsWindowVisible(hWnd))
            {
                return true;
            }

            if (!includeMinimized && NativeMethods.IsIconic(hWnd))
            {
                return true;
            }

            long style = NativeMethods.GetWindowLongPtr(hWnd, GWL_STYLE).ToInt64();

            if ((style & WS_CHILD) != 0)
            {
                return true;
            }

            long exStyle = NativeMethods.GetWindowLongPtr(hWnd, NativeMethods.GWL_EXSTYLE).ToInt64();

            if ((exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0)
            {
                return true;
            }

            // A window counts as cloaked only when the query succeeds and returns nonzero; if the
            // query fails, the window is kept.
            if (NativeMethods.DwmGetWindowAttribute(
                    hWnd,
                    NativeMethods.DWMWA_CLOAKED,
                    out int cloaked,
                    sizeof(int)) == 0 && cloaked != DWM_CLOAKED_NONE)
            {
                return true;
            }

            string title = GetTitle(hWnd);
            if (string.IsNullOrWhiteSpace(title))
            {
                return true;
            }

            NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);

            if ((int)pid == ownPid)
            {
                return true;
            }

            var bounds = GetBounds(hWnd);
            // Either side under 32 pixels drops the window; for example, 500x20 is skipped.
            if (bounds.Width < 32 || bounds.Height < 32)
            {
                return true;
            }

            results.Add(new WindowInfo(hWnd, title, GetProcessName((int)pid), (int)pid, bounds));

            return true;
        }, IntPtr.Zero);

        return results;
    }

    public static WindowInfo? FromPoint(PixelPoint point)
    {
        var hit = NativeMethods.WindowFromPoint(new POINT { X = point.X, Y = point.Y });
        if (hit == IntPtr.Zero)
        {
            return null;
        }

        // Climbs from a child control to its top-level window so the whole window is selected.
        var root = NativeMethods.GetAncestor(hit, NativeMethods.GA_ROOT);
        if (root == IntPtr.Zero)
        {
            root = hit;
        }

        NativeMethods.GetWindowThreadProcessId(root, out uint pid);

        // Unlike Enumerate, no visibility, style, cloak or title checks follow, so an untitled
        // window can be returned.
        if ((int)pid == Environment.ProcessId)
        {
            return null;
        }

        string title = GetTitle(root);
        var bounds = GetBounds(root);
        if (bounds.IsEmpty)
        {
            return null;
        }

        return new WindowInfo(root, title, GetProcessName((int)pid), (int)pid, bounds);
    }

    public static PixelRect GetBounds(IntPtr hWnd)
    {
        int rectSize = Marshal.SizeOf<RECT>();

        // DWM bounds are used only when the query succeeds with positive size; otherwise
        // GetWindowRect is used, and an empty default rectangle is returned if that also fails.
        if (NativeMethods.DwmGetWindowAttribute(
                hWnd,
                NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                out RECT framed,
                rectSize) == 0 && framed.Width > 0 && framed.Height > 0)
        {
            return PixelRect.FromLtrb(framed.Left, framed.Top, framed.Right, framed.Bottom);
        }

        if (!NativeMethods.GetWindowRect(hWnd, out var rect))
        {
            return default;
        }

        return PixelRect.FromLtrb(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    public static bool IsAlive(IntPtr hWnd) => hWnd != IntPtr.Zero && NativeMethods.IsWindow(hWnd);

    private static string GetTitle(IntPtr hWnd)
    {
        int length = NativeMethods.GetWindowTextLength(hWnd);
        if (length <= 0)
        {
            return string.Empty;
        }

        // Leaves one extra slot for the terminating null; the copied count then trims the string
        // to the actual text.
        var buffer = new char[length + 1];
        int copied = NativeMethods.GetWindowText(hWnd, buffer, buffer.Length);

        return copied > 0 ? new string(buffer, 0, copied) : string.Empty;
    }

    private static string GetProcessName(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch
        {
            // A process that has exited or cannot be opened yields "?" instead of failing the
            // whole enumeration.
            return "?";
        }
    }
}
