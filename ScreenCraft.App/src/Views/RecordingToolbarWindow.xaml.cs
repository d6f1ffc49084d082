using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ScreenCraft.App.Services;
using ScreenCraft.App.ViewModels;
using ScreenCraft.Core.Capture;

namespace ScreenCraft.App.Views;

/// <summary>
/// Floating toolbar shown during screen recording. Replaces the main window
/// (which is hidden while recording) so the user can see they're recording and
/// has Select + Stop controls; opened as the toolbox before a session, the same
/// button reads Record. Select is disabled while a session runs (the command's
/// CanExecute). Anchored at the bottom-center of the primary monitor; draggable
/// via the panel background.
///
/// Outside any code that switches back to the main window, this window owns
/// no other state — it just binds to the shared MainViewModel.
/// </summary>
public partial class RecordingToolbarWindow : Window
{
    /// <summary>
    /// Shares the main view model: the buttons and the stats bind to it, and the close button reads
    /// ShowWindow from it to bring the main window back.
    /// </summary>
    public RecordingToolbarWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Capture exclusion needs a window handle, which exists from here on; doing it in Loaded would
    /// leave the first frames recordable.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // CRITICAL: without SetWindowDisplayAffinity = WDA_EXCLUDEFROMCAPTURE
        // the recording dot would appear in the recording.
        WindowPlacement.ExcludeFromCapture(this);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PositionAtBottomCenter();
        StartBlink();
    }

    /// <summary>
    /// Bounds are set in physical pixels, so the DIP size is scaled by the primary monitor's scale,
    /// e.g. 200x40 at 1.5 becomes 300x60 with a 24 px gap.
    /// </summary>
    private void PositionAtBottomCenter()
    {
        // Falls back to the first monitor when none is flagged primary; with no monitors the
        // toolbar keeps its default position.
        var primary = MonitorEnumerator.Enumerate().FirstOrDefault(m => m.IsPrimary)
                 ?? MonitorEnumerator.Enumerate().FirstOrDefault();
        if (primary == null) return;

        double scale = WindowPlacement.ScaleOf(primary);
        int w = (int)Math.Round(ActualWidth * scale);
        int h = (int)Math.Round(ActualHeight * scale);
        var wa = primary.WorkArea;
        // Runs from Loaded so ActualWidth and ActualHeight already reflect SizeToContent.
        int x = wa.Left + (wa.Width - w) / 2;
        // 16 px gap from bottom of work area.
        int y = wa.Bottom - h - (int)(16 * scale);
        WindowPlacement.SetPhysicalBounds(this, new Core.Models.PixelRect(x, y, w, h));
    }

    private void StartBlink()
    {
        // One fade takes 0.9 s, so with AutoReverse a full blink lasts 1.8 s.
        var anim = new DoubleAnimation
        {
            From = 1.0,
            To = 0.15,
            Duration = TimeSpan.FromSeconds(0.9),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };
        RecDot.BeginAnimation(OpacityProperty, anim);
    }

    private void OnDragHandle(object sender, MouseButtonEventArgs e)
    {
        try { DragMove(); } catch { /* mouse released too fast */ }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Pop the main window back to present so the app doesn't end up
        // invisible once the toolbar is closed.
        var vm = (MainViewModel)DataContext;
        vm.ShowWindow?.Invoke();
        Close();
    }
}
