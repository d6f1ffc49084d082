namespace ScreenCraft.App.Services;

public sealed class TrayService : IDisposable
{
    public event EventHandler? ToggleRecordingRequested;
    public event EventHandler? ShowWindowRequested;
    public event EventHandler? ExitRequested;
    public void ShowRecordingState(bool recording) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
