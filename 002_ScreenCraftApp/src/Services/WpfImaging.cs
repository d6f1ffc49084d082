using System.Windows.Media.Imaging;
using ScreenCraft.Core.Models;

namespace ScreenCraft.App.Services;

public static class WpfImaging
{
    public static BitmapSource ToBitmapSource(FrameBuffer frame) => throw new NotImplementedException();
    public static FrameBuffer ToFrameBuffer(BitmapSource source) => throw new NotImplementedException();
    public static void SaveToClipboard(FrameBuffer frame) => throw new NotImplementedException();
}
