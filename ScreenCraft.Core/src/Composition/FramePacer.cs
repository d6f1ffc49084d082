using System.Diagnostics;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.Core.Composition;

/// <summary>
/// Emits frames at a constant rate on its own thread, because ffmpeg's raw video pipe has no
/// timestamps: every tick must produce exactly one frame, repeating the last capture when no new one
/// came. Ticks are scheduled on the recording clock (<see cref="Elapsed"/>), which freezes while
/// paused.
/// </summary>
public sealed class FramePacer : IDisposable
{
    private readonly int _fps;
    private readonly Func<FrameBuffer, bool> _grab;
    private readonly Action<FrameBuffer> _write;

    /// <summary>
    /// The clean capture. It is kept apart from <see cref="_output"/> because write draws overlays
    /// into its buffer in place, and a repeated frame must not get them drawn twice.
    /// </summary>
    private readonly FrameBuffer _captured;
    private readonly FrameBuffer _output;
    private readonly Stopwatch _clock = new();
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _running = new(true);
    private TimeSpan _pausedTotal;
    private TimeSpan? _pausedAt;
    private Thread? _thread;
    private volatile bool _stopping;
    private long _framesEmitted;
    private long _duplicatedFrames;
    private long _laggedFrames;

    public FramePacer(int fps, int width, int height, Func<FrameBuffer, bool> grab, Action<FrameBuffer> write)
    {
        _fps = fps;
        _grab = grab;
        _write = write;
        _captured = new FrameBuffer(width, height);
        _output = new FrameBuffer(width, height);
    }

    /// <summary>Wall time since Start minus paused time; frozen while paused and after Stop.</summary>
    public TimeSpan Elapsed
    {
        get
        {
            lock (_gate)
            {
                return (_pausedAt ?? _clock.Elapsed) - _pausedTotal;
            }
        }
    }

    public long FramesEmitted => Interlocked.Read(ref _framesEmitted);

    /// <summary>Ticks where grab had no frame, so the previous one (or black before the first) was repeated.</summary>
    public long DuplicatedFrames => Interlocked.Read(ref _duplicatedFrames);

    /// <summary>
    /// Ticks emitted a whole tick or more after they were due; they are written back to back, so
    /// the file keeps one frame per tick of the clock.
    /// </summary>
    public long LaggedFrames => Interlocked.Read(ref _laggedFrames);

    public void Start()
    {
        _clock.Start();
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "ScreenCraft frame pacer",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_pausedAt is not null) return;
            _pausedAt = _clock.Elapsed;
            _running.Reset();
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (_pausedAt is not { } pausedAt) return;
            _pausedTotal += _clock.Elapsed - pausedAt;
            _pausedAt = null;
            _running.Set();
        }
    }

    public void Stop()
    {
        _stopping = true;
        lock (_gate)
        {
            _clock.Stop();
        }
        // Wakes a paused thread so it can see the stop flag.
        _running.Set();
        _thread?.Join();
        _thread = null;
    }

    public void Dispose() => Stop();

    private void Run()
    {
        long tick = 0;
        try
        {
            while (!_stopping)
            {
                _running.Wait();
                if (_stopping) break;

                TimeSpan now = Elapsed;
                TimeSpan due = TickTime(tick);
                if (now < due)
                {
                    // Sleep overshoot only delays this tick; the schedule is absolute, so it never
                    // drifts. The last 2 ms are yielded instead, since Sleep(1) can take far longer.
                    if (due - now > TimeSpan.FromMilliseconds(2)) Thread.Sleep(1);
                    else Thread.Yield();
                    continue;
                }

                if (now >= TickTime(tick + 1)) Interlocked.Increment(ref _laggedFrames);

                // Before the first capture _captured is still cleared, so black frames keep the rate.
                if (!_grab(_captured)) Interlocked.Increment(ref _duplicatedFrames);
                _output.CopyFrom(_captured);
                _output.Timestamp = TickTime(tick);
                _write(_output);
                Interlocked.Increment(ref _framesEmitted);
                tick++;
            }
        }
        catch (Exception ex)
        {
            // A broken ffmpeg pipe must not take the process down with an unhandled thread
            // exception; the controller learns about it from ffmpeg's exit code on stop.
            DiagLog.Write("pacer: stopped by exception: " + ex);
        }
    }

    private TimeSpan TickTime(long tick) => TimeSpan.FromTicks(tick * TimeSpan.TicksPerSecond / _fps);
}
