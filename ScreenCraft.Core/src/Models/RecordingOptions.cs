/*
 * Settings for one recording session, grouped into audio, webcam picture-in-picture, cursor
 * effects and output sections. The root RecordingOptions names the capture target and optional
 * overlay images. The section classes expose settable properties with defaults, and JsonIgnore
 * keeps the derived NeedsMic and NeedsSystem flags out of serialized JSON. Validate checks three
 * things: the chosen target kind has its matching descriptor, the frame rate is in range, and at
 * least one video format is on.
 */
using System.Text.Json.Serialization;
using ScreenCraft.Core.Shapes;

namespace ScreenCraft.Core.Models;

public sealed class AudioOptions
{
    /// <summary>
    /// The PCM layout is fixed at 48 kHz, stereo, 16-bit, so one second of audio is 48000 × 2 × 2 =
    /// 192000 bytes.
    /// </summary>
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const int BytesPerSample = 2;

    public AudioMixMode Mode { get; set; }
    public float MicGain { get; set; } = 1.0f;
    public float SystemGain { get; set; } = 1.0f;
    public int Bitrate { get; set; } = 192_000;

    // null = perangkat default pada peran console.
    public string? MicDeviceId { get; set; }
    public string? SystemDeviceId { get; set; }

    /// <summary>
    /// Both flags are derived from Mode. Mixed and SeparateTracks need both sources, so both flags
    /// are true for those modes.
    /// </summary>
    [JsonIgnore]
    public bool NeedsMic => Mode is AudioMixMode.MicOnly or AudioMixMode.Mixed or AudioMixMode.SeparateTracks;

    [JsonIgnore]
    public bool NeedsSystem => Mode is AudioMixMode.SystemOnly or AudioMixMode.Mixed or AudioMixMode.SeparateTracks;
}

public sealed class WebcamOptions
{
    public bool Enabled { get; set; }
    public string? DeviceId { get; set; }
    public PipShape Shape { get; set; } = PipShape.Circle;
    public PipCorner Corner { get; set; } = PipCorner.BottomRight;

    // Lebar PiP sebagai proporsi dari lebar target, 0.10-0.35.
    public double SizeRatio { get; set; } = 0.18;
    public int Margin { get; set; } = 24;
    public bool Mirror { get; set; } = true;

    // Dipakai hanya bila Corner == Custom.
    public PixelPoint CustomPosition { get; set; }
    public int BorderThickness { get; set; } = 3;
    public uint BorderColor { get; set; } = 0xFFFFFFFFu; // premultiplied BGRA putih
    public int CornerRadius { get; set; } = 16;          // hanya untuk PipShape.Rounded
}

public sealed class CursorOptions
{
    public bool ShowCursor { get; set; } = true;

    public bool Highlight { get; set; } = true;
    public int HighlightRadius { get; set; } = 28;

    // BGRA, alpha-nya sudah diisi di sini.
    public uint HighlightColor { get; set; } = 0x50FFD040u; // oranye ~30%

    public bool ClickRipple { get; set; } = true;
    public int RippleMaxRadius { get; set; } = 60;
    public TimeSpan RippleDuration { get; set; } = TimeSpan.FromMilliseconds(450);
    public uint RippleLeftColor { get; set; } = 0xA030C8FFu;
    public uint RippleRightColor { get; set; } = 0xA0FF80C0u;

    public bool ZoomFollow { get; set; }
    public double ZoomFactor { get; set; } = 1.8;
    public TimeSpan ZoomEase { get; set; } = TimeSpan.FromMilliseconds(350);
}

public sealed class OutputOptions
{
    public string Directory { get; set; } = string.Empty;
    public string FileNamePattern { get; set; } = "ScreenCraft_{date}_{time}";

    public int FrameRate { get; set; } = 30;

    public VideoCodecPreference Codec { get; set; }
    public int Quality { get; set; } = 22;
    public bool WriteMp4 { get; set; } = true;

    public bool WriteTransparentWebM { get; set; }
    public AlphaQuality AlphaQuality { get; set; }
    public int WebMQuality { get; set; } = 28;

    public ImageFormat ScreenshotFormat { get; set; }
    public int JpegQuality { get; set; } = 92;

    /// <summary>
    /// Packed the same way as the other colors here, with alpha in the top byte. The default is
    /// opaque black.
    /// </summary>
    public uint FlattenBackground { get; set; } = 0xFF000000u;
}

public sealed class RecordingOptions
{
    /// <summary>
    /// Because it is required, a RecordingOptions cannot be created without a target kind. Init
    /// only stops the root properties from being reassigned; the section objects they hold can
    /// still be changed.
    /// </summary>
    public required CaptureTargetKind TargetKind { get; init; }
    public MonitorInfo? Monitor { get; init; }
    public WindowInfo? Window { get; init; }
    public CaptureShape? Shape { get; init; }                 // hanya untuk Region

    public AudioOptions Audio { get; init; } = new();
    public WebcamOptions Webcam { get; init; } = new();
    public CursorOptions Cursor { get; init; } = new();
    public OutputOptions Output { get; init; } = new();

    // Sembunyikan border "sedang direkam" dengan cara yang tidak ikut
    // tertangkap: SetWindowDisplayAffinity(WDA_EXCLUDEFROMCAPTURE).
    public bool HideCaptureBorder { get; init; } = true;

    public OverlayImage? Overlay { get; init; }
    public OverlayImage? Watermark { get; init; }   // tempel ke output, diam

    public void Validate()
    {
        // Only the descriptor for the chosen kind is checked. Descriptors set for other kinds are
        // allowed, and a kind not listed here passes the switch without a check.
        switch (TargetKind)
        {
            case CaptureTargetKind.Monitor when Monitor is null:
                throw new InvalidOperationException("Target Monitor butuh MonitorInfo.");

            case CaptureTargetKind.Window when Window is null:
                throw new InvalidOperationException("Target Window butuh WindowInfo.");

            case CaptureTargetKind.Region when Shape is null:
                throw new InvalidOperationException("Target Region butuh CaptureShape.");
        }

        // The range is inclusive: 1 and 240 pass, while 0 and 241 throw.
        if (Output.FrameRate is < 1 or > 240)
            throw new InvalidOperationException("FrameRate harus 1-240.");

        // WebM alone is accepted, so a valid run may produce no MP4.
        if (!Output.WriteMp4 && !Output.WriteTransparentWebM)
            throw new InvalidOperationException("Minimal satu format video harus aktif.");
    }
}
