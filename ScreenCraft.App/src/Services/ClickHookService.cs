using System.Runtime.InteropServices;
using ScreenCraft.Core.Composition;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App.Services;

/// <summary>Position is in desktop physical pixels.</summary>
public sealed class MouseClickEventArgs : EventArgs
{
    public PixelPoint Position { get; }
    public MouseButtonKind Button { get; }

    public MouseClickEventArgs(PixelPoint position, MouseButtonKind button)
    {
        Position = position;
        Button = button;
    }
}

/// <summary>
/// Global low-level mouse hook that reports left and right button presses anywhere on the desktop
/// (for the click ripples in the recording). Installed from the UI thread, whose message loop
/// delivers the hook calls; Clicked is raised inside the hook, so handlers must be quick (Windows
/// drops a hook that stalls input).
/// </summary>
public sealed class ClickHookService : IDisposable
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    // Held in a field: the native hook keeps only a function pointer, so a collected delegate
    // would crash on the next mouse event.
    private readonly HookProc _proc;
    private nint _hook;

    public ClickHookService()
    {
        _proc = OnMouse;
    }

    public event EventHandler<MouseClickEventArgs>? Clicked;

    public void Install()
    {
        if (_hook != 0)
        {
            return;
        }
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
        if (_hook == 0)
        {
            DiagLog.Write($"click hook: SetWindowsHookEx failed ({Marshal.GetLastWin32Error()})");
        }
    }

    public void Uninstall()
    {
        if (_hook == 0)
        {
            return;
        }
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }

    public void Dispose() => Uninstall();

    private nint OnMouse(int code, nint wParam, nint lParam)
    {
        int message = (int)wParam;
        if (code >= 0 && message is WM_LBUTTONDOWN or WM_RBUTTONDOWN)
        {
            // pt is in per-monitor-aware screen coordinates, i.e. physical pixels.
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            var button = message == WM_LBUTTONDOWN ? MouseButtonKind.Left : MouseButtonKind.Right;
            Clicked?.Invoke(this, new MouseClickEventArgs(new PixelPoint(info.X, info.Y), button));
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc proc, nint hMod, uint threadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);
}
