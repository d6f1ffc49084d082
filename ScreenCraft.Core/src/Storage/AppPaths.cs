namespace ScreenCraft.Core.Storage;

/// <summary>
/// Lokasi data mandiri per-aplikasi.
/// </summary>
public static class AppPaths
{
    public const string AppFolderName = "ScreenCraft";

    public const string PortableMarkerFile = "portable.txt";

    /// <summary>True kalau aplikasi jalan di mode portable (file penanda di samping exe).</summary>
    public static bool IsPortable { get; private set; }

    /// <summary>
    /// Portable / AppData, dievaluasi SEKALI per proses saat pertama kali ConfigDirectory
    /// dipakai. Hasilnya stabil selama proses, jadi di-cache.
    /// </summary>
    private static readonly System.Lazy<string> ResolvedConfigDirectory =
        new(ResolveConfigDirectory);

    /// <summary>
    /// Runs once per process through the Lazy. The marker only wins if a test file can be written
    /// and deleted in "data"; otherwise the roaming AppData folder is used.
    /// </summary>
    private static string ResolveConfigDirectory()
    {
        var roamingAppData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppFolderName);

        try
        {
            var exeFolder = AppContext.BaseDirectory;
            if (File.Exists(Path.Combine(exeFolder, PortableMarkerFile)))
            {
                var portableDir = Path.Combine(exeFolder, "data");
                Directory.CreateDirectory(portableDir);
                var testFile = Path.Combine(portableDir, ".write-test");
                File.WriteAllText(testFile, "ok");
                File.Delete(testFile);
                // Set only after the write probe succeeds, so IsPortable stays false until
                // ConfigDirectory is first read.
                IsPortable = true;
                return portableDir;
            }
        }
        catch
        {
            // Folder exe read-only atau tidak ada izin tulis — pakai AppData.
        }

        return roamingAppData;
    }

    /// <summary>
    /// Direktori konfigurasi: folder "data" di samping exe pada mode portable, selain itu AppData Roaming.
    /// </summary>
    public static string ConfigDirectory => ResolvedConfigDirectory.Value;

    /// <summary>
    /// Settings, logs and work folders all follow the portable or AppData choice.
    /// </summary>
    public static string SettingsFile => Path.Combine(ConfigDirectory, "settings.json");

    /// <summary>
    /// Direktori log.
    /// </summary>
    public static string LogDirectory => Path.Combine(ConfigDirectory, "logs");

    /// <summary>
    /// Direktori kerja sementara.
    /// </summary>
    public static string WorkDirectory => Path.Combine(ConfigDirectory, "work");

    /// <summary>
    /// Default folder output rekaman.
    /// </summary>
    public static string DefaultOutputDirectory
    {
        get
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // Falls back to Documents when the Videos folder cannot be resolved.
            if (string.IsNullOrWhiteSpace(dir))
                dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(dir, AppFolderName);
        }
    }

    /// <summary>
    /// Buat semua direktori kerja yang diperlukan.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(ConfigDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(WorkDirectory);
    }

    /// <summary>
    /// Bersihkan direktori kerja dari file sisa-sisa proses yang berantakan.
    /// </summary>
    public static void CleanWorkDirectory()
    {
        try
        {
            // Deletes only top-level files; subfolders stay, and locked files are skipped so
            // cleanup never throws.
            if (!Directory.Exists(WorkDirectory)) return;
            foreach (var file in Directory.EnumerateFiles(WorkDirectory))
            {
                try { File.Delete(file); } catch { /* file locked */ }
            }
        }
        catch { }
    }
}
