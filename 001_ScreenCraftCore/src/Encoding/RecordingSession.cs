using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Encoding;

public sealed class RecordingSession
{
    public string Directory { get; } = "";
    public string BaseName { get; } = "";
    public DateTime StartedAt { get; }
    public string Mp4Path => throw new NotImplementedException();
    public string WebMPath => throw new NotImplementedException();
    public string TemporaryMp4Path => throw new NotImplementedException();
    public string IntermediatePath => throw new NotImplementedException();
    public string MaskPath => throw new NotImplementedException();
    public static RecordingSession Create(OutputOptions output) => throw new NotImplementedException();
    public void WriteMetadata(object metadata) => throw new NotImplementedException();
    public void CleanupWorkFiles(bool keepIntermediate) => throw new NotImplementedException();
}
