/*
 * Holds one captured or recorded file for a list: its path, display name and detail text, plus
 * whether it is a video.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using ScreenCraft.Core;
using ScreenCraft.Core.Audio;
using ScreenCraft.Core.Capture;
using ScreenCraft.Core.Encoding;

namespace ScreenCraft.App.ViewModels;

/// <summary>Satu berkas hasil rekaman/tangkapan.</summary>
public sealed class RecentFileItem
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public required string Detail { get; init; }
    public required bool IsVideo { get; init; }
    /// <summary>
    /// Derived rather than stored, so every item that is not a video counts as an image.
    /// </summary>
    public bool IsImage => !IsVideo;
}
