/*
 * Reads the application's version once per process from the entry assembly, or from this assembly
 * when there is no entry assembly, and caches the name and build code that Name, Code and Display
 * expose.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace ScreenCraft.Core.Storage;

public static class AppVersion
{
    private static readonly Lazy<(string Name, int Code)> Parsed =
        new(Read);

    /// <summary>Versi user-facing, contoh "1.6.0".</summary>
    public static string Name => Parsed.Value.Name;

    /// <summary>Monotonic build counter, contoh 47 untuk 1.6.0+code47.</summary>
    public static int Code => Parsed.Value.Code;

    /// <summary>Display string, contoh "v1.6.0 (code 47)".</summary>
    public static string Display => $"v{Name} (code {Code})";

    private static (string Name, int Code) Read()
    {
        try
        {
            var asm = Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
            {
                // Splits at the first plus sign only, so "1.6.0+code47" gives name "1.6.0" and
                // metadata "code47", which yields code 47.
                var parts = info.Split('+', 2);
                var name = parts[0];
                int code = 0;
                if (parts.Length == 2)
                {
                    // Metadata berformat "code47"; kalau tidak cocok (mis. commit SHA hex),
                    // code tetap 0 → fallback ke Revision dari AssemblyVersion.
                    var m = Regex.Match(parts[1], @"code(\d+)");
                    if (m.Success)
                        int.TryParse(m.Groups[1].Value, out code);
                }
                if (code == 0)
                    code = asm.GetName().Version?.Revision ?? 0;
                return (name, code);
            }

            // Without an informational version, the name is built from Major.Minor.Build and the
            // code is Revision.
            var v = asm.GetName().Version;
            return v is null ? ("0.0.0", 0) : ($"{v.Major}.{v.Minor}.{v.Build}", v.Revision);
        }
        catch
        {
            // Any reflection failure falls back to version 0.0.0 with code 0.
            return ("0.0.0", 0);
        }
    }
}
