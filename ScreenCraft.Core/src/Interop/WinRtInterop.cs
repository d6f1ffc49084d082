/*
 * Every DllImport here uses PreserveSig = false, so a failing HRESULT surfaces as a .NET exception
 * rather than a return code. Raw COM pointers handed back by creation calls are wrapped first and
 * released afterwards in finally blocks, so each of those references is dropped even when wrapping
 * fails. The texture pointer from GetTexturePointer is returned raw instead. The feature probes
 * catch every exception and report false.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace ScreenCraft.Core.Interop;

/// <summary>
/// Interop WinRT murni untuk .NET: pemetaan activation factory, fabrikasi
/// GraphicsCaptureItem dari HWND/HMONITOR, pembungkusan device Direct3D11, dan
/// akses surface → ID3D11Texture2D. Windows.Graphics.Capture adalah API WinRT /
/// COM murni (tidak ada padanan P/Invoke Win32).
/// </summary>
public static class WinRtInterop
{
    /// <summary>
    /// These are runtime class names. The item name is turned into an HSTRING for activation, and
    /// the session name is used for ApiInformation lookups.
    /// </summary>
    private const string GraphicsCaptureItemClassId = "Windows.Graphics.Capture.GraphicsCaptureItem";
    private const string CaptureSessionClassId = "Windows.Graphics.Capture.GraphicsCaptureSession";

    // Dideklarasikan sebagai field dan dipass sebagai ref — membaca static readonly Guid
    // bawaan property CsWinRT membuat "System.Guid&" sementara yang tidak bisa dipassing by ref.
    private static Guid _itemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static Guid _texture2dIid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    [DllImport("combase.dll", EntryPoint = "WindowsCreateString", PreserveSig = false)]
    private static extern void WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString, int length, out IntPtr hstring);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString", PreserveSig = false)]
    private static extern void WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory", PreserveSig = false)]
    private static extern void RoGetActivationFactory(
        IntPtr activatableClassId,
        [In] ref Guid iid,
        [MarshalAs(UnmanagedType.IUnknown)] out object factory);

    // Activation factory diminta lewat RoGetActivationFactory dengan HSTRING runtime.
    private static IGraphicsCaptureItemInterop GetItemInterop()
    {
        var hstring = IntPtr.Zero;
        try
        {
            // The length argument counts UTF-16 code units, which is what string.Length gives.
            WindowsCreateString(GraphicsCaptureItemClassId, GraphicsCaptureItemClassId.Length, out hstring);
            // The factory is requested directly as the interop interface, using that interface
            // type's GUID.
            var iid = typeof(IGraphicsCaptureItemInterop).GUID;
            RoGetActivationFactory(hstring, ref iid, out var factory);
            return (IGraphicsCaptureItemInterop)factory;
        }
        finally
        {
            // The HSTRING is deleted whether or not activation succeeded; if creating it failed,
            // it is still zero and nothing is deleted.
            if (hstring != IntPtr.Zero) WindowsDeleteString(hstring);
        }
    }

    public static GraphicsCaptureItem CreateItemForMonitor(IntPtr hMonitor)
    {
        // A zero handle is rejected before any COM call is made.
        if (hMonitor == IntPtr.Zero) throw new ArgumentException("HMONITOR kosong.", nameof(hMonitor));
        return FromAbiAndRelease(GetItemInterop().CreateForMonitor(hMonitor, ref _itemIid));
    }

    public static GraphicsCaptureItem CreateItemForWindow(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero) throw new ArgumentException("HWND kosong.", nameof(hWnd));
        return FromAbiAndRelease(GetItemInterop().CreateForWindow(hWnd, ref _itemIid));
    }

    private static GraphicsCaptureItem FromAbiAndRelease(IntPtr abi)
    {
        // A null pointer becomes an exception here, so callers never receive a wrapper around
        // nothing.
        if (abi == IntPtr.Zero) throw new InvalidOperationException("Gagal membuat GraphicsCaptureItem (pointer null).");
        try
        {
            // FromAbi AddRef sendiri; pointer dari Create* dimiliki pemanggil.
            return GraphicsCaptureItem.FromAbi(abi);
        }
        finally
        {
            // Release runs in finally, so the caller-owned reference is dropped even when wrapping
            // throws.
            Marshal.Release(abi);
        }
    }

    public static IDirect3DDevice CreateDirect3DDevice(IntPtr dxgiDevicePointer)
    {
        // The returned device pointer is wrapped, and then the pointer received here is released
        // in finally.
        CreateDirect3D11DeviceFromDXGIDevice(dxgiDevicePointer, out var abi);
        try
        {
            return MarshalInterface<IDirect3DDevice>.FromAbi(abi);
        }
        finally
        {
            Marshal.Release(abi);
        }
    }

    public static IntPtr GetTexturePointer(IDirect3DSurface surface)
    {
        // The raw pointer is not released here, so managing its lifetime is left to the caller.
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        return access.GetInterface(ref _texture2dIid);
    }

    public static bool IsCaptureSupported()
    {
        // Any exception counts as unsupported.
        try { return GraphicsCaptureSession.IsSupported(); }
        catch { return false; }
    }

    /// <summary>True bila API IsBorderRequired tersedia (Windows 11 / build ≥ 20348).</summary>
    public static bool CanHideCaptureBorder() => IsSessionPropertyPresent("IsBorderRequired");

    /// <summary>True bila IsCursorCaptureEnabled tersedia (Windows 10 2004 / build ≥ 19041).</summary>
    public static bool CanToggleCursorCapture() => IsSessionPropertyPresent("IsCursorCaptureEnabled");

    private static bool IsSessionPropertyPresent(string propertyName)
    {
        try
        {
            // Any failure while querying the metadata reports the property as absent.
            return Windows.Foundation.Metadata.ApiInformation
                .IsPropertyPresent(CaptureSessionClassId, propertyName);
        }
        catch { return false; }
    }

    /// <summary>
    /// With PreserveSig = false, a failed HRESULT is thrown as an exception instead of being
    /// returned.
    /// </summary>
    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice",
        ExactSpelling = true, SetLastError = true, PreserveSig = false)]
    private static extern void CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}
