using ScreenCraft.Core.Audio;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.Core.Tests;

public class AudioAndFilesTests
{
    [Fact]
    public void RecentFiles_ListsNewestVideosAndImagesWithDetails()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sc_recent_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var newest = new DateTime(2026, 12, 14, 10, 22, 0, DateTimeKind.Local);
            void Make(string name, long length, int minutesAgo)
            {
                string path = Path.Combine(dir, name);
                using (var stream = File.Create(path))
                {
                    stream.SetLength(length);
                }
                File.SetLastWriteTime(path, newest.AddMinutes(-minutesAgo));
            }

            Make("shot.PNG", 2048, 0);
            Make("clip.mp4", (long)(12.3 * 1024 * 1024), 1);
            Make("notes.txt", 10, 2);
            Make("broken.jpg", 100, 3);
            Make("alpha.webm", 10, 4);
            Make("oldest.jpeg", 10, 5);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            Make(Path.Combine("sub", "nested.mp4"), 10, 0);

            var entries = RecentFiles.Scan(dir, 4, path => path.EndsWith("shot.PNG", StringComparison.Ordinal)
                ? (1920, 1080)
                : throw new IOException("rusak"));

            Assert.Equal(["shot.PNG", "clip.mp4", "broken.jpg", "alpha.webm"], entries.Select(e => e.Name));
            Assert.Equal(
                [RecentFileKind.Image, RecentFileKind.Video, RecentFileKind.Image, RecentFileKind.Video],
                entries.Select(e => e.Kind));
            Assert.Equal(Path.Combine(dir, "clip.mp4"), entries[1].Path);
            Assert.Equal("2 KB · 14 Des 2026 10.22 · 1920×1080", entries[0].Detail);
            Assert.Equal("12,3 MB · 14 Des 2026 10.21", entries[1].Detail);
            Assert.Equal("100 B · 14 Des 2026 10.19", entries[2].Detail);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void RecentFiles_MissingFolderIsEmpty()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sc_missing_" + Guid.NewGuid().ToString("N"));

        Assert.Empty(RecentFiles.Scan(dir, 10, _ => (1, 1)));
    }

    [Fact]
    public void AudioLevel_ConvertsPeaksForTheMeter()
    {
        Assert.Equal(-6.02, AudioLevel.ToDb(0.5), 2);
        Assert.Equal(double.NegativeInfinity, AudioLevel.ToDb(0));

        Assert.Equal(0.5, AudioLevel.ToMeterFraction(-30), 6);
        Assert.Equal(0, AudioLevel.ToMeterFraction(double.NegativeInfinity));
        Assert.Equal(1, AudioLevel.ToMeterFraction(3));

        Assert.Equal("0 dB", AudioLevel.FormatDb(-0.3));
        Assert.Equal("Senyap", AudioLevel.FormatDb(double.NegativeInfinity));
    }
}
