using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;

namespace ScreenCraft.Core.Composition;

public sealed class FrameCompositor(RecordingOptions options, MaskRle? mask, MaskMode maskMode, Func<PixelPoint> originProvider) : IDisposable
{
    public void Compose(FrameBuffer frame, TimeSpan timestamp) => throw new NotImplementedException();
    public void SetWebcamFrame(byte[] pixels, int width, int height, int stride) => throw new NotImplementedException();
    public void OnClick(PixelPoint position, MouseButtonKind button, TimeSpan elapsed) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
