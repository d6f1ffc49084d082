/*
 * Captures colour frames from a camera and hands each one as BGRA bytes to a callback supplied by
 * the caller. EnumerateAsync lists frame source groups that have a colour stream. StartAsync picks
 * one such group, opens it in exclusive mode and attaches a frame reader. The reader's
 * FrameArrived handler copies each frame's first plane into a reused scratch buffer, then calls
 * the callback with width, height and stride. Stop detaches and disposes the reader, and Dispose
 * also releases the capture object, after which late frames are ignored.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace ScreenCraft.Core.Webcam;

/// <summary>
/// Sumber frame-by-frame kamera memakai Windows.Media.Capture.Frames (UWP API yang
/// bisa dipanggil dari app desktop). Frame dikirim sebagai BGRA dengan padding (row stride),
/// jadi ingestor webcam HARUS memakai stride yang dilaporkan di OnFrame.
/// </summary>
public sealed class WebcamSource : IDisposable
{
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    /// <summary>
    /// The callback takes pixel data, width, height and row stride in that order, and the array it
    /// receives is the shared scratch buffer.
    /// </summary>
    private Action<byte[], int, int, int>? _onFrame;
    /// <summary>
    /// Grows only when a frame needs more bytes and never shrinks, so its length can exceed stride
    /// times height; consumers must use those values, not the array length.
    /// </summary>
    private byte[]? _scratch;
    private bool _disposed;

    /// <summary>Alasan kegagalan start terakhir, null kalau belum pernah gagal.</summary>
    public string? StartError { get; private set; }

    /// <summary>True saat reader kamera sudah dibuat. Reader null artinya belum jalan.</summary>
    public bool IsRunning => _reader is not null;

    public static async Task<IReadOnlyList<WebcamDeviceInfo>> EnumerateAsync()
    {
        var list = new List<WebcamDeviceInfo>();
        try
        {
            var groups = await MediaFrameSourceGroup.FindAllAsync();
            foreach (var group in groups)
            {
                // Only groups with at least one colour source are listed, so groups offering just
                // depth or infrared are left out.
                var hasColor = group.SourceInfos.Any(i =>
                    i.SourceKind == MediaFrameSourceKind.Color);
                if (hasColor)
                    list.Add(new WebcamDeviceInfo(group.Id, group.DisplayName));
            }
        }
        catch
        {
            // Pengecualian diabaikan karena api hanya untuk membaca daftar perangkat.
        }
        return list;
    }

    /// <summary>
    /// Mulai preview kamera. Mengembalikan false dan mengisi StartError kalau gagal,
    /// termasuk saat akses kamera ditolak oleh OS.
    /// </summary>
    public async Task<bool> StartAsync(string? deviceId, Action<byte[], int, int, int> onFrame)
    {
        // A repeated start releases the camera and reader of the previous one first.
        Stop();
        // Stop releases only the reader, so the previous MediaCapture is disposed here before a
        // new one is created.
        _capture?.Dispose();
        _capture = null;
        _onFrame = onFrame;

        try
        {
            var groups = await MediaFrameSourceGroup.FindAllAsync();

            MediaFrameSourceGroup? group = null;
            if (!string.IsNullOrWhiteSpace(deviceId))
                group = groups.FirstOrDefault(g => g.Id == deviceId);
            // An empty or unmatched device id falls back to the first group that has a colour
            // source.
            group ??= groups.FirstOrDefault(g =>
                g.SourceInfos.Any(i => i.SourceKind == MediaFrameSourceKind.Color));

            if (group is null)
            {
                StartError = "Tidak ada kamera yang terdeteksi.";
                return false;
            }

            _capture = new MediaCapture();
            await _capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                StreamingCaptureMode = StreamingCaptureMode.Video
            });

            // A colour preview stream is preferred, and otherwise any colour stream of the group
            // is used.
            var info = group.SourceInfos.FirstOrDefault(i =>
                i.SourceKind == MediaFrameSourceKind.Color
                && i.MediaStreamType == MediaStreamType.VideoPreview)
                ?? group.SourceInfos.FirstOrDefault(i => i.SourceKind == MediaFrameSourceKind.Color);
            if (info is null || !_capture.FrameSources.TryGetValue(info.Id, out var frameSource))
            {
                StartError = "Kamera tidak menyediakan stream warna.";
                return false;
            }

            // Bgra8 is requested from the reader, though the handler still converts frames that
            // arrive in another format.
            _reader = await _capture.CreateFrameReaderAsync(frameSource, MediaEncodingSubtypes.Bgra8);
            _reader.FrameArrived += OnFrameArrived;
            var status = await _reader.StartAsync();
            if (status != MediaFrameReaderStartStatus.Success)
            {
                StartError = $"Kamera tidak bisa dimulai ({status}).";
                // Stop disposes the reader but keeps _capture, which is released by the next start
                // or by Dispose.
                Stop();
                return false;
            }
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            StartError = "Akses kamera ditolak. Aktifkan di Settings > Privacy > Camera.";
            return false;
        }
        catch (Exception ex)
        {
            StartError = ex.Message;
            return false;
        }
    }

    private unsafe void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (_disposed) return;
        try
        {
            // Only the newest available frame is taken on each event.
            using var frame = sender.TryAcquireLatestFrame();
            var sbmp = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (sbmp is null) return;

            SoftwareBitmap? converted = null;
            if (sbmp.BitmapPixelFormat != BitmapPixelFormat.Bgra8)
                converted = SoftwareBitmap.Convert(sbmp, BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Ignore);
            var bmp = converted ?? sbmp;

            try
            {
                using var buffer = bmp.LockBuffer(BitmapBufferAccessMode.Read);
                using var reference = buffer.CreateReference();
                var plane = buffer.GetPlaneDescription(0);
                ((IMemoryBufferByteAccess)reference).GetBuffer(out byte* dataPtr, out uint capacity);

                int stride = plane.Stride;
                int height = plane.Height;
                int width = plane.Width;
                // For a 640-pixel-wide frame with a 2560-byte stride and 480 rows, len is
                // 1,228,800 bytes; a plane that would run past the buffer's capacity is skipped.
                int len = stride * height;
                if (len <= 0 || (uint)(plane.StartIndex + len) > capacity)
                    return;

                if (_scratch is null || _scratch.Length < len)
                    _scratch = new byte[len];
                Marshal.Copy((IntPtr)(dataPtr + plane.StartIndex), _scratch, 0, len);
                // The same scratch array is overwritten by the next frame, so a callback that
                // keeps pixels must copy them before returning.
                _onFrame?.Invoke(_scratch, width, height, stride);
            }
            finally
            {
                converted?.Dispose();
            }
        }
        catch (Exception)
        {
            // Frame gagal dibaca — skip, tidak boleh mematikan callback.
        }
    }

    public void Stop()
    {
        if (_reader is null) return;
        try
        {
            _reader.FrameArrived -= OnFrameArrived;
            // Waits at most two seconds for the reader to stop, and errors are ignored so the
            // reader is still disposed.
            _reader.StopAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        }
        catch { /* kamera sudah tertutup — sama saja, kita cleanup */ }
        _reader.Dispose();
        _reader = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag before stopping makes any later frame event return at once.
        _disposed = true;
        Stop();
        _capture?.Dispose();
        _capture = null;
        _scratch = null;
    }
}
