using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScreenCraft.Core.Webcam;

namespace ScreenCraft.App.Services;

/// <summary>
/// Live camera image for the main window. Frames come from the core's WebcamSource on a camera
/// thread and are shown through one WriteableBitmap on the UI thread, at most ~15 per second.
/// BitmapChanged is raised on the UI thread: with a new bitmap when one is created (first frame
/// or a size change; later frames update it in place) and with null when the camera stops.
/// </summary>
public sealed class WebcamPreview : IDisposable
{
    private const int FrameIntervalMs = 66;

    // Captured at construction; the view model that owns this is built on the UI thread.
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    // Start and stop run one at a time, so a stop waits for a start in progress and the camera is
    // really released when StopAsync completes (the recorder opens it next).
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebcamSource? _source;
    private volatile bool _running;
    private volatile bool _disposed;
    private string? _error;
    // Bumped on every start and stop; frames of an older camera session are dropped on arrival.
    private volatile int _generation;

    // Camera side: one frame in flight at a time, copied into _frameCopy because the source
    // reuses its array.
    private int _framePending;
    private long _lastFrameAt;
    private byte[]? _frameCopy;

    // UI side.
    private WriteableBitmap? _bitmap;
    private int _bitmapGeneration;

    public event Action<BitmapSource?>? BitmapChanged;

    public bool IsRunning => _running;

    /// <summary>Why the last start failed; null after a successful one.</summary>
    public string? Error => _error;

    /// <summary>Stops a running camera and starts the given one (null: the first camera).</summary>
    public async Task StartAsync(string? deviceId)
    {
        await _gate.WaitAsync();
        try
        {
            StopSource();
            if (_disposed)
            {
                return;
            }
            var source = new WebcamSource();
            int generation = ++_generation;
            // Kept even when the start fails, so StopSource releases whatever it opened.
            _source = source;
            bool started = await source.StartAsync(deviceId,
                (pixels, width, height, stride) => OnFrame(generation, pixels, width, height, stride));
            _error = started ? null : source.StartError;
            _running = started;
            // Dispose ran while the camera was starting and left the source to us.
            if (_disposed)
            {
                StopSource();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // WebcamSource.Stop blocks up to two seconds, which must not be on the UI thread.
            await Task.Run(StopSource);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        // When a start or stop holds the gate, it sees _disposed (or stops anyway) itself.
        if (!_gate.Wait(0))
        {
            return;
        }
        try
        {
            StopSource();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Called with the gate held.</summary>
    private void StopSource()
    {
        if (_source is null)
        {
            return;
        }
        _generation++;
        _running = false;
        _source.Dispose();
        _source = null;
        // Queued behind any frame already posted, so the stale image is cleared after it.
        _dispatcher.BeginInvoke(new Action(() => BitmapChanged?.Invoke(null)));
    }

    private void OnFrame(int generation, byte[] pixels, int width, int height, int stride)
    {
        long now = Environment.TickCount64;
        if (now - _lastFrameAt < FrameIntervalMs)
        {
            return;
        }
        // Skipped while the UI thread hasn't taken the previous frame, so a busy UI is never
        // flooded.
        if (Interlocked.CompareExchange(ref _framePending, 1, 0) != 0)
        {
            return;
        }
        _lastFrameAt = now;
        int length = stride * height;
        if (_frameCopy is null || _frameCopy.Length < length)
        {
            _frameCopy = new byte[length];
        }
        Buffer.BlockCopy(pixels, 0, _frameCopy, 0, length);
        _dispatcher.BeginInvoke(new Action(() => ShowFrame(generation, width, height, stride)));
    }

    private void ShowFrame(int generation, int width, int height, int stride)
    {
        try
        {
            if (generation != _generation)
            {
                return;
            }
            bool created = false;
            if (_bitmap is null || _bitmapGeneration != generation
                || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            {
                // Bgr32: the camera's alpha byte is undefined (converted with alpha ignored).
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                _bitmapGeneration = generation;
                created = true;
            }
            _bitmap.WritePixels(new Int32Rect(0, 0, width, height), _frameCopy!, stride, 0);
            if (created)
            {
                BitmapChanged?.Invoke(_bitmap);
            }
        }
        finally
        {
            Volatile.Write(ref _framePending, 0);
        }
    }
}
