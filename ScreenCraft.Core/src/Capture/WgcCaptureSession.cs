/*
 * Captures a monitor, a window, or a region of a monitor with Windows.Graphics.Capture and keeps
 * the newest frame as BGRA bytes in system memory. Create chooses the capture item and fixed
 * output size from the options, then Start builds a free-threaded frame pool and starts the
 * session. Each FrameArrived callback copies the GPU surface into a staging texture, maps it, and
 * copies rows, shifted by the crop for regions, into _latest under _frameLock. TryCopyLatest can
 * be polled from any thread. Dispose unhooks events, releases the pool and session, and takes
 * _stagingLock so the staging texture is never freed during a copy.
 */
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using ScreenCraft.Core.Interop;
using ScreenCraft.Core.Models;
using Vortice.DXGI;
using VorticeApi = Vortice.Direct3D11;

namespace ScreenCraft.Core.Capture;

/// <summary>
/// Drives a <see cref="GraphicsCaptureItem"/> (monitor, window, or a crop of a monitor),
/// copies each frame to a CPU-readable texture and exposes the most recent frame as BGRA
/// pixels through <see cref="TryCopyLatest"/>.
/// </summary>
public sealed class WgcCaptureSession : IDisposable
{
    private readonly D3DDevice _d3d;
    private readonly GraphicsCaptureItem _item;
    /// <summary>
    /// The crop is in the monitor's own coordinates, with the origin at its top-left, not in
    /// desktop coordinates.
    /// </summary>
    private readonly PixelRect? _cropInSource;      // null = whole item
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;

    /// <summary>
    /// Sized to the last source surface rather than the output, and recreated whenever the surface
    /// size changes.
    /// </summary>
    private VorticeApi.ID3D11Texture2D? _staging;
    private int _stagingWidth;
    private int _stagingHeight;

    /// <summary>
    /// Guards _latest and _hasFrame between the capture callback thread and TryCopyLatest callers.
    /// </summary>
    private readonly object _frameLock = new();

    /// <summary>
    /// Held while a frame callback uses the staging texture, so Dispose cannot release it mid-copy.
    /// </summary>
    private readonly object _stagingLock = new();
    private readonly FrameBuffer _latest;
    /// <summary>
    /// Size the pool was last created or recreated with, compared against each frame's ContentSize
    /// to detect a resize.
    /// </summary>
    private SizeInt32 _lastPoolSize;
    private bool _hasFrame;
    /// <summary>
    /// Changed with Interlocked because the callback runs on a pool thread while FramesArrived is
    /// read elsewhere.
    /// </summary>
    private long _framesArrived;
    private bool _disposed;

    public int OutputWidth { get; }
    public int OutputHeight { get; }
    public long FramesArrived => Interlocked.Read(ref _framesArrived);
    public event EventHandler? TargetLost;

    private WgcCaptureSession(
        D3DDevice d3d,
        GraphicsCaptureItem item,
        int outputWidth,
        int outputHeight,
        PixelRect? cropInSource)
    {
        _d3d = d3d;
        _item = item;
        OutputWidth = outputWidth;
        OutputHeight = outputHeight;
        _cropInSource = cropInSource;
        // The output buffer is fixed for the session's life; later source resizes are clipped or
        // cleared into this size, never reallocated.
        _latest = new FrameBuffer(outputWidth, outputHeight);
    }

    public static WgcCaptureSession Create(D3DDevice d3d, RecordingOptions options)
    {
        if (!WinRtInterop.IsCaptureSupported())
        {
            throw new PlatformNotSupportedException(
                "Windows.Graphics.Capture tidak tersedia. Butuh Windows 10 versi 2004 (build 19041) atau lebih baru.");
        }

        GraphicsCaptureItem item;
        PixelRect? crop = null;
        PixelRect outputRect;

        switch (options.TargetKind)
        {
            case CaptureTargetKind.Monitor:
            {
                var monitor = options.Monitor!;
                item = WinRtInterop.CreateItemForMonitor(monitor.Handle);
                outputRect = monitor.Bounds.AtOrigin().ToEvenDimensions();
                break;
            }
            case CaptureTargetKind.Window:
            {
                var window = options.Window!;
                if (!WindowEnumerator.IsAlive(window.Handle))
                {
                    throw new InvalidOperationException("Window sudah tidak ada.");
                }

                item = WinRtInterop.CreateItemForWindow(window.Handle);
                // Window item content size is the inset-visible area in physical pixels.
                outputRect = new PixelRect(0, 0, item.Size.Width, item.Size.Height).ToEvenDimensions();
                break;
            }
            case CaptureTargetKind.Region:
            {
                var region = options.Shape!.Bounds;
                var alignedRegion = region.ToEvenDimensions();

                // An explicitly chosen monitor wins; otherwise the monitor that best matches the
                // aligned region is used.
                var monitor = options.Monitor
                    ?? MonitorEnumerator.BestMatchFor(alignedRegion)
                    ?? throw new InvalidOperationException("Tidak ada monitor yang memuat region ini.");

                item = WinRtInterop.CreateItemForMonitor(monitor.Handle);

                // Converts the desktop region to monitor-local coordinates and clips it to the
                // monitor. Example: monitor at Left 1920, Top 0, 1920x1080, region at (2000, 100)
                // 800x600 gives local (80, 100) 800x600, which lies fully inside and is unchanged.
                var localCrop =
                    new PixelRect(
                        alignedRegion.Left - monitor.Bounds.Left,
                        alignedRegion.Top - monitor.Bounds.Top,
                        alignedRegion.Width,
                        alignedRegion.Height).Intersect(monitor.Bounds.AtOrigin());

                crop = localCrop.ToEvenDimensions();
                var cropValue = crop.Value;

                // A region wholly off the monitor clips to empty and is rejected here, before a
                // zero-size session could be created.
                if (cropValue.IsEmpty)
                {
                    throw new InvalidOperationException("Region berada di luar area monitor.");
                }

                // The output size equals the clipped crop, so a region half off the monitor
                // records only its visible part.
                outputRect = cropValue.AtOrigin();

                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(options));
        }

        var session = new WgcCaptureSession(d3d, item, outputRect.Width, outputRect.Height, crop);
        // The session receives no frames until Start has subscribed to the pool and called
        // StartCapture.
        session.Start(options);

        return session;
    }

    private void Start(RecordingOptions options)
    {
        _item.Closed += OnItemClosed;

        // Free-threaded, so FrameArrived fires on a worker thread without a dispatcher; two
        // buffers at the item's current size.
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _d3d.WinRtDevice,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            numberOfBuffers: 2,
            _item.Size);

        _lastPoolSize = _item.Size;
        _framePool.FrameArrived += OnFrameArrived;

        _session = _framePool.CreateCaptureSession(_item);

        // The cursor and border settings are applied only when the interop checks report support;
        // otherwise the system defaults stay.
        if (WinRtInterop.CanToggleCursorCapture())
        {
            _session.IsCursorCaptureEnabled = options.Cursor.ShowCursor;
        }

        if (options.HideCaptureBorder && WinRtInterop.CanHideCaptureBorder())
        {
            _session.IsBorderRequired = false;
        }

        _session.StartCapture();
    }

    private void OnItemClosed(GraphicsCaptureItem sender, object args)
    {
        TargetLost?.Invoke(this, EventArgs.Empty);
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        // Early exit only; the flag is checked again under _stagingLock because Dispose may set it
        // between here and the lock.
        if (_disposed)
        {
            return;
        }

        try
        {
            using var frame = sender.TryGetNextFrame();
            if (frame == null)
            {
                return;
            }

            lock (_stagingLock)
            {
                if (_disposed)
                {
                    return;
                }
                ProcessFrame(frame);
            }

            // Recreating the pool inside the arrival handler lets the capture follow
            // mid-capture window/monitor resizes.
            var contentSize = frame.ContentSize;
            // Example: a pool created at 1280x720 gets a frame with ContentSize 1600x900, so it is
            // recreated at 1600x900. The current frame has already been copied at its own surface
            // size.
            if (contentSize.Width > 0 && contentSize.Height > 0 &&
                (contentSize.Width != _lastPoolSize.Width || contentSize.Height != _lastPoolSize.Height))
            {
                _lastPoolSize = contentSize;
                sender.Recreate(
                    _d3d.WinRtDevice,
                    DirectXPixelFormat.B8G8R8A8UIntNormalized,
                    numberOfBuffers: 2,
                    contentSize);
            }
        }
        catch (Exception)
        {
            // A single bad frame must not kill the recording (e.g. surface released mid-recreate).
        }
    }

    private void ProcessFrame(Direct3D11CaptureFrame frame)
    {
        // A zero pointer means the surface could not be resolved, and the frame is dropped.
        var surfacePointer = WinRtInterop.GetTexturePointer(frame.Surface);
        if (surfacePointer == IntPtr.Zero)
        {
            return;
        }

        using var srcTexture = new VorticeApi.ID3D11Texture2D(surfacePointer);
        var srcDesc = srcTexture.Description;

        int sourceWidth = (int)srcDesc.Width;
        int sourceHeight = (int)srcDesc.Height;
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            return;
        }

        // The staging texture is matched to the source surface so CopyWhole copies between equal
        // sizes.
        EnsureStaging(sourceWidth, sourceHeight);
        if (_staging == null)
        {
            return;
        }

        _d3d.CopyWhole(srcTexture, _staging);
        ReadStagingIntoLatest(sourceWidth, sourceHeight);
    }

    private void EnsureStaging(int width, int height)
    {
        // Reused while the size is unchanged; any resize disposes it and allocates a new one.
        if (_staging != null && _stagingWidth == width && _stagingHeight == height)
        {
            return;
        }

        _staging?.Dispose();
        _staging = _d3d.CreateStagingTexture(width, height);
        _stagingWidth = width;
        _stagingHeight = height;
    }

    private void ReadStagingIntoLatest(int sourceWidth, int sourceHeight)
    {
        if (_staging == null)
        {
            return;
        }

        // Crop offset and copy extent are both computed against the actual texture we just read
        // back, so a texture smaller than the output never lets the copy run past its own edge.
        int offsetX = 0;
        int offsetY = 0;

        if (_cropInSource is { } crop)
        {
            offsetX = crop.Left;
            offsetY = crop.Top;
        }

        // Example: crop Left 80 on a 1920-wide source with OutputWidth 800 gives min(800, 1840) =
        // 800. If the source shrinks to 600 wide, min(800, 520) = 520, a partial copy.
        int copyW = Math.Min(OutputWidth, Math.Max(0, sourceWidth - offsetX));
        int copyH = Math.Min(OutputHeight, Math.Max(0, sourceHeight - offsetY));

        if (copyW <= 0 || copyH <= 0)
        {
            return;
        }

        var srcRes = _staging;
        var map = _d3d.Context.Map(srcRes, 0, VorticeApi.MapMode.Read, VorticeApi.MapFlags.None);

        try
        {
            // RowPitch can exceed width times 4 because of row padding, so each source row is
            // addressed by pitch.
            int pitch = (int)map.RowPitch;
            var src = map.DataPointer;
            int rowBytes = copyW * 4;
            // Byte offset of the crop's top-left pixel. Example: offsetY 100, pitch 7680, offsetX
            // 80 gives 768000 + 320 = 768320.
            long startOffset = (long)offsetY * pitch + (long)offsetX * 4;

            lock (_frameLock)
            {
                if (copyW < OutputWidth || copyH < OutputHeight)
                {
                    // Crop hit an edge: the previous frame may still occupy this slot for pixels
                    // we can no longer overwrite. Clear first, then only fill the valid area.
                    _latest.Clear();
                }

                // Each row is written at the destination stride, and only copyW * 4 bytes per row
                // are filled.
                for (int y = 0; y < copyH; y++)
                {
                    Marshal.Copy(
                        src + (IntPtr)(startOffset + (long)y * pitch),
                        _latest.Data,
                        y * _latest.Stride,
                        rowBytes);
                }

                // From here on TryCopyLatest returns true.
                _hasFrame = true;
            }

            Interlocked.Increment(ref _framesArrived);
        }
        finally
        {
            // Unmap runs even if the copy throws, so the staging texture is not left mapped for
            // the next frame.
            _d3d.Context.Unmap(srcRes, 0);
        }
    }

    /// <summary>
    /// Copies the latest captured BGRA frame into <paramref name="destination"/>.
    /// Returns false until the first frame has arrived.
    /// </summary>
    public bool TryCopyLatest(FrameBuffer destination)
    {
        lock (_frameLock)
        {
            // Before the first frame the destination is left untouched.
            if (!_hasFrame)
            {
                return false;
            }

            destination.CopyFrom(_latest);
            return true;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so callbacks already running return at their own _disposed checks.
        _disposed = true;

        // Unsubscribe before disposing so no late frame callback can reenter a disposed pool.
        try { _item.Closed -= OnItemClosed; } catch { }

        if (_framePool != null)
        {
            Storage.DiagLog.Write("wgc: framepool dispose start");
            _framePool.FrameArrived -= OnFrameArrived;
            _framePool.Dispose();
            _framePool = null;
            Storage.DiagLog.Write("wgc: framepool disposed");
        }

        Storage.DiagLog.Write("wgc: session dispose");
        _session?.Dispose();
        _session = null;

        Storage.DiagLog.Write("wgc: staging dispose");
        // Waits for a callback that is still copying; later callbacks see _disposed and return.
        lock (_stagingLock)
        {
            _staging?.Dispose();
            _staging = null;
        }
        Storage.DiagLog.Write("wgc: dispose done");

        _stagingWidth = 0;
        _stagingHeight = 0;
    }
}
