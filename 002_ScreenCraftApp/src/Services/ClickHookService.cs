using ScreenCraft.Core.Composition;
using ScreenCraft.Core.Models;

namespace ScreenCraft.App.Services;

public sealed class MouseClickEventArgs(PixelPoint position, MouseButtonKind button) : EventArgs
{
    public PixelPoint Position { get; } = position;
    public MouseButtonKind Button { get; } = button;
}

public sealed class ClickHookService : IDisposable
{
    public event EventHandler<MouseClickEventArgs>? Clicked;
    public void Install() => throw new NotImplementedException();
    public void Uninstall() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
