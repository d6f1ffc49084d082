namespace ScreenCraft.Core.Audio;

public sealed class WasapiAudioSource(bool loopback, string? deviceId, float gain) : IDisposable
{
    public string? StartError { get; private set; }
    public bool Start(Stream pipe, Func<TimeSpan> clock) => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
