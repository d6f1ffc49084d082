using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Imaging;

public static class ScreenshotService
{
    public static FrameBuffer Capture(RecordingOptions options, bool hideCursor, TimeSpan timeout) => throw new NotImplementedException();
    public static string CaptureToFile(RecordingOptions options, string path) => throw new NotImplementedException();
}
