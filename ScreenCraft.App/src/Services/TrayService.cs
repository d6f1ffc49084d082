namespace ScreenCraft.App.Services;

/// <summary>
/// Notification-area icon with its menu. Built on the UI thread; WinForms' NotifyIcon gets its
/// messages from the WPF dispatcher loop, so the events are raised on the UI thread too.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private readonly System.Windows.Forms.ToolStripMenuItem _toggleItem;

    public TrayService()
    {
        _toggleItem = new System.Windows.Forms.ToolStripMenuItem("Mulai rekam", null,
            (_, _) => ToggleRecordingRequested?.Invoke(this, EventArgs.Empty));
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(_toggleItem);
        menu.Items.Add("Tampilkan ScreenCraft", null, (_, _) => ShowWindowRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Keluar", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        _icon = new System.Windows.Forms.NotifyIcon
        {
            // The exe's own icon; without an icon resource that is the generic program icon.
            Icon = (Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null)
                ?? System.Drawing.SystemIcons.Application,
            Text = "ScreenCraft",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => ShowWindowRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ToggleRecordingRequested;
    public event EventHandler? ShowWindowRequested;
    public event EventHandler? ExitRequested;

    public void ShowRecordingState(bool recording)
    {
        _toggleItem.Text = recording ? "Stop rekam" : "Mulai rekam";
        _icon.Text = recording ? "ScreenCraft - sedang merekam" : "ScreenCraft";
    }

    public void Dispose()
    {
        // Hidden first, or the icon lingers in the notification area until the mouse passes it.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
