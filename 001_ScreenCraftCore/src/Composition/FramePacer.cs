using ScreenCraft.Core.Models;

namespace ScreenCraft.Core.Composition;

public sealed class FramePacer(int fps, int width, int height, Func<FrameBuffer, bool> grab, Action<FrameBuffer> write) : IDisposable
{
    public TimeSpan Elapsed => throw new NotImplementedException();
    public long FramesEmitted => throw new NotImplementedException();
    public long DuplicatedFrames => throw new NotImplementedException();
    public long LaggedFrames => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Pause() => throw new NotImplementedException();
    public void Resume() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
