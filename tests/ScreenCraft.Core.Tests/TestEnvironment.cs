using System.Runtime.CompilerServices;

namespace ScreenCraft.Core.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// AppPaths resolves its config folder from ApplicationData, which on Linux follows
    /// XDG_CONFIG_HOME; pointing it at a temp folder keeps settings, logs and work files of the
    /// tests out of the user's own profile.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        var root = Path.Combine(Path.GetTempPath(), "screencraft-tests");
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
    }
}
