namespace ScreenCraft.Core.Models;

public enum CaptureTargetKind
{
    Monitor,
    Window,
    Region,
}

/// <summary>
/// Mixed puts mic and system audio on one track; SeparateTracks writes them as two tracks.
/// </summary>
public enum AudioMixMode
{
    None,
    MicOnly,
    SystemOnly,
    Mixed,
    SeparateTracks,
}

public enum PipShape
{
    Circle,
    Rounded,
    Square,
}

/// <summary>Custom memakai WebcamOptions.CustomPosition.</summary>
public enum PipCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Custom,
}

/// <summary>Auto membiarkan HardwareEncoderProbe memilih encoder hardware, jatuh ke libx264.</summary>
public enum VideoCodecPreference
{
    Auto,
    Software,
}

/// <summary>
/// Standard keeps the live encode and builds the alpha WebM from the mask; Lossless records a
/// lossless intermediate that carries the alpha itself.
/// </summary>
public enum AlphaQuality
{
    Standard,
    Lossless,
}

public enum ImageFormat
{
    Png,
    Jpeg,
}
