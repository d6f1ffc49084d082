namespace ScreenCraft.Core;

public enum RecorderState
{
    Idle,
    Preparing,
    Recording,
    Paused,
    Finalizing,
    PostProcessing,
    Failed,
}

public sealed class RecordingStateEventArgs : EventArgs
{
    public RecorderState State { get; init; }

    /// <summary>Pesan kegagalan; hanya terisi untuk Failed.</summary>
    public string? Message { get; init; }
}

public sealed class RecordingFinishedEventArgs : EventArgs
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? Mp4Path { get; init; }
    public string? WebMPath { get; init; }
    public TimeSpan Duration { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>Fraction null artinya progres tidak diketahui (tampilkan indeterminate).</summary>
public sealed class PostProgressEventArgs : EventArgs
{
    public string Stage { get; }
    public double? Fraction { get; }

    public PostProgressEventArgs(string stage, double? fraction)
    {
        Stage = stage;
        Fraction = fraction;
    }
}

public sealed record RecordingStats(
    TimeSpan Elapsed,
    long FramesEmitted,
    long DuplicatedFrames,
    long LaggedFrames,
    int Width,
    int Height,
    string Encoder);
