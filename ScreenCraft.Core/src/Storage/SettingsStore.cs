using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Storage;

public static class SettingsStore
{
    /// <summary>
    /// Shared with AppSettings.Clone so copies round-trip exactly like the file; enums are written
    /// as names.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Muat pengaturan dari disk. Mengembalikan instance default jika gagal baca/parse.
    /// Tidak pernah melempar exception — lebih baik pakai default daripada gagal start.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            AppPaths.EnsureDirectories();
            if (!File.Exists(AppPaths.SettingsFile))
                return CreateDefault();

            // Properties missing from the file keep their initializer defaults.
            var json = File.ReadAllText(AppPaths.SettingsFile);
            var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
            if (settings is null)
                return CreateDefault();

            // Pastikan folder output minimal ada isinya
            if (string.IsNullOrWhiteSpace(settings.Output.Directory))
                settings.Output.Directory = AppPaths.DefaultOutputDirectory;

            return settings;
        }
        catch (Exception)
        {
            return CreateDefault();
        }
    }

    /// <summary>
    /// Only the output folder needs filling; everything else comes from the initializers.
    /// </summary>
    private static AppSettings CreateDefault() => new()
    {
        Output = new OutputOptions
        {
            Directory = AppPaths.DefaultOutputDirectory
        }
    };

    /// <summary>
    /// Simpan pengaturan ke disk, atomik (tulis .tmp lalu rename).
    /// Mengembalikan true kalau berhasil.
    /// </summary>
    public static bool Save(AppSettings settings)
    {
        try
        {
            AppPaths.EnsureDirectories();
            var tempFile = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(tempFile, JsonSerializer.Serialize(settings, JsonOptions));
            // The file is replaced only after the temp file is fully written, so a failed write
            // leaves the previous settings intact.
            File.Move(tempFile, AppPaths.SettingsFile, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
