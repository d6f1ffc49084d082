using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ScreenCraft.Core.Encoding;

/// <summary>Mencari ffmpeg: lokasi dari Pengaturan, lalu di samping aplikasi, lalu PATH.</summary>
public static partial class FFmpegLocator
{
    // Plain "ffmpeg" is the name on Linux, where the tests run against the system build.
    private static readonly string[] ExecutableNames = ["ffmpeg.exe", "ffmpeg"];

    /// <summary>Diisi dari pengaturan saat aplikasi mulai; dipakai hanya bila berkasnya memang ada.</summary>
    public static string? OverridePath { get; set; }

    public static string? Find()
    {
        if (!string.IsNullOrWhiteSpace(OverridePath) && File.Exists(OverridePath))
        {
            return OverridePath;
        }
        string beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(beside))
        {
            return beside;
        }
        string[] directories = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (string directory in directories)
        {
            foreach (string name in ExecutableNames)
            {
                // Windows PATH entries may be quoted.
                string candidate = Path.Combine(directory.Trim('"'), name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
        return null;
    }

    public static string Require() => Find() ?? throw new InvalidOperationException(
        "ffmpeg tidak ditemukan. Taruh ffmpeg.exe di PATH, di samping aplikasi, atau atur lokasinya di Pengaturan.");

    /// <summary>Keluaran <c>ffmpeg -version</c>; null bila ffmpeg tidak ada atau gagal dijalankan.</summary>
    public static string? QueryVersion()
    {
        string? ffmpeg = Find();
        if (ffmpeg is null)
        {
            return null;
        }
        try
        {
            var psi = new ProcessStartInfo(ffmpeg, "-version")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            using var process = Process.Start(psi);
            if (process is null)
            {
                return null;
            }
            // The output is a few KB, so reading it to the end before waiting cannot deadlock.
            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(TimeSpan.FromSeconds(10)))
            {
                process.Kill();
                return null;
            }
            return process.ExitCode == 0 && output.Length > 0 ? output : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The token after "ffmpeg version" as the build names it ("7.0", "n7.0", "6.1.1-3ubuntu5",
    /// "2024-05-13-git-..."); builds number themselves too differently to normalise further.
    /// </summary>
    public static string? ParseVersion(string? versionOutput)
    {
        if (versionOutput is null)
        {
            return null;
        }
        var match = VersionPattern().Match(versionOutput);
        return match.Success ? match.Groups[1].Value : null;
    }

    [GeneratedRegex(@"^ffmpeg version (\S+)", RegexOptions.Multiline)]
    private static partial Regex VersionPattern();
}
