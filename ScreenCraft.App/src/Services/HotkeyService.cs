using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App.Services;

/// <summary>
/// Display text of a hotkey binding, e.g. "Ctrl+Alt+R"; modifiers always in the order Ctrl, Alt,
/// Shift, Win.
/// </summary>
public static class HotkeyFormatter
{
    private static readonly Dictionary<uint, string> KeyNames = new()
    {
        [0x08] = "Backspace",
        [0x09] = "Tab",
        [0x0D] = "Enter",
        [0x13] = "Pause",
        [0x1B] = "Esc",
        [0x20] = "Space",
        [0x21] = "PgUp",
        [0x22] = "PgDn",
        [0x23] = "End",
        [0x24] = "Home",
        [0x25] = "Left",
        [0x26] = "Up",
        [0x27] = "Right",
        [0x28] = "Down",
        [0x2C] = "PrtSc",
        [0x2D] = "Ins",
        [0x2E] = "Del",
        [0xBA] = ";",
        [0xBB] = "=",
        [0xBC] = ",",
        [0xBD] = "-",
        [0xBE] = ".",
        [0xBF] = "/",
        [0xC0] = "`",
        [0xDB] = "[",
        [0xDC] = "\\",
        [0xDD] = "]",
        [0xDE] = "'",
    };

    /// <summary>A disabled binding, or one without a key, reads "Nonaktif".</summary>
    public static string Describe(HotkeyBinding binding, string separator)
    {
        if (!binding.Enabled || binding.Key == 0)
        {
            return "Nonaktif";
        }
        var parts = new List<string>();
        if ((binding.Modifiers & 0x2) != 0)
        {
            parts.Add("Ctrl");
        }
        if ((binding.Modifiers & 0x1) != 0)
        {
            parts.Add("Alt");
        }
        if ((binding.Modifiers & 0x4) != 0)
        {
            parts.Add("Shift");
        }
        if ((binding.Modifiers & 0x8) != 0)
        {
            parts.Add("Win");
        }
        parts.Add(KeyName(binding.Key));
        return string.Join(separator, parts);
    }

    private static string KeyName(uint key) => key switch
    {
        // VK codes of digits and letters are their ASCII codes.
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)key).ToString(),
        >= 0x60 and <= 0x69 => "Num" + (key - 0x60),
        >= 0x70 and <= 0x87 => "F" + (key - 0x6F),
        _ => KeyNames.TryGetValue(key, out var name) ? name : $"0x{key:X2}",
    };
}

/// <summary>
/// System-wide hotkeys through RegisterHotKey on the window's handle; WM_HOTKEY arrives on the UI
/// thread, so the actions run there. The window's handle must exist (MainWindow creates this on
/// Loaded).
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    // Holding the keys down fires once instead of auto-repeating (e.g. start, stop, start...).
    private const uint MOD_NOREPEAT = 0x4000;

    private readonly nint _hwnd;
    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = new();
    private readonly List<string> _failed = new();
    private int _nextId = 1;

    public HotkeyService(Window window)
    {
        _hwnd = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_hwnd);
        _source.AddHook(WndProc);
    }

    /// <summary>Ids whose hotkey is taken by another application.</summary>
    public IReadOnlyList<string> Failed => _failed;

    /// <summary>A disabled binding, or one without a key, is skipped, not counted as failed.</summary>
    public void Register(string id, HotkeyBinding binding, Action action)
    {
        if (!binding.Enabled || binding.Key == 0)
        {
            return;
        }
        int nativeId = _nextId++;
        if (RegisterHotKey(_hwnd, nativeId, binding.Modifiers | MOD_NOREPEAT, binding.Key))
        {
            _actions[nativeId] = action;
        }
        else
        {
            _failed.Add(id);
        }
    }

    public void UnregisterAll()
    {
        foreach (int nativeId in _actions.Keys)
        {
            UnregisterHotKey(_hwnd, nativeId);
        }
        _actions.Clear();
        _failed.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        _source.RemoveHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _actions.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            action();
        }
        return 0;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
