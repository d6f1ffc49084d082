namespace ScreenCraft.Core.Audio;

public static class AudioLevel
{
    public static double ToDb(double linear) => throw new NotImplementedException();
    public static double ToMeterFraction(double db) => throw new NotImplementedException();
    public static string FormatDb(double db) => throw new NotImplementedException();
}

public sealed class AudioLevelMonitor : IDisposable
{
    public void Start(bool loopback, string? deviceId) => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public double TakePeak() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
