using System.Diagnostics;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Encoding;

/// <summary>
/// Finds the hardware H.264 encoders that really work here. A build listing h264_nvenc proves
/// nothing without the GPU and driver, so each candidate has to encode one test frame.
/// </summary>
public static class HardwareEncoderProbe
{
    private const string SoftwareEncoder = "libx264";
    private static readonly string[] Candidates = ["h264_nvenc", "h264_qsv", "h264_amf"];
    private static readonly TimeSpan CandidateTimeout = TimeSpan.FromSeconds(20);
    private static readonly object Gate = new();
    private static Task<IReadOnlyList<string>>? _probe;

    public static bool IsProbed => _probe is { IsCompletedSuccessfully: true };

    /// <summary>
    /// One probe per process: the app starts it at launch, and the view model and the controller
    /// await the same task. The token only stops this caller's wait, never the shared probe.
    /// </summary>
    public static Task<IReadOnlyList<string>> ProbeAsync(CancellationToken token = default)
    {
        Task<IReadOnlyList<string>> probe;
        lock (Gate)
        {
            probe = _probe ??= Task.Run(RunProbeAsync);
        }
        return probe.WaitAsync(token);
    }

    /// <summary>Auto mengambil encoder hardware pertama yang lolos uji; selain itu libx264.</summary>
    public static string Resolve(VideoCodecPreference preference)
    {
        var probe = _probe;
        if (preference == VideoCodecPreference.Software || probe is not { IsCompletedSuccessfully: true })
        {
            return SoftwareEncoder;
        }
        return probe.Result.FirstOrDefault() ?? SoftwareEncoder;
    }

    /// <summary>Label singkat untuk lencana status aplikasi.</summary>
    public static string Describe(string? encoder) => encoder switch
    {
        "h264_nvenc" => "NVIDIA NVENC",
        "h264_qsv" => "Intel Quick Sync",
        "h264_amf" => "AMD AMF",
        _ => "CPU (x264)",
    };

    /// <summary>Dipanggil setelah pengaturan disimpan, karena lokasi ffmpeg bisa berubah.</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            _probe = null;
        }
    }

    private static async Task<IReadOnlyList<string>> RunProbeAsync()
    {
        string? ffmpeg = FFmpegLocator.Find();
        if (ffmpeg is null)
        {
            return [];
        }
        // Candidates run side by side; a missing driver fails within a second, a working one
        // needs its device initialised, so waiting for them in turn only adds up.
        bool[] works = await Task.WhenAll(Candidates.Select(encoder => EncodesTestFrameAsync(ffmpeg, encoder)));
        return Candidates.Where((_, i) => works[i]).ToArray();
    }

    private static async Task<bool> EncodesTestFrameAsync(string ffmpeg, string encoder)
    {
        var psi = new ProcessStartInfo(ffmpeg,
            $"-hide_banner -v error -nostdin -f lavfi -i color=black:s=256x256:d=0.1 -frames:v 1 -c:v {encoder} -f null -")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        try
        {
            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }
            // Drained so a chatty failing encoder cannot block on a full stderr pipe.
            _ = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(CandidateTimeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                return false;
            }
            return process.ExitCode == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
