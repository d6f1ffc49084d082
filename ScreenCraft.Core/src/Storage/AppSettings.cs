using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Storage;

/// <summary>
/// Tombol hotkey global yang dipakai ScreenCraft (record/pause/
/// screenshot/grab frame/toolbox). Key = VK_ code (parameter vk
/// RegisterHotKey), BUKAN WPF Key enum / scan code.
/// </summary>
public sealed class HotkeyBinding
{
    /// <summary>Bitmask modifier RegisterHotKey: 0x1 Alt, 0x2 Ctrl, 0x4 Shift.</summary>
    public uint Modifiers { get; set; }

    /// <summary>VK code key, seperti VK_R 0x52, VK_P 0x50, VK_S 0x53,
    /// VK_G 0x47, VK_T 0x54.</summary>
    public uint Key { get; set; }

    /// <summary>Preset binding: <paramref name="modifiers"/> = bitmask
    /// RegisterHotKey (MOD_CONTROL 0x2 | MOD_SHIFT 0x4 dst), <paramref
    /// name="key"/> = VK code. Contoh: Create(0x2|0x4, 0x52) = Ctrl+Shift+R.</summary>
    public static HotkeyBinding Create(uint modifiers, uint key)
        => new() { Modifiers = modifiers, Key = key };

    /// <summary>
    /// A file without this property keeps true, because System.Text.Json leaves initializer values
    /// for absent properties.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// Pengaturan persistent, disimpan sebagai JSON di ConfigDirectory.
/// </summary>
public sealed class AppSettings
{
    public OutputOptions Output { get; set; } = new();
    public AudioOptions Audio { get; set; } = new();
    public bool HideAreaFrameInCapture { get; set; }
    public bool HideCaptureBorder { get; set; } = true;
    public int DefaultCornerRadius { get; set; } = 24;
    public bool MinimizeToTrayOnRecord { get; set; } = true;
    public bool ShowCountdown { get; set; } = true;
    public int CountdownSeconds { get; set; } = 3;
    public string? FFmpegPath { get; set; }

    /// <summary>
    /// Each property gets its own binding instance, so editing one settings object never changes
    /// another.
    /// </summary>
    public HotkeyBinding StartStop { get; set; } = HotkeyBinding.Create(0x1 | 0x2, 0x52);      // Ctrl+Alt+R
    public HotkeyBinding PauseResume { get; set; } = HotkeyBinding.Create(0x1 | 0x2, 0x50);  // Ctrl+Alt+P
    public HotkeyBinding Screenshot { get; set; } = HotkeyBinding.Create(0x1 | 0x2, 0x53);   // Ctrl+Alt+S
    public HotkeyBinding GrabFrame { get; set; } = HotkeyBinding.Create(0x1 | 0x2, 0x47);    // Ctrl+Alt+G
    public HotkeyBinding ShowToolbox { get; set; } = HotkeyBinding.Create(0x1 | 0x2, 0x54);  // Ctrl+Alt+T

    public WebcamOptions Webcam { get; set; } = new();
    public bool PlaySoundOnStart { get; set; }
    public CursorOptions Cursor { get; set; } = new();

    /// <summary>
    /// Deep copy through JSON with the same options as the settings file, so the copy shares no
    /// nested objects and holds only what gets serialized. Falls back to defaults if the result is
    /// null.
    /// </summary>
    public AppSettings Clone()
    {
        var json = System.Text.Json.JsonSerializer.Serialize(this, SettingsStore.JsonOptions);
        return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json, SettingsStore.JsonOptions) ?? new AppSettings();
    }
}
