/*
 * Previews one video file, lets the user mark a start and end, and exports that range to a new
 * file by running ffmpeg. Trim state lives in _start, _end and _duration; the mark handlers change
 * it, and RefreshTrimText shows it. A 100 ms timer polls the player position to update the slider
 * and to pause once _end is reached. The _seeking and _updatingSlider flags stop the slider and
 * the player from driving each other in a loop. The export reads its inputs on the UI thread, runs
 * ffmpeg on a worker thread, and raises Exported only after a file is written.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ScreenCraft.Core.Encoding;

namespace ScreenCraft.App.Views;

/// <summary>
/// Editor kecil rekaman: putar pratinjau, tandai titik awal/akhir, ekspor ke file baru
/// tanpa bagian yang dibuang. Potongan dikodekan ulang dengan ffmpeg (-ss sebelum -i,
/// panjangnya lewat -t), jadi durasinya tepat.
/// Pratinjau diputar dari file aslinya dengan rentang dijalankan manual.
/// </summary>
public partial class VideoEditorWindow : Window
{
    private readonly string _sourcePath;
    /// <summary>
    /// The player has no range limit of its own, so this timer is what stops playback at _end.
    /// Because it ticks every 100 ms, playback can run up to about one tick past _end.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };

    /// <summary>
    /// Trim marks are in seconds. A value of 0 means the length is unknown, which turns off the
    /// clamp to the file length in OnMarkEnd and makes OnExport always trim.
    /// </summary>
    private double _duration;
    private double _start;
    private double _end;
    private bool _playing;
    /// <summary>
    /// Set while the mouse button is held on the slider, so that timer ticks do not move the thumb
    /// under the user.
    /// </summary>
    private bool _seeking;
    /// <summary>
    /// Set while code writes SeekSlider.Value, so that OnSeekChanged ignores that change instead of
    /// seeking the player.
    /// </summary>
    private bool _updatingSlider;
    private string? _lastExport;

    /// <summary>Dipanggil setelah sebuah file hasil dibuat, supaya daftar riwayat di jendela utama tahu.</summary>
    public event Action? Exported;

    public VideoEditorWindow(string path)
    {
        InitializeComponent();
        _sourcePath = path;
        FileText.Text = Path.GetFileName(path);
        _timer.Tick += (_, _) => OnTick();
        // Buka lalu tahan di detik pertama supaya bingkai awal terlihat sebelum diputar.
        Player.Source = new Uri(path);
        Player.Play();
        Player.Pause();
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        try { Player.Stop(); Player.Close(); Player.Source = null; } catch { /* sudah tertutup */ }
        base.OnClosed(e);
    }

    // -------------------------------------------------------------- pratinjau

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        _duration = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan.TotalSeconds : 0;
        _start = 0;
        _end = _duration;
        // The minimum of 0.1 keeps the slider usable when the length is unknown.
        SeekSlider.Maximum = Math.Max(0.1, _duration);
        RefreshTrimText();
        RefreshPosition();
    }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        StatusText.Text = "Video tidak bisa diputar di sini: " + e.ErrorException.Message + " Ekspor tetap bisa dicoba memakai penanda potongan.";
    }

    private void OnPlayPause(object sender, RoutedEventArgs e)
    {
        if (_playing)
        {
            Player.Pause();
            _playing = false;
            _timer.Stop();
            PlayButton.Content = "Putar";
            return;
        }
        var pos = Player.Position.TotalSeconds;
        // If playback would start outside the range, or within 50 ms of its end, it jumps to the
        // range start. For example, with a range of 2–10 and a position of 9.97, play restarts at
        // 2 instead of stopping again on the next tick.
        if (pos < _start || pos >= _end - 0.05)
        {
            // Mulai dari awal rentang potongan.
            Player.Position = TimeSpan.FromSeconds(_start);
        }
        Player.Play();
        _playing = true;
        _timer.Start();
        PlayButton.Content = "Jeda";
    }

    private void OnTick()
    {
        if (_playing && Player.Position.TotalSeconds >= _end)
        {
            Player.Pause();
            _playing = false;
            _timer.Stop();
            PlayButton.Content = "Putar";
        }
        RefreshPosition();
    }

    private void RefreshPosition()
    {
        var pos = Player.Position.TotalSeconds;
        if (!_seeking)
        {
            _updatingSlider = true;
            // The value is clamped because the position can exceed Maximum, which is 0.1 when the
            // length is unknown.
            SeekSlider.Value = Math.Min(pos, SeekSlider.Maximum);
            _updatingSlider = false;
        }
        PositionText.Text = Format(pos) + " / " + Format(_duration);
    }

    private void OnSeekDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => _seeking = true;

    private void OnSeekUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _seeking = false;
        Player.Position = TimeSpan.FromSeconds(SeekSlider.Value);
        RefreshPosition();
    }

    private void OnSeekChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingSlider) return;
        // Saat menyeret, pratinjau tidak dibatasi rentang supaya bisa mencari dengan leluasa.
        Player.Position = TimeSpan.FromSeconds(e.NewValue);
        // The text is updated from the slider value directly, since the player position may not
        // have settled yet.
        PositionText.Text = Format(e.NewValue) + " / " + Format(_duration);
    }

    // -------------------------------------------------------------- penandaan

    private void OnMarkStart(object sender, RoutedEventArgs e)
    {
        var pos = Player.Position.TotalSeconds;
        // Keeps the start at least 0.5 s before the end. For example, with an end of 10 and a
        // position of 9.8, the start becomes 9.5. With an end below 0.5, the start becomes 0.
        _start = Math.Min(pos, Math.Max(0, _end - 0.5));
        RefreshTrimText();
    }

    private void OnMarkEnd(object sender, RoutedEventArgs e)
    {
        var pos = Player.Position.TotalSeconds;
        // Keeps the end at least 0.5 s after the start. For example, with a start of 4 and a
        // position of 3, the end becomes 4.5. The clamp to the file length that follows can still
        // leave a shorter range near the end of the file.
        _end = Math.Max(pos, _start + 0.5);
        if (_duration > 0) _end = Math.Min(_end, _duration);
        RefreshTrimText();
    }

    private void OnResetTrim(object sender, RoutedEventArgs e)
    {
        _start = 0;
        _end = _duration;
        RefreshTrimText();
    }

    private void RefreshTrimText()
    {
        StartText.Text = Format(_start);
        EndText.Text = Format(_end);
        LengthText.Text = "Durasi hasil: " + Format(Math.Max(0, _end - _start));
    }

    // ----------------------------------------------------------------- ekspor

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        // A range that is too short would produce a near-empty file, so the export is refused here
        // before ffmpeg runs.
        if (_end - _start < 0.3)
        {
            StatusText.Text = "Rentang potongan terlalu pendek.";
            return;
        }
        ExportButton.IsEnabled = false;
        RevealButton.Visibility = Visibility.Collapsed;
        StatusText.Text = "Mengekspor... (jangan tutup jendela ini)";

        // All inputs are copied into locals on the UI thread. RunFfmpeg runs on a worker thread,
        // where controls cannot be read and the marks could still change.
        var output = NextOutputPath();
        var mute = MuteCheck.IsChecked == true;
        var start = _start;
        var length = _end - _start;
        // A tolerance of 10 ms counts a range that is practically the whole file as untrimmed, so
        // no -ss or -t is passed. With an unknown length the end was set by the user, so it trims.
        var trimmed = start > 0.01 || _duration <= 0 || _end < _duration - 0.01;

        try
        {
            // The await resumes on the UI thread, so the status and buttons below can be changed
            // directly.
            var error = await Task.Run(() => RunFfmpeg(output, start, length, mute, trimmed));
            if (error is null)
            {
                _lastExport = output;
                StatusText.Text = "Tersimpan: " + Path.GetFileName(output);
                RevealButton.Visibility = Visibility.Visible;
                Exported?.Invoke();
            }
            else
            {
                StatusText.Text = "Gagal mengekspor: " + error;
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Gagal mengekspor: " + ex.Message;
        }
        finally
        {
            ExportButton.IsEnabled = true;
        }
    }

    /// <summary>Nama file berdampingan "..._edit.mp4", dilanjutkan bernomor bila sudah ada.</summary>
    private string NextOutputPath()
    {
        // For example, clip.mp4 becomes clip_edit.mp4, then clip_edit2.mp4, then clip_edit3.mp4,
        // skipping names that already exist when this is called.
        var dir = Path.GetDirectoryName(_sourcePath) ?? ".";
        var name = Path.GetFileNameWithoutExtension(_sourcePath);
        var ext = Path.GetExtension(_sourcePath);
        var candidate = Path.Combine(dir, name + "_edit" + ext);
        var i = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(dir, $"{name}_edit{i}{ext}");
            i++;
        }
        return candidate;
    }

    /// <summary>Mengerjakan potongan memakai ffmpeg. Mengembalikan pesan error, atau null bila berhasil.</summary>
    private string? RunFfmpeg(string output, double start, double length, bool mute, bool trimmed)
    {
        var ffmpeg = FFmpegLocator.Require();
        var inv = CultureInfo.InvariantCulture;
        var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        // -y lets ffmpeg overwrite without prompting, since no input is redirected. With the log
        // level set to error, stderr carries only error text, which becomes the returned message.
        foreach (var arg in new[] { "-y", "-hide_banner", "-loglevel", "error" })
            psi.ArgumentList.Add(arg);
        if (trimmed)
        {
            psi.ArgumentList.Add("-ss");
            // Invariant culture forces a dot as the decimal separator, because a comma would break
            // the argument. For example, 12.3456 is written as "12.346".
            psi.ArgumentList.Add(start.ToString("0.###", inv));
        }
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(_sourcePath);
        if (trimmed)
        {
            // Dinyatakan sebagai DURASI (bukan -to) agar tepat panjang yang dipilih.
            psi.ArgumentList.Add("-t");
            psi.ArgumentList.Add(length.ToString("0.###", inv));
        }
        // The codec set depends on the output extension, which is copied from the source file.
        var webm = string.Equals(Path.GetExtension(output), ".webm", StringComparison.OrdinalIgnoreCase);
        // Video selalu distandarkan ke H.264/VP9 supaya muncul di mana pun, bukan di-salin yang
        // bisa saja memakai codec eksotis yang tidak diputar di pemutar biasa.
        foreach (var arg in webm ? new[] { "-c:v", "libvpx-vp9", "-b:v", "0", "-crf", "30" }
                                 : new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "20", "-pix_fmt", "yuv420p", "-movflags", "+faststart" })
            psi.ArgumentList.Add(arg);
        if (mute)
        {
            psi.ArgumentList.Add("-an");
        }
        else
        {
            psi.ArgumentList.Add("-c:a");
            psi.ArgumentList.Add(webm ? "libopus" : "aac");
        }
        psi.ArgumentList.Add(output);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg tidak bisa dijalankan.");
        // stderr is read to the end before waiting for exit. If ffmpeg filled the pipe while
        // nothing was reading it, it would block and never exit.
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode == 0 && File.Exists(output))
            return null;
        // A partial output file is deleted, and any error while deleting it is ignored so that the
        // ffmpeg message is still returned.
        try { if (File.Exists(output)) File.Delete(output); } catch { /* abaikan */ }
        stderr = stderr.Trim();
        // Only the last 400 characters are kept, since they hold the final error. For example,
        // 1000 characters of output are cut to characters 600–999.
        if (stderr.Length > 400) stderr = stderr[^400..];
        return stderr.Length > 0 ? stderr : $"ffmpeg keluar dengan kode {process.ExitCode}.";
    }

    private void OnReveal(object sender, RoutedEventArgs e)
    {
        if (_lastExport is null || !File.Exists(_lastExport)) return;
        // The path is quoted so that a path containing spaces stays a single /select argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _lastExport + "\"") { UseShellExecute = true });
    }

    private static string Format(double seconds)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Minutes are not wrapped at 60, and tenths of a second are truncated. For example, 75.46
        // s gives "01:15.4" and 3700 s gives "61:40.0". Negative values show as "00:00.0".
        return $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 100}";
    }
}
