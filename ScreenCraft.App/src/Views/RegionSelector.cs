using System.Windows;
using ScreenCraft.App.Services;
using ScreenCraft.App.ViewModels;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;

namespace ScreenCraft.App.Views;

/// <summary>
/// Monitor and Shape are declared non-null, so whoever completes the session must set both; Window
/// may be null.
/// </summary>
public sealed record SelectionResult
{
    public CaptureShape Shape { get; init; } = null!;
    public WindowInfo? Window { get; init; }
    public MonitorInfo Monitor { get; init; } = null!;
}

public sealed class SelectionSession
{
    public SelectorMode Mode { get; private set; }
    public int CornerRadius { get; }
    public Task<SelectionResult> Completed => _completion.Task;
    public event Action<SelectorMode>? ModeChanged;

    /// <summary>
    /// Continuations run asynchronously so the awaiting PickAsync, which closes every selector
    /// window, does not run inside the caller of Complete.
    /// </summary>
    private readonly TaskCompletionSource<SelectionResult> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SelectionSession(SelectorMode initialMode, int cornerRadius)
    {
        Mode = initialMode;
        // Negative radii are clamped to zero.
        CornerRadius = Math.Max(0, cornerRadius);
    }

    public void ChangeMode(SelectorMode mode)
    {
        // Setting the current mode again raises no ModeChanged.
        if (Mode == mode)
        {
            return;
        }

        Mode = mode;
        ModeChanged?.Invoke(mode);
    }

    /// <summary>
    /// Only the first result counts; later calls from other monitors' windows are ignored.
    /// </summary>
    public void Complete(SelectionResult result) => _completion.TrySetResult(result);
}

public static class RegionSelector
{
    /// <summary>Aspect ratio (W:H) to lock the selection to during picking.
    /// 0 means free (no lock). Set this from the main window's dimension
    /// input before calling <see cref="PickAsync"/> — the per-window selector
    /// reads it on mouse-drag and shape-restoration so the user always sees
    /// a rectangle matching the captured output's ratio.</summary>
    public static double AspectRatio { get; set; }

    /// <summary>
    /// Shows a per-monitor dimming window on every screen and waits for ONE
    /// window to finish a selection. Returns null when there is no monitor
    /// to select on.
    /// </summary>
    public static async Task<SelectionResult?> PickAsync(SelectorMode initialMode, int cornerRadius)
    {
        var monitors = Core.Capture.MonitorEnumerator.Enumerate();
        if (monitors.Count == 0) return null;

        var session = new SelectionSession(initialMode, cornerRadius);
        var windows = new List<RegionSelectorWindow>();
        foreach (var m in monitors)
        {
            // Only the primary monitor's window hosts the toolbar; with no primary monitor none is
            // activated.
            var w = new RegionSelectorWindow(m, session, hostsToolbar: m.IsPrimary);
            windows.Add(w);
            w.Show();
        }

        // Give keyboard focus to whichever window hosts the toolbar (primary).
        windows.FirstOrDefault(w => w.IsToolbarHost)?.Activate();

        try
        {
            return await session.Completed;
        }
        finally
        {
            // Closes every window whether the selection finished or threw; a failure closing one
            // does not stop the others.
            foreach (var w in windows)
            {
                try { w.CloseSilently(); } catch { }
            }
        }
    }
}
