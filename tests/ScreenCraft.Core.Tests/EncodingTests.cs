using System.Diagnostics;
using ScreenCraft.Core.Encoding;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.Core.Tests;

/// <summary>
/// Runs Debian's ffmpeg. The live arguments are mostly run with each pipe path swapped for a file
/// holding the same raw data; the recorder test reaches .NET's pipes as Unix sockets instead.
/// </summary>
public sealed class EncodingTests : IDisposable
{
    private const int Width = 64, Height = 48, Fps = 15;
    private readonly string _dir = Directory.CreateTempSubdirectory("screencraft_enc_").FullName;
    private readonly string _ffmpeg = FFmpegLocator.Require();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(AudioMixMode.None, 0)]
    [InlineData(AudioMixMode.MicOnly, 1)]
    [InlineData(AudioMixMode.Mixed, 1)]
    [InlineData(AudioMixMode.SeparateTracks, 2)]
    public void LiveArguments_GiveOneAudioTrackPerMixResult(AudioMixMode mode, int audioTracks)
    {
        string mp4 = Path.Combine(_dir, "live.mp4");
        string args = RunLive(mode, lossless: false, mp4);

        Assert.Equal(mode == AudioMixMode.Mixed, args.Contains("amix=inputs=2"));
        Assert.Equal(["h264,yuv420p", .. Enumerable.Repeat("aac", audioTracks)], Streams(mp4));
    }

    // A broken pipe order shows up as a hang, hence the generous time limit.
    [Fact(Timeout = 60_000)]
    public async Task Recorder_FeedsVideoThenAudio_AndFinalisesOnStop()
    {
        // On Linux .NET serves a pipe name as a Unix socket, which ffmpeg reaches as unix:<path>.
        var options = Options(AudioMixMode.MicOnly);
        string unique = Guid.NewGuid().ToString("N")[..8];
        var pipes = new PipeSet("v" + unique, "m" + unique, null);
        string mp4 = Path.Combine(_dir, "recorded.mp4");
        string args = FFmpegArgumentBuilder.BuildLive(options, Width, Height, pipes, "libx264", mp4, false)
            .Replace(@"\\.\pipe\", "unix:" + Path.Combine(Path.GetTempPath(), "CoreFxPipe_"));

        await using var recorder = new FFmpegRecorder(_ffmpeg, args, pipes);
        await recorder.StartAsync();
        var video = recorder.VideoPipe!;
        // As in the controller: frames flow first, since ffmpeg opens the mic pipe only after it.
        var frames = Task.Run(() => video.Write(VideoBytes()));
        await recorder.WaitMicConnectedAsync();
        recorder.MicPipe!.Write(AudioBytes());
        await frames;

        Assert.Equal(0, await recorder.StopAsync());
        Assert.Equal(["h264,yuv420p", "aac"], Streams(mp4));
    }

    [Fact]
    public async Task Recorder_FfmpegExitingBeforeConnect_FailsWithItsStderr()
    {
        var pipes = new PipeSet("v" + Guid.NewGuid().ToString("N")[..8], null, null);
        await using var recorder = new FFmpegRecorder(_ffmpeg, "-v error -i missing_input.raw -f null -", pipes);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StartAsync());
        Assert.Contains("missing_input.raw", error.Message);
        Assert.Null(recorder.VideoPipe);
    }

    [Fact]
    public async Task LosslessIntermediate_KeepsAlpha_AndPostProcessesToMp4AndAlphaWebM()
    {
        string mkv = Path.Combine(_dir, "lossless.mkv");
        string args = RunLive(AudioMixMode.MicOnly, lossless: true, mkv);
        Assert.DoesNotContain("+faststart", args);
        Assert.Equal(["ffv1,bgra", "pcm_s16le"], Streams(mkv));

        var processor = new PostProcessor(_ffmpeg);
        var fractions = new List<double?>();
        processor.Progress += (_, e) => { lock (fractions) fractions.Add(e.Fraction); };
        string mp4 = Path.Combine(_dir, "out.mp4");
        var mp4Result = await processor.CreateMp4FromLosslessAsync(mkv, mp4, "libx264", 23, 0xFF336699u,
            Width, Height, Fps, hasAudio: true, TimeSpan.FromSeconds(1), CancellationToken.None);
        string webm = Path.Combine(_dir, "out.webm");
        var webmResult = await processor.CreateWebMFromLosslessAsync(mkv, webm, 30, TimeSpan.FromSeconds(1),
            CancellationToken.None);

        Assert.True(mp4Result.Success, mp4Result.Error);
        Assert.Equal(["h264,yuv420p", "aac"], Streams(mp4));
        // The opaque left half keeps its red; the transparent right half shows the background.
        byte[] pixels = RgbFrames(mp4);
        int row = Height / 2 * Width * 3;
        AssertColor([200, 0, 0], pixels.AsSpan(row + 8 * 3, 3));
        AssertColor([0x33, 0x66, 0x99], pixels.AsSpan(row + (Width - 8) * 3, 3));
        // Each recorded frame is in the MP4 once and in order: its green counts the frames.
        byte[] recorded = RgbFrames(mkv);
        int frameSize = Width * Height * 3;
        Assert.Equal(recorded.Length, pixels.Length);
        for (int k = 0; k < Fps; k++)
        {
            AssertColor([200, (byte)(k * 16), 0], pixels.AsSpan(k * frameSize + row + 8 * 3, 3));
        }
        Assert.True(webmResult.Success, webmResult.Error);
        Assert.Equal(["vp9,yuv420p,1", "opus"], Streams(webm));
        Assert.Contains(fractions, f => f > 0);
    }

    [Theory]
    [InlineData(Width, Height, true)]
    // ffmpeg has already created the output when alphamerge rejects a mask of another size.
    [InlineData(8, 8, false)]
    public async Task AlphaWebM_FromLiveMp4AndMask_LeavesNoOutputWhenFfmpegFails(int maskWidth, int maskHeight, bool succeeds)
    {
        string mp4 = Path.Combine(_dir, "live.mp4");
        RunLive(AudioMixMode.None, lossless: false, mp4);
        string mask = Path.Combine(_dir, "mask.png");
        Run(_ffmpeg, $"-v error -f lavfi -i color=c=gray:s={maskWidth}x{maskHeight} -frames:v 1 \"{mask}\"");

        string webm = Path.Combine(_dir, "alpha.webm");
        var result = await new PostProcessor(_ffmpeg).CreateAlphaWebMAsync(mp4, mask, webm, 30,
            TimeSpan.FromSeconds(1), CancellationToken.None);

        Assert.Equal(succeeds, result.Success);
        if (succeeds)
        {
            Assert.Equal(["vp9,yuv420p,1"], Streams(webm));
        }
        else
        {
            Assert.Contains("do not match", result.Error);
            Assert.False(File.Exists(webm));
        }
    }

    [Fact]
    public void Session_NamesFromPattern_SuffixesTakenNames_AndWritesMetadata()
    {
        var dated = RecordingSession.Create(new OutputOptions { Directory = _dir, FileNamePattern = "rec/{date}_{time}" });
        Assert.Equal($"rec{dated.StartedAt:yyyyMMdd}_{dated.StartedAt:HHmmss}", dated.BaseName);
        Assert.Equal(Path.Combine(_dir, dated.BaseName + ".mp4"), dated.Mp4Path);

        var output = new OutputOptions { Directory = _dir, FileNamePattern = "clip" };
        File.WriteAllText(Path.Combine(_dir, "clip.webm"), "");
        var second = RecordingSession.Create(output);
        second.WriteMetadata(new { encoder = "libx264" });
        var third = RecordingSession.Create(output);

        Assert.Equal("clip_2", second.BaseName);
        Assert.Contains("\"encoder\": \"libx264\"", File.ReadAllText(Path.Combine(_dir, "clip_2.json")));
        Assert.Equal("clip_3", third.BaseName);
    }

    [Fact]
    public void Session_Cleanup_RemovesMaskAndIntermediate()
    {
        var session = RecordingSession.Create(new OutputOptions { Directory = _dir, FileNamePattern = Guid.NewGuid().ToString("N") });
        Assert.StartsWith(AppPaths.WorkDirectory, session.IntermediatePath);
        File.WriteAllText(session.MaskPath, "");
        File.WriteAllText(session.IntermediatePath, "");

        session.CleanupWorkFiles(keepIntermediate: false);

        Assert.False(File.Exists(session.MaskPath));
        Assert.False(File.Exists(session.IntermediatePath));
    }

    [Fact]
    public async Task Probe_FindsNoHardwareEncoder_SoAutoResolvesToLibx264()
    {
        var encoders = await HardwareEncoderProbe.ProbeAsync();

        Assert.Empty(encoders);
        Assert.True(HardwareEncoderProbe.IsProbed);
        Assert.Equal("libx264", HardwareEncoderProbe.Resolve(VideoCodecPreference.Auto));
    }

    [Fact]
    public void ParseVersion_ReadsTokenFromRealOutput()
    {
        string? output = FFmpegLocator.QueryVersion();
        string? version = FFmpegLocator.ParseVersion(output);

        Assert.NotNull(version);
        Assert.StartsWith($"ffmpeg version {version} ", output);
        Assert.Null(FFmpegLocator.ParseVersion("not ffmpeg"));
    }

    /// <summary>Runs the live arguments for one second of raw BGRA video and silent audio.</summary>
    private string RunLive(AudioMixMode mode, bool lossless, string output)
    {
        var options = Options(mode);
        var pipes = new PipeSet("v", options.Audio.NeedsMic ? "m" : null, options.Audio.NeedsSystem ? "s" : null);
        string args = FFmpegArgumentBuilder.BuildLive(options, Width, Height, pipes, "libx264", output, lossless);

        string runnable = args;
        foreach (string? pipe in (string?[])[pipes.Video, pipes.Mic, pipes.System])
        {
            if (pipe is null) continue;
            string file = Path.Combine(_dir, pipe + ".raw");
            File.WriteAllBytes(file, pipe == pipes.Video ? VideoBytes() : AudioBytes());
            runnable = runnable.Replace(@"\\.\pipe\" + pipe, file);
        }
        Run(_ffmpeg, runnable);
        return args;
    }

    private static RecordingOptions Options(AudioMixMode mode) => new()
    {
        TargetKind = CaptureTargetKind.Region,
        Audio = new AudioOptions { Mode = mode },
        Output = new OutputOptions { FrameRate = Fps },
    };

    /// <summary>
    /// One second of BGRA frames: left half opaque, right half transparent; frame k has green k * 16.
    /// </summary>
    private static byte[] VideoBytes()
    {
        var frames = new byte[Fps * Width * Height * 4];
        for (int i = 0; i < frames.Length; i += 4)
        {
            frames[i + 1] = (byte)(i / (Width * Height * 4) * 16);
            frames[i + 2] = 200;
            frames[i + 3] = (byte)(i / 4 % Width < Width / 2 ? 255 : 0);
        }
        return frames;
    }

    /// <summary>Every frame of a video as packed RGB.</summary>
    private byte[] RgbFrames(string video)
    {
        string rgb = Path.Combine(_dir, Path.GetFileName(video) + ".rgb");
        Run(_ffmpeg, $"-v error -i \"{video}\" -pix_fmt rgb24 -f rawvideo \"{rgb}\"");
        return File.ReadAllBytes(rgb);
    }

    /// <summary>One second of silence in the fixed 48 kHz stereo 16-bit format.</summary>
    private static byte[] AudioBytes() => new byte[AudioOptions.SampleRate * AudioOptions.Channels * AudioOptions.BytesPerSample];

    private static void AssertColor(byte[] expected, ReadOnlySpan<byte> actual)
    {
        // H.264 in yuv420p shifts colours a little.
        for (int i = 0; i < 3; i++)
        {
            Assert.InRange(actual[i], expected[i] - 20, expected[i] + 20);
        }
    }

    private string[] Streams(string path)
    {
        string ffprobe = Path.Combine(Path.GetDirectoryName(_ffmpeg)!, "ffprobe" + Path.GetExtension(_ffmpeg));
        return Run(ffprobe, $"-v error -show_entries stream=codec_name,pix_fmt:stream_tags=alpha_mode -of csv=p=0 \"{path}\"")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        var stderr = process.StandardError.ReadToEndAsync();
        string stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, stderr.Result);
        return stdout;
    }
}
