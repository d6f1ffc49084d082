using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenCraft.Core.Models;

namespace ScreenCraft.App.Services;

/// <summary>
/// Conversions between the core's FrameBuffer and WPF bitmaps. FrameBuffer alpha is straight, so
/// the WPF side is Bgra32, not the premultiplied Pbgra32.
/// </summary>
public static class WpfImaging
{
    /// <summary>
    /// The result is frozen, so it can be made on a worker thread and handed to the UI thread.
    /// </summary>
    public static BitmapSource ToBitmapSource(FrameBuffer frame)
    {
        // Create copies Stride * Height bytes, so a Data array longer than ByteLength is fine.
        var bitmap = BitmapSource.Create(frame.Width, frame.Height, 96, 96,
            PixelFormats.Bgra32, null, frame.Data, frame.Stride);
        bitmap.Freeze();
        return bitmap;
    }

    public static FrameBuffer ToFrameBuffer(BitmapSource source)
    {
        BitmapSource bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var frame = new FrameBuffer(bgra.PixelWidth, bgra.PixelHeight);
        bgra.CopyPixels(frame.Data, frame.Stride, 0);
        return frame;
    }

    public static void SaveToClipboard(FrameBuffer frame) =>
        Clipboard.SetImage(ToBitmapSource(frame));
}
