/*
 * Creates a hardware Direct3D 11 device with BGRA support and exposes its immediate context and a
 * WinRT IDirect3DDevice wrapper over that same device, so capture and staging copies share one GPU
 * device.
 */
using ScreenCraft.Core.Interop;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;

namespace ScreenCraft.Core.Capture;

/// <summary>
/// Device Direct3D 11 hardware dengan dukungan BGRA, dibungkus juga sebagai IDirect3DDevice WinRT
/// untuk frame pool Windows.Graphics.Capture.
/// </summary>
public sealed class D3DDevice : IDisposable
{
    private readonly ID3D11Device _device;

    public ID3D11DeviceContext Context { get; }
    public IDirect3DDevice WinRtDevice { get; }

    public D3DDevice()
    {
        // A null adapter selects the default adapter, and CheckError throws on a failing result,
        // so a constructed instance always holds a device and context.
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            null!, out _device, out ID3D11DeviceContext context).CheckError();
        Context = context;
        using var dxgiDevice = _device.QueryInterface<IDXGIDevice>();
        WinRtDevice = WinRtInterop.CreateDirect3DDevice(dxgiDevice.NativePointer);
    }

    /// <summary>
    /// CopyResource takes the destination first; both textures must match in size and format.
    /// </summary>
    public void CopyWhole(ID3D11Texture2D source, ID3D11Texture2D destination)
        => Context.CopyResource(destination, source);

    /// <summary>Tekstur staging BGRA yang bisa dibaca CPU lewat Map.</summary>
    public ID3D11Texture2D CreateStagingTexture(int width, int height) => _device.CreateTexture2D(new Texture2DDescription
    {
        Width = (uint)width,
        Height = (uint)height,
        MipLevels = 1,
        ArraySize = 1,
        Format = Format.B8G8R8A8_UNorm,
        SampleDescription = new SampleDescription(1, 0),
        Usage = ResourceUsage.Staging,
        BindFlags = BindFlags.None,
        CPUAccessFlags = CpuAccessFlags.Read,
    });

    /// <summary>
    /// Releases in reverse order of creation: the wrapper, then the context, then the device.
    /// </summary>
    public void Dispose()
    {
        (WinRtDevice as IDisposable)?.Dispose();
        Context.Dispose();
        _device.Dispose();
    }
}
