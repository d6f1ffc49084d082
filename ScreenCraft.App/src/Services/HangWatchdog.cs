using System.Windows.Threading;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.App.Services;

/// <summary>
/// Logs when the UI thread stops answering: a background thread posts a no-op every second and
/// writes to DiagLog once the last answer is five seconds old, and again when answers resume.
/// </summary>
public static class HangWatchdog
{
    private const long HangMs = 5000;
    private static Thread? _thread;

    /// <summary>Only the first call starts the watchdog.</summary>
    public static void Start(Dispatcher dispatcher)
    {
        if (_thread is not null)
        {
            return;
        }
        // Background, so it never keeps the process alive.
        _thread = new Thread(() => Watch(dispatcher)) { IsBackground = true, Name = "UI hang watchdog" };
        _thread.Start();
    }

    private static void Watch(Dispatcher dispatcher)
    {
        long lastAnswer = Environment.TickCount64;
        long hungSince = 0;
        // After shutdown starts the dispatcher no longer answers, which is not a hang.
        while (!dispatcher.HasShutdownStarted)
        {
            dispatcher.BeginInvoke(new Action(() => Interlocked.Exchange(ref lastAnswer, Environment.TickCount64)));
            Thread.Sleep(1000);

            long answered = Interlocked.Read(ref lastAnswer);
            long silentMs = Environment.TickCount64 - answered;
            if (hungSince == 0 && silentMs >= HangMs)
            {
                hungSince = answered;
                DiagLog.Write($"ui: not responding for {silentMs / 1000} s");
            }
            else if (hungSince != 0 && silentMs < HangMs)
            {
                DiagLog.Write($"ui: responding again after {(answered - hungSince) / 1000} s");
                hungSince = 0;
            }
        }
    }
}
