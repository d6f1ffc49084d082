using System.Windows.Media.Imaging;

namespace ScreenCraft.App.Services;

public sealed class WebcamPreview : IDisposable
{
    public event Action<BitmapSource?>? BitmapChanged;
    public bool IsRunning => throw new NotImplementedException();
    public string? Error => throw new NotImplementedException();
    public Task StartAsync(string? deviceId) => throw new NotImplementedException();
    public Task StopAsync() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
