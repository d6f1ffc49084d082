using System.Windows;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App.Services;

public static class HotkeyFormatter
{
    public static string Describe(HotkeyBinding binding, string separator) => throw new NotImplementedException();
}

public sealed class HotkeyService(Window window) : IDisposable
{
    public IReadOnlyList<string> Failed => throw new NotImplementedException();
    public void Register(string id, HotkeyBinding binding, Action action) => throw new NotImplementedException();
    public void UnregisterAll() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
