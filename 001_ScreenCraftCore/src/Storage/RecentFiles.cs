namespace ScreenCraft.Core.Storage;

public enum RecentFileKind
{
    Video,
    Image,
}

public sealed record RecentFileEntry(string Path, string Name, string Detail, RecentFileKind Kind);

public static class RecentFiles
{
    public static IReadOnlyList<RecentFileEntry> Scan(string directory, int count, Func<string, (int Width, int Height)> readImageSize)
        => throw new NotImplementedException();
}
