using System.Text.Json;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.Core.Encoding;

/// <summary>
/// Nama dan lokasi semua berkas satu rekaman (atau satu tangkapan layar): hasil di folder output,
/// berkas kerja di <see cref="AppPaths.WorkDirectory"/>.
/// </summary>
public sealed class RecordingSession
{
    /// <summary>Every extension a session writes next to its base name, so none of them is overwritten.</summary>
    private static readonly string[] OutputExtensions = [".mp4", ".webm", ".png", ".jpg", ".json"];
    private static readonly JsonSerializerOptions MetadataJson = new() { WriteIndented = true };

    private RecordingSession(string directory, string baseName, DateTime startedAt)
    {
        Directory = directory;
        BaseName = baseName;
        StartedAt = startedAt;
    }

    public string Directory { get; }
    public string BaseName { get; }
    public DateTime StartedAt { get; }
    public string Mp4Path => Path.Combine(Directory, BaseName + ".mp4");
    public string WebMPath => Path.Combine(Directory, BaseName + ".webm");
    public string TemporaryMp4Path => Path.Combine(AppPaths.WorkDirectory, BaseName + "_live.mp4");

    /// <summary>Video lossless dengan alpha (FFV1 dalam MKV) untuk pasca-proses.</summary>
    public string IntermediatePath => Path.Combine(AppPaths.WorkDirectory, BaseName + "_lossless.mkv");
    public string MaskPath => Path.Combine(AppPaths.WorkDirectory, BaseName + "_mask.png");

    /// <summary>
    /// {date} dan {time} pada pola diganti waktu mulai; bila nama itu sudah dipakai di folder
    /// output, diberi akhiran _2, _3, dan seterusnya.
    /// </summary>
    public static RecordingSession Create(OutputOptions output)
    {
        string directory = string.IsNullOrWhiteSpace(output.Directory)
            ? AppPaths.DefaultOutputDirectory
            : output.Directory;
        System.IO.Directory.CreateDirectory(directory);
        // ffmpeg writes the intermediate and temporary files here and does not create folders.
        System.IO.Directory.CreateDirectory(AppPaths.WorkDirectory);

        DateTime startedAt = DateTime.Now;
        string stem = output.FileNamePattern
            .Replace("{date}", startedAt.ToString("yyyyMMdd"))
            .Replace("{time}", startedAt.ToString("HHmmss"));
        stem = string.Concat(stem.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
        if (stem.Length == 0)
        {
            // A pattern cleared in the settings would otherwise give files named ".mp4".
            stem = "ScreenCraft";
        }

        string baseName = stem;
        for (int suffix = 2; IsTaken(directory, baseName); suffix++)
        {
            baseName = $"{stem}_{suffix}";
        }
        return new RecordingSession(directory, baseName, startedAt);
    }

    /// <summary>Menulis metadata sebagai JSON berindentasi di samping hasil rekaman.</summary>
    public void WriteMetadata(object metadata) => File.WriteAllText(
        Path.Combine(Directory, BaseName + ".json"),
        JsonSerializer.Serialize(metadata, metadata.GetType(), MetadataJson));

    /// <summary>
    /// Removes the mask and, unless kept, the intermediate. The temporary MP4 is left to the
    /// controller, which may still move it into the output folder.
    /// </summary>
    public void CleanupWorkFiles(bool keepIntermediate)
    {
        TryDelete(MaskPath);
        if (!keepIntermediate)
        {
            TryDelete(IntermediatePath);
        }
    }

    private static bool IsTaken(string directory, string baseName) =>
        OutputExtensions.Any(extension => File.Exists(Path.Combine(directory, baseName + extension)));

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
            // A locked work file is removed by AppPaths.CleanWorkDirectory at the next start.
        }
    }
}
