using System;
using System.Windows;
using System.Windows.Threading;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App.Views;

/// <summary>
/// Shown by App while the main window is being built; it closes itself once the main window has
/// loaded.
/// </summary>
public partial class SplashWindow : Window
{
    private readonly DispatcherTimer _timer;

    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = AppVersion.Display;
        // App assigns MainWindow and shows it later, at Background priority, and WPF raises no
        // event for that, so a short timer watches for it. Application.MainWindow starts out as
        // this splash (the first window created), hence the reference check.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
            OnTick, Dispatcher);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // Closing only after the main window has loaded matters: with the default
        // OnLastWindowClose shutdown, closing the only open window would end the app.
        if (Application.Current.MainWindow is { IsLoaded: true } main && main != this)
        {
            Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        base.OnClosed(e);
    }
}
