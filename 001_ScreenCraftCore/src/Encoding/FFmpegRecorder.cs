using System.IO.Pipes;

namespace ScreenCraft.Core.Encoding;

public sealed class FFmpegRecorder(string ffmpeg, string args, PipeSet pipes) : IAsyncDisposable
{
    public NamedPipeServerStream? VideoPipe => throw new NotImplementedException();
    public NamedPipeServerStream? MicPipe => throw new NotImplementedException();
    public NamedPipeServerStream? SystemPipe => throw new NotImplementedException();
    public string StdErrTail => throw new NotImplementedException();
    public Task StartAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task WaitMicConnectedAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task WaitSystemConnectedAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task<int> StopAsync() => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
