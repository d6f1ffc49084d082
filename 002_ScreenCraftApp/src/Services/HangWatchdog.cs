using System.Windows.Threading;

namespace ScreenCraft.App.Services;

public static class HangWatchdog
{
    public static void Start(Dispatcher dispatcher) => throw new NotImplementedException();
}
