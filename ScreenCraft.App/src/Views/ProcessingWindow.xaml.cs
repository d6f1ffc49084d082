using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using ScreenCraft.App.ViewModels;

namespace ScreenCraft.App.Views;

/// <summary>
/// Jendela yang tampil selama pascapemrosesan berjalan: tahap dan kemajuan dari
/// MainViewModel (ProcessingText, ProcessingFraction, ProcessingIndeterminate) serta
/// lama waktu berjalan sejak jendela muncul. Ditutup oleh MainWindow setelah pemrosesan
/// selesai atau gagal.
/// </summary>
public partial class ProcessingWindow : Window
{
    /// <summary>
    /// Time is measured from construction, so the count starts when the window is created, not when
    /// the recorder entered PostProcessing.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public ProcessingWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The timer updates twice a second so whole seconds appear on time; 2.9 s shows as 2
        // because the value is truncated.
        _timer.Tick += (_, _) => ElapsedText.Text =
            $"Berjalan {(int)_clock.Elapsed.TotalSeconds} detik";
        _timer.Start();
        ElapsedText.Text = "Berjalan 0 detik";
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer is stopped on close so it stops updating the closed window.
        _timer.Stop();
        base.OnClosed(e);
    }
}
