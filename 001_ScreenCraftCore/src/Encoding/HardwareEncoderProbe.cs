using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Encoding;

public static class HardwareEncoderProbe
{
    public static bool IsProbed => throw new NotImplementedException();
    public static Task<IReadOnlyList<string>> ProbeAsync(CancellationToken token = default) => throw new NotImplementedException();
    public static string Resolve(VideoCodecPreference preference) => throw new NotImplementedException();
    public static string Describe(string? encoder) => throw new NotImplementedException();
    public static void Reset() => throw new NotImplementedException();
}
