namespace ScreenCraft.Core.Storage;

/// <summary>
/// Log diagnostik ringan tanpa dependensi: tiap exception/langkah penting
/// di-append ke AppPaths.LogDirectory\trace_YYYYMMDD_HHMMSS.log.
/// </summary>
public static class DiagLog
{
    private static string? _path;
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // The lock serializes writers from any thread so lines do not interleave.
            lock (Gate)
            {
                // The file name is fixed at the first write, so one process logs into a single
                // file.
                if (_path is null)
                {
                    AppPaths.EnsureDirectories();
                    _path = Path.Combine(AppPaths.LogDirectory,
                        $"trace_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                }
                File.AppendAllText(_path,
                    $"{DateTime.Now:HH:mm:ss.fff} [T{Environment.CurrentManagedThreadId}] {message}\r\n");
            }
        }
        catch { /* logging tidak boleh mematikan aplikasi */ }
    }
}
