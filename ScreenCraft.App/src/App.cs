/*
 * Starts the app as a single instance and shows a splash before the main window. A named mutex
 * held for the process lifetime blocks a second copy, and OnExit releases it only when this
 * process created it as owner. Startup prepares the app directories, applies any saved FFmpeg
 * path, and starts an encoder probe without awaiting it. It then routes UI, fatal and
 * unobserved-task exceptions into crash log files and starts a hang watchdog.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenCraft.App.Services;
using ScreenCraft.App.Views;
using ScreenCraft.Core.Encoding;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App;

public partial class App : Application
{
    private static System.Threading.Mutex? _singleInstance;
    /// <summary>
    /// True only when this process created the mutex as initial owner; ReleaseMutex throws on a
    /// mutex the caller does not own.
    /// </summary>
    private static bool _ownsMutex;
    private static ImageSource? _appIcon;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Only one ScreenCraft at a time: recording is global (global
        // hotkeys), so a second instance would double up both.
        _singleInstance = new System.Threading.Mutex(true, "Local\\ScreenCraft.SingleInstance", out bool isFirst);
        _ownsMutex = isFirst;
        if (!isFirst)
        {
            MessageBox.Show("ScreenCraft sudah berjalan.", "ScreenCraft", MessageBoxButton.OK, MessageBoxImage.Information);
            // Shutdown does not stop this method, so the return is what skips the rest of startup
            // for the second instance.
            Shutdown();
            return;
        }

        AppPaths.EnsureDirectories();
        // Runs after EnsureDirectories, so the work directory exists before it is cleaned.
        AppPaths.CleanWorkDirectory();

        var settings = SettingsStore.Load();
        if (!string.IsNullOrWhiteSpace(settings.FFmpegPath))
            FFmpegLocator.OverridePath = settings.FFmpegPath;
        // Discarded on purpose; startup does not wait for the probe to finish.
        _ = HardwareEncoderProbe.ProbeAsync();

        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = args.ExceptionObject as Exception
                ?? new Exception(args.ExceptionObject?.ToString());
            LogCrash(ex, "fatal");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogCrash(args.Exception, "task");
            // Marking it observed keeps the runtime from escalating the unobserved task exception.
            args.SetObserved();
        };

        HangWatchdog.Start(Dispatcher);

        // Every window gets the ScreenCraft icon, so mini-dialogs don't
        // show the generic WPF icon in the taskbar.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnAnyWindowLoaded));

        base.OnStartup(e);

        // Show the splash first and defer constructing the main window to
        // Background priority, so the splash gets to render before the main
        // window is created and shown.
        var splash = new SplashWindow();
        splash.Show();

        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            var main = new MainWindow();
            MainWindow = main;
            main.Show();
        }));
    }

    private static void OnAnyWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Windows that already set their own icon keep it.
        if (sender is not Window window || window.Icon != null) return;
        try
        {
            // The decoded icon is created on first use and cached in a static field, so later
            // windows reuse it.
            _appIcon ??= BitmapFrame.Create(new Uri("pack://application:,,,/Resources/app.ico"));
            window.Icon = _appIcon;
        }
        catch { /* missing icon is cosmetic */ }
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LogCrash(e.Exception, "ui");

        MessageBox.Show(
            $"Terjadi kesalahan tak terduga:\n\n{e.Exception.Message}\n\n" +
            $"Detail disimpan di:\n{AppPaths.LogDirectory}",
            "ScreenCraft",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // Marking it handled keeps the app running after the crash is logged and shown.
        e.Handled = true;
    }

    private static void LogCrash(Exception exception, string kind = "ui")
    {
        try
        {
            AppPaths.EnsureDirectories();
            // The millisecond timestamp keeps crash files written close together from overwriting
            // each other.
            var file = Path.Combine(
                AppPaths.LogDirectory,
                $"crash_{kind}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.log");
            File.WriteAllText(file,
                $"{AppVersion.Display}\r\n" +
                $"Thread: {Environment.CurrentManagedThreadId}\r\n\r\n{exception}");
        }
        catch
        {
            // last-resort handler; nothing else to do
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_ownsMutex) _singleInstance?.ReleaseMutex();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
