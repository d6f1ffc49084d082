/*
 * Shows a full-screen countdown that is excluded from screen capture. RunAsync shows the window,
 * starts a one-second DispatcherTimer, and returns a task. The task completes when the count
 * reaches zero or when the window is closed early.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ScreenCraft.App.Services;
using ScreenCraft.Core.Capture;

namespace ScreenCraft.App.Views;

/// <summary>
/// A short full-screen countdown before recording starts.
/// </summary>
public partial class CountdownWindow : Window
{
    private readonly int _seconds;
    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not run inline inside the Tick or
    /// Close handlers.
    /// </summary>
    private readonly TaskCompletionSource _completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private System.Windows.Threading.DispatcherTimer? _timer;
    private int _remaining;

    public CountdownWindow(int seconds)
    {
        InitializeComponent();
        // The count is clamped to 1–10 seconds, so 0 becomes 1 and 15 becomes 10.
        _seconds = Math.Clamp(seconds, 1, 10);
        _remaining = _seconds;
        NumberText.Text = _remaining.ToString();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowPlacement.ExcludeFromCapture(this);
    }

    public Task RunAsync()
    {
        Show();
        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += OnTick;
        _timer.Start();

        return _completion.Task;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _remaining--;
        if (_remaining <= 0)
        {
            _timer?.Stop();
            Close();
            _completion.TrySetResult();
            return;
        }

        NumberText.Text = _remaining.ToString();
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer?.Stop();
        base.OnClosed(e);
        // Closing from OnTick also lands here, and TrySetResult makes the second completion a
        // no-op.
        _completion.TrySetResult();
    }
}
