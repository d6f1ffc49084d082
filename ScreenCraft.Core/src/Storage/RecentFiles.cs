using System.Globalization;

namespace ScreenCraft.Core.Storage;

public enum RecentFileKind
{
    Video,
    Image,
}

public sealed record RecentFileEntry(string Path, string Name, string Detail, RecentFileKind Kind);

/// <summary>Daftar hasil rekaman dan tangkapan terbaru di folder output.</summary>
public static class RecentFiles
{
    private static readonly CultureInfo Indonesian = CultureInfo.GetCultureInfo("id-ID");

    /// <summary>
    /// The newest videos and images directly in <paramref name="directory"/>, newest first by last
    /// write time. Detail reads like "12,3 MB · 14 Des 2026 10.22 · 1920×1080" (id-ID writes times
    /// with a period); the pixel size is left out when <paramref name="readImageSize"/> throws. A
    /// missing folder gives an empty list.
    /// </summary>
    public static IReadOnlyList<RecentFileEntry> Scan(string directory, int count, Func<string, (int Width, int Height)> readImageSize)
    {
        if (!Directory.Exists(directory))
        {
            return [];
        }

        return new DirectoryInfo(directory).EnumerateFiles()
            .Select(file => (File: file, Kind: KindOf(file.Extension)))
            .Where(item => item.Kind is not null)
            .OrderByDescending(item => item.File.LastWriteTimeUtc)
            .Take(count)
            .Select(item => new RecentFileEntry(
                item.File.FullName,
                item.File.Name,
                Describe(item.File, item.Kind!.Value, readImageSize),
                item.Kind.Value))
            .ToList();
    }

    /// <summary>Only what ScreenCraft writes as output: MP4/WebM videos, PNG/JPEG images.</summary>
    private static RecentFileKind? KindOf(string extension) => extension.ToLowerInvariant() switch
    {
        ".mp4" or ".webm" => RecentFileKind.Video,
        ".png" or ".jpg" or ".jpeg" => RecentFileKind.Image,
        _ => null,
    };

    private static string Describe(FileInfo file, RecentFileKind kind, Func<string, (int Width, int Height)> readImageSize)
    {
        var parts = new List<string>
        {
            FormatSize(file.Length),
            file.LastWriteTime.ToString("d MMM yyyy HH:mm", Indonesian),
        };

        if (kind == RecentFileKind.Image)
        {
            try
            {
                var (width, height) = readImageSize(file.FullName);
                parts.Add($"{width}×{height}");
            }
            catch (Exception)
            {
                // An unreadable or half-written image still gets listed, just without its size.
            }
        }

        return string.Join(" · ", parts);
    }

    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0", Indonesian) + " KB",
        < 1024L * 1024 * 1024 => (bytes / (1024.0 * 1024)).ToString("0.0", Indonesian) + " MB",
        _ => (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", Indonesian) + " GB",
    };
}
