/*
 * An interop rectangle laid out in Win32 RECT field order; Width and Height are edge differences
 * and can be negative.
 */
using System.Runtime.InteropServices;

namespace ScreenCraft.Core.Interop;

[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int Left, Top, Right, Bottom;

    public int Width => Right - Left;
    public int Height => Bottom - Top;
}
