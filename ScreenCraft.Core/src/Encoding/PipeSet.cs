namespace ScreenCraft.Core.Encoding;

/// <summary>Nama named pipe untuk video dan tiap sumber audio; null bila sumber itu tidak dipakai.</summary>
public sealed record PipeSet(string Video, string? Mic, string? System);
