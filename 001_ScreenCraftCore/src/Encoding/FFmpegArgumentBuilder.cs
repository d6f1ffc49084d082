using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Encoding;

public static class FFmpegArgumentBuilder
{
    public static string BuildLive(RecordingOptions options, int width, int height, PipeSet pipes,
        string encoder, string outputPath, bool losslessIntermediate) => throw new NotImplementedException();
}
