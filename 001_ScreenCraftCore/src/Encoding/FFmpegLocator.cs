namespace ScreenCraft.Core.Encoding;

public static class FFmpegLocator
{
    public static string? OverridePath { get; set; }
    public static string? Find() => throw new NotImplementedException();
    public static string Require() => throw new NotImplementedException();
    public static string? QueryVersion() => throw new NotImplementedException();
    public static string? ParseVersion(string? versionOutput) => throw new NotImplementedException();
}
