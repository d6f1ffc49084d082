using System.Windows;
using ScreenCraft.Core.Models;

namespace ScreenCraft.App.Services;

public static class WindowPlacement
{
    public static void ExcludeFromCapture(Window window) => throw new NotImplementedException();
    public static double ScaleOf(MonitorInfo monitor) => throw new NotImplementedException();
    public static void SetPhysicalBounds(Window window, PixelRect bounds) => throw new NotImplementedException();
}
